/*
 * Rotates the object about its own up axis every frame and bobs it vertically around the local
 * position it had at start.
 */
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Slow spin and bob around the object's starting position.
    /// </summary>
    public class CrystalSpin : MonoBehaviour
    {
        private const float DegreesPerSecond = 25f;
        private const float BobHeight = 0.05f;
        private const float BobSpeed = 1.2f;

        private Vector3 home;

        private void Start()
        {
            home = transform.localPosition;
        }

        private void Update()
        {
            transform.Rotate(Vector3.up, DegreesPerSecond * Time.deltaTime, Space.Self);
            // The offset swings between -0.05 and +0.05 units and repeats every 2π/1.2 ≈ 5.2
            // seconds. Other writes to localPosition are overwritten every frame.
            transform.localPosition = home + Vector3.up * (Mathf.Sin(Time.time * BobSpeed) * BobHeight);
        }
    }
}
