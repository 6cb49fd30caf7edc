/*
 * Recolours the VisualEffect graphs, renderers and particle systems under a spawned drone object.
 * Apply runs each graph's exposed gradients and colour-named colour or vector properties through
 * the palette's HueShift, except that colour or vector properties in lens flare graphs are greyed
 * out instead. Whiten greys out every such property, swaps a trail graph that yields no colour for
 * a TrailRenderer streak, and then whitens ordinary renderer materials and particles through
 * DroneAssets. LoggedAssets is static and only Apply uses it, so each asset name is logged by
 * Apply at most once while the set lives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.VFX;

namespace VoidDrones.Content
{
    /// <summary>
    /// Recolours the drone visual effects to follow a <see cref="DronePalette"/>. Gradient, colour
    /// and colour-named vector properties exposed by each VisualEffect graph are shifted through the
    /// palette; lens flare colours are desaturated instead.
    /// </summary>
    internal static class DroneVfxRecolor
    {
        /// <summary>
        /// Seconds each trail point lasts before the streak drops it, set as TrailRenderer.time.
        /// </summary>
        private const float TrailTime = 0.45f;
        /// <summary>
        /// Width at the head of the streak; the width curve narrows it to zero at the tail.
        /// </summary>
        private const float TrailStartWidth = 1.6f;

        /// <summary>The asset names already written to the log, so each graph is reported once.</summary>
        private static readonly HashSet<string> LoggedAssets = new HashSet<string>();

        /// <summary>
        /// Searches inactive children too. The three branches are checked in order and only the
        /// first match applies, so a Gradient is shifted whatever its name, while colour and vector
        /// properties need a colour-like name.
        /// </summary>
        public static void Apply(GameObject root, DronePalette palette)
        {
            List<VFXExposedProperty> properties = new List<VFXExposedProperty>();
            foreach (VisualEffect effect in root.GetComponentsInChildren<VisualEffect>(true))
            {
                // Effects with no graph asset are skipped and never logged.
                if (effect.visualEffectAsset == null)
                {
                    continue;
                }

                // The list is reused for every effect and emptied first, so one graph's properties
                // never leak into the next loop or log line.
                properties.Clear();
                effect.visualEffectAsset.GetExposedProperties(properties);
                List<string> recoloured = new List<string>();
                foreach (VFXExposedProperty property in properties)
                {
                    // The Has check keeps a property listed on the asset from being read or
                    // written unless this instance reports having it.
                    if (property.type == typeof(Gradient) && effect.HasGradient(property.name))
                    {
                        effect.SetGradient(property.name, HueShift(effect.GetGradient(property.name), palette));
                        recoloured.Add(property.name + " (gradient)");
                    }
                    else if ((property.type == typeof(Color) || property.type == typeof(Vector4)) &&
                             IsColourName(property.name) && effect.HasVector4(property.name))
                    {
                        Vector4 stored = effect.GetVector4(property.name);
                        // Matches the asset name by case-sensitive substring. Only this branch
                        // checks it, so gradients in a lens flare graph are still hue-shifted.
                        bool whitenIt = effect.visualEffectAsset.name.Contains("LensFlare");
                        // Converting Vector4 to Color maps x, y, z, w onto r, g, b, a, so the
                        // stored alpha passes through the shift.
                        Color source = stored;
                        effect.SetVector4(property.name,
                            whitenIt ? (Vector4)Desaturate(source) : (Vector4)palette.HueShift(source));
                        recoloured.Add(property.name + (whitenIt ? " (white)" : ""));
                    }
                    else if (property.type == typeof(Vector3) && IsColourName(property.name) && effect.HasVector3(property.name))
                    {
                        Vector3 stored = effect.GetVector3(property.name);
                        // A Vector3 has no alpha, so 1 is supplied for the shift and dropped again
                        // when writing back.
                        Color shifted = palette.HueShift(new Color(stored.x, stored.y, stored.z, 1f));
                        effect.SetVector3(property.name, new Vector3(shifted.r, shifted.g, shifted.b));
                        recoloured.Add(property.name);
                    }
                }

                // Report each distinct graph once, with what it recolours and what it actually
                // exposes, so the colour shifts are verifiable from the log.
                if (LoggedAssets.Add(effect.visualEffectAsset.name))
                {
                    // Formats entries as name:type, for example "MainColor:Color"; a null type
                    // gives just "MainColor:".
                    List<string> exposed = properties.ConvertAll(
                        (VFXExposedProperty p) => p.name + ":" + p.type?.Name);
                    Plugin.Log.LogInfo("Drone VFX " + effect.visualEffectAsset.name + ": shifted [" +
                        string.Join(", ", recoloured) + "] of [" + string.Join(", ", exposed) + "]");
                }
            }
        }

        /// <summary>
        /// Whites out everything under <paramref name="root"/>: every VisualEffect graph gets its
        /// exposed colours desaturated, a trail graph that exposes nothing colour like is replaced by
        /// a white <see cref="TrailRenderer"/> streak, and the ordinary renderers and particle
        /// systems are whitened the same way.
        /// </summary>
        public static void Whiten(GameObject root)
        {
            // One list collects entries for every effect and renderer, so the final log line
            // covers the whole object.
            List<VFXExposedProperty> properties = new List<VFXExposedProperty>();
            List<string> whitened = new List<string>();
            foreach (VisualEffect effect in root.GetComponentsInChildren<VisualEffect>(true))
            {
                if (effect.visualEffectAsset == null)
                {
                    continue;
                }

                properties.Clear();
                effect.visualEffectAsset.GetExposedProperties(properties);
                // Snapshot of the count. If the loop adds nothing, for example 3 before and 3
                // after, this graph had no colour-like property to grey.
                int coloursBefore = whitened.Count;
                foreach (VFXExposedProperty property in properties)
                {
                    if (property.type == typeof(Gradient) && effect.HasGradient(property.name))
                    {
                        effect.SetGradient(property.name, DesaturateGradient(effect.GetGradient(property.name)));
                        whitened.Add(effect.visualEffectAsset.name + "." + property.name);
                    }
                    else if ((property.type == typeof(Color) || property.type == typeof(Vector4)) &&
                             IsColourName(property.name) && effect.HasVector4(property.name))
                    {
                        effect.SetVector4(property.name, (Vector4)Desaturate(effect.GetVector4(property.name)));
                        whitened.Add(effect.visualEffectAsset.name + "." + property.name);
                    }
                    else if (property.type == typeof(Vector3) && IsColourName(property.name) && effect.HasVector3(property.name))
                    {
                        Vector3 stored = effect.GetVector3(property.name);
                        Color grey = Desaturate(new Color(stored.x, stored.y, stored.z, 1f));
                        effect.SetVector3(property.name, new Vector3(grey.r, grey.g, grey.b));
                        whitened.Add(effect.visualEffectAsset.name + "." + property.name);
                    }
                }

                // The graph exposes nothing colour like at all, so a trail graph is replaced
                // wholesale by a white streak.
                if (whitened.Count == coloursBefore && effect.visualEffectAsset.name.Contains("Trail"))
                {
                    // The exposed list is built before replacing, so the log shows what the trail
                    // graph offered.
                    List<string> exposed = properties.ConvertAll(
                        (VFXExposedProperty p) => p.name + ":" + p.type?.Name);
                    // Only graphs whose asset name contains "Trail" are replaced; other graphs
                    // with nothing colour-like are left as they were.
                    ReplaceWithWhiteTrail(effect);
                    whitened.Add(effect.visualEffectAsset.name + " replaced by white trail (exposed: " +
                        string.Join(", ", exposed) + ")");
                }
            }

            // Plain renderers and particle systems: whiten their own material colours.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Skips renderers belonging to VisualEffect objects, already handled above, and
                // trail renderers, including any streak just added.
                if (renderer.GetComponent<VisualEffect>() != null || renderer is TrailRenderer)
                {
                    continue;
                }

                // Reading renderer.materials gives this renderer its own material instances, so
                // the greying stays on this object.
                foreach (Material material in renderer.materials)
                {
                    DroneAssets.Desaturate(material);
                }

                // Every renderer that is not skipped is listed, even one with no materials.
                whitened.Add(renderer.gameObject.name + " (" + renderer.GetType().Name + ")");
            }

            DroneAssets.WhitenParticles(root);
            Plugin.Log.LogInfo("Drone spawned effect " + root.name + " whitened: [" + string.Join(", ", whitened) + "]");
        }

        /// <summary>
        /// Disables a trail graph and its renderer and adds a white <see cref="TrailRenderer"/>
        /// streak in its place, using the captured trail material and a narrowing,
        /// white-to-transparent trail.
        /// </summary>
        private static void ReplaceWithWhiteTrail(VisualEffect effect)
        {
            // The graph component stays on the object but is switched off, and the renderer beside
            // it is hidden too.
            effect.enabled = false;
            Renderer meshRenderer = effect.GetComponent<Renderer>();
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }

            // Without a captured material, the original trail stays hidden and nothing replaces
            // it.
            Material trailMaterial = DroneAssets.TrailMaterial;
            if (trailMaterial == null)
            {
                Plugin.Log.LogWarning("No trail material captured; thrust trail hidden without replacement");
                return;
            }

            TrailRenderer trail = effect.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = trailMaterial;
            trail.time = TrailTime;
            // A new trail point is added only after moving at least half a world unit.
            trail.minVertexDistance = 0.5f;
            // Width falls linearly from TrailStartWidth at the head to zero at the tail.
            trail.widthCurve = new AnimationCurve(
                new Keyframe(0f, TrailStartWidth), new Keyframe(1f, 0f));
            // Colour stays white along the whole trail, while alpha runs from 1 at the head to 0
            // at the tail.
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = fade;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.emitting = true;
        }

        private static Gradient DesaturateGradient(Gradient gradient)
        {
            // Edits the key array and builds a fresh gradient from it, so the gradient that was
            // read is not changed. Alpha keys are kept.
            GradientColorKey[] keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = Desaturate(keys[i].color);
            }

            // Copying the mode keeps blended or fixed stepping as it was.
            Gradient result = new Gradient { mode = gradient.mode };
            result.SetKeys(keys, gradient.alphaKeys);
            return result;
        }

        private static Color Desaturate(Color colour)
        {
            // Keeps only the HSV value. For example (0.2, 0.4, 0.6) has value 0.6 and becomes grey
            // (0.6, 0.6, 0.6), while pure orange (1, 0.5, 0) becomes white.
            Color.RGBToHSV(colour, out float _, out float _, out float value);
            // The HDR flag lets a value above 1 give an over-bright grey instead of being clamped.
            Color result = Color.HSVToRGB(0f, 0f, value, true);
            result.a = colour.a;
            return result;
        }

        private static bool IsColourName(string name)
        {
            // Lower-cases invariantly, so "BaseColor", "TintRGB" and "EmissiveColour" all match;
            // "emissi" covers both emission and emissive.
            string lower = name.ToLowerInvariant();
            return lower.Contains("color") || lower.Contains("colour") || lower.Contains("tint") ||
                   lower.Contains("emissi");
        }

        /// <summary>
        /// Same key-by-key rebuild as DesaturateGradient, but each colour key goes through the
        /// palette's HueShift.
        /// </summary>
        private static Gradient HueShift(Gradient gradient, DronePalette palette)
        {
            GradientColorKey[] keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i].color = palette.HueShift(keys[i].color);
            }

            Gradient result = new Gradient { mode = gradient.mode };
            result.SetKeys(keys, gradient.alphaKeys);
            return result;
        }
    }
}
