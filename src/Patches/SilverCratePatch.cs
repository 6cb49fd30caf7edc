using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using CG.Ship.Object;
using Client.Ship.Actor;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // Paints the mod's crates: the Void Hive Mind build box black with a
    // purple glow, controller crates silver with their type's tint. Runs
    // whenever a crate is instantiated, gets new weapon data or its actor
    // starts.
    [HarmonyPatch]
    internal static class SilverCratePatch
    {
        /// <summary>
        /// The postfix runs after all three hooks, so one crate can be painted several times.
        /// Painting has to give the same result when repeated.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(
                typeof(CompositeWeaponBuildBox), "OnPhotonInstantiate");
            yield return AccessTools.PropertySetter(
                typeof(CompositeWeaponBuildBox), "ExtraJData");
            yield return AccessTools.Method(typeof(BuildBoxActor), "Start");
        }

        private static readonly Color Silver = new Color(0.8f, 0.82f, 0.86f);
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static readonly Color HiveMindPurple = new Color(0.62f, 0.18f, 1f, 1f);

        /// <summary>
        /// Typed as MonoBehaviour because the hooked methods belong to two different classes. Both
        /// crate kinds are found as components on the same object.
        /// </summary>
        private static void Postfix(MonoBehaviour __instance)
        {
            if (__instance == null)
            {
                return;
            }
            // The Void Hive Mind crate is recognised by its own guid.
            var ours = __instance.GetComponent<BuildBox>();
            // Checked first so the Hive Mind box is painted black and returns before the
            // controller-crate lookup.
            if (ours != null && ours.assetGuid == AutopilotAssets.BoxGuid)
            {
                Paint(ours, "Void Hive Mind crate", HiveMindPurple,
                    delegate(Material m) { return ControllerStyle.MakePaint(m, ControllerStyle.Black, 0.6f, 0.45f, true); }, "black", __instance);
                return;
            }
            var crate = __instance.GetComponent<CompositeWeaponBuildBox>();
            // Crates with no weapon data, or whose weapon is not one of the mod's variants, keep
            // their normal paint.
            if (crate == null || crate.WeaponDataRef == null || crate.WeaponDataRef.IsNull
                || !DroneBayAssets.TryGetVariant(crate.WeaponDataRef.AssetGuid, out var variant))
            {
                return;
            }
            // Controller crates: silver paint, the type's strong tint on the lamps.
            Paint(crate, "Controller crate", variant.Type.Palette.StrongTint,
                delegate(Material m) { return ControllerStyle.MakeSilver(m, true); }, "silver", __instance);
        }

        // Lamp materials (named Lamp or Emissive, never Diode) glow in the
        // tint, all others go through the paint function. Effect renderers
        // are skipped. Every material is logged once per crate and caller
        // type.
        private static void Paint(Component crate, string what, Color tint,
            Func<Material, bool> paint, string paintName, MonoBehaviour caller)
        {
            int count = 0;
            var details = new List<string>();
            // Includes inactive children, so parts that are hidden at spawn are painted too.
            foreach (var renderer in crate.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer
                    || renderer is LineRenderer
                    || renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null)
                {
                    // Effects are left as they are.
                    continue;
                }
                // Unity's renderer.materials gives this renderer its own material instances, so
                // other objects sharing those materials are not recoloured.
                foreach (var material in renderer.materials)
                {
                    string description = Describe(material);
                    // "Diode" excludes a material even if its name also contains Lamp or Emissive.
                    // A null material never counts as a lamp.
                    bool isLamp = material != null
                        && material.name.IndexOf("Diode", StringComparison.OrdinalIgnoreCase) < 0
                        && (material.name.IndexOf("Lamp", StringComparison.OrdinalIgnoreCase) >= 0
                            || material.name.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0);
                    // The && stops the paint function from running on lamps.
                    bool changed = !isLamp && paint(material);
                    if (isLamp)
                    {
                        ControllerStyle.MakeGlow(material, tint, true);
                    }
                    if (changed || isLamp) { count++; }
                    // Every material, tinted or not, so the log shows what
                    // the "painted" counts actually covered.
                    details.Add(renderer.name + ": " + description + (isLamp ? " -> lamp colour" : changed ? " -> " + paintName : " (kept)"));
                }
            }
            // HashSet.Add returns false for a key it already holds. The key is crate name plus
            // caller type, so each hook logs once per crate.
            if (Logged.Add(crate.name + "/" + caller.GetType().Name))
            {
                Plugin.Log.LogInfo($"{what} {crate.name} ({caller.GetType().Name}): {count} materials painted {paintName}. "
                    + "Materials: " + string.Join("; ", details));
            }
        }

        // "name [shader] base=... glow=..." for the log.
        private static string Describe(Material material)
        {
            if (material == null) { return "null"; }
            string text = material.name + " [" + material.shader.name + "]";
            if (material.HasProperty("_BaseColor"))
            {
                text += $" base={material.GetColor("_BaseColor")}";
            }
            if (material.HasProperty("_EmissiveColor"))
            {
                text += $" glow={material.GetColor("_EmissiveColor")}";
            }
            return text;
        }
    }

    public class SilverCrateMarker : MonoBehaviour { }
}
