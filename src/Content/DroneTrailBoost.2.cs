using UnityEngine;

namespace VoidDrones.Content;

/// <summary>
/// Gives a drone's boost trail a wider and brighter glow while its boost is on,
/// fading back to its settled look when it's off. It works on a private copy of the
/// trail's material.
/// </summary>
public class DroneTrailBoost : MonoBehaviour
{
    public DroneController Drone;

    // The shaders use the same colour under a few names; writing all of the ones this
    // material has keeps whatever the shader reads.
    private static readonly string[] ColourProperties = { "_Color", "_BaseColor", "_UnlitColor", "_EmissiveColor" };

    private TrailRenderer trail;
    private Material material;
    private Color baseColour = Color.white;
    private float baseWidth = 1f;
    private float level;

    private void Start()
    {
        trail = GetComponent<TrailRenderer>();
        if (trail == null)
        {
            enabled = false;
            return;
        }
        // Reading .material makes a per-renderer instance; OnDestroy frees it so it doesn't leak.
        material = trail.material; // the renderer's copy
        foreach (string property in ColourProperties)
        {
            if (material.HasProperty(property))
            {
                // The first colour property found is used as the base for every property written
                // later.
                baseColour = material.GetColor(property);
                break;
            }
        }
        baseWidth = trail.widthMultiplier;
        // A thruster fit gets a wider trail.
        if (Drone != null && Drone.Upgrades.Contains(DroneUpgrade.Thrusters))
        {
            // Set once at Start, so a thruster fitted later doesn't widen an existing trail.
            baseWidth *= 1.6f;
            trail.widthMultiplier = baseWidth;
        }
    }

    private void Update()
    {
        if (Drone == null)
        {
            return;
        }
        float target = Drone.IsBoostingForAudio ? 1f : 0f;
        // This ramps at 4 per second, so a full fade in or out takes 0.25 s.
        level = Mathf.MoveTowards(level, target, Time.deltaTime * 4f);
        // The boost burns brighter and the trail spreads a little wider while it's on.
        float brightness = Mathf.Lerp(1f, Mathf.Max(1f, Plugin.BoostTrailBrightness.Value), level);
        foreach (string property in ColourProperties)
        {
            if (material.HasProperty(property))
            {
                // The colour is rebuilt from baseColour every frame, so the changes never add up.
                material.SetColor(property, baseColour * brightness);
            }
        }
        trail.widthMultiplier = baseWidth * Mathf.Lerp(1f, 1.5f, level);
    }

    private void OnDestroy()
    {
        if (material != null)
        {
            Destroy(material);
        }
    }
}
