/*
 * Drives a drone's trail renderer from its boost state. Start records the trail's base colour and
 * width, widening it 1.6 times when the drone has Thrusters. Update eases a 0–1 level toward the
 * boost flag. Colour is scaled by up to the configured brightness, and width by up to 1.5 times.
 */
using Cinemachine;
using CG;
using CG.Space;
using HarmonyLib;
using UnityEngine;

namespace VoidDrones.Content
{
    /// Brightens and widens a drone's engine trail while it is boosting.
    public class DroneTrailBoost : MonoBehaviour
    {
        public DroneController Drone;

        /// Colour properties the trail's material may use.
        static readonly string[] ColourProperties = { "_Color", "_BaseColor", "_UnlitColor", "_EmissiveColor" };

        TrailRenderer trail;
        Material material;
        Color baseColour = Color.white;
        float baseWidth = 1f, level;

        void Start()
        {
            trail = GetComponent<TrailRenderer>();
            if (trail == null) { enabled = false; return; }
            // Reading trail.material gives this renderer its own material instance, which
            // OnDestroy destroys.
            material = trail.material;

            foreach (var name in ColourProperties)
                if (material.HasProperty(name)) { baseColour = material.GetColor(name); break; }
            baseWidth = trail.widthMultiplier;

            // Thrusters widen the trail.
            if (Drone != null && Drone.Upgrades.Contains(DroneUpgrade.Thrusters))
            {
                baseWidth *= 1.6f;
                trail.widthMultiplier = baseWidth;
            }
        }

        void Update()
        {
            if (Drone == null) return;

            float target = Drone.IsBoostingForAudio ? 1f : 0f;
            // At 4 per second, a full swing between off and on takes 0.25 s.
            level = Mathf.MoveTowards(level, target, Time.deltaTime * 4f);

            // A configured brightness below 1 is treated as 1, so boosting never dims the trail. A
            // setting of 3 at level 0.5 gives 2.
            float bright = Mathf.Lerp(1f, Mathf.Max(1f, Plugin.BoostTrailBrightness.Value), level);
            foreach (var name in ColourProperties)
                if (material.HasProperty(name)) material.SetColor(name, baseColour * bright);
            trail.widthMultiplier = baseWidth * Mathf.Lerp(1f, 1.5f, level);
        }

        void OnDestroy()
        {
            if (material != null) Destroy(material);
        }
    }
}
