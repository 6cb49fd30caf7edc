/*
 * Holds a drone's lights and glowing material colours at one tint every frame. Callers register
 * lights through AddLight and materials through AddGlow. LateUpdate runs late because of the
 * execution-order attribute. It sets each light's colour from Tint and Brightness, and sets each
 * glow property to Tint scaled by that property's current brightest channel.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoidDrones.Content
{
    /// Runs after whatever animates the model's lights, so the tint survives.
    [DefaultExecutionOrder(31000)]
    public class DroneTintKeeper : MonoBehaviour
    {
        public Color Tint = Color.white;
        public float Brightness = 1f;

        readonly List<Light> lights = new List<Light>();
        /// <summary>
        /// Pairs of material and shader property ID, one per registered glow colour.
        /// </summary>
        readonly List<(Material Material, int Id)> glows = new List<(Material Material, int Id)>();

        /// A light to keep at the tint.
        public void AddLight(Light light) => lights.Add(light);

        /// Registers a material's glow colour properties; returns the count registered.
        public int AddGlow(Material material, bool includeDark = false)
        {
            int registered = 0;
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                string name = shader.GetPropertyName(i);
                if (!IsGlowProperty(name)) continue;
                int id = shader.GetPropertyNameId(i);
                // Near-black colours are skipped unless includeDark is set; LateUpdate leaves a
                // registered colour untouched while its peak is 0.0001 or less.
                if (!includeDark && material.GetColor(id).maxColorComponent <= 0.01f) continue;
                glows.Add((material, id));
                registered++;
            }
            return registered;
        }

        static bool IsGlowProperty(string name)
        {
            string lower = name.ToLowerInvariant();
            // Exclusions are checked first, so a name such as "_SpecularTint" is refused even
            // though it contains "tint".
            if (lower.Contains("specular") || lower.Contains("shadow") ||
                lower.Contains("albedo") || lower.Contains("fresnel")) return false;
            return lower.Contains("emiss") || lower.Contains("glow") ||
                   lower.Contains("diode") || lower.Contains("tint") ||
                   lower == "_color" || lower == "_unlitcolor";
        }

        void LateUpdate()
        {
            foreach (var light in lights)
                if (light != null) light.color = new Color(Tint.r * Brightness, Tint.g * Brightness, Tint.b * Brightness, 1f);

            // Re-tint from the glow's own brightness, not a flat colour.
            foreach (var (material, id) in glows)
            {
                if (material == null) continue;
                var color = material.GetColor(id);
                float peak = color.maxColorComponent;
                if (peak <= 0.0001f) continue;
                // A glow of (0, 4, 2) under the Kinetic orange (1, 0.42, 0.06) has a peak of 4 and
                // becomes (4, 1.68, 0.24). Alpha is kept.
                material.SetColor(id, new Color(Tint.r * peak, Tint.g * peak, Tint.b * peak, color.a));
            }
        }
    }
}
