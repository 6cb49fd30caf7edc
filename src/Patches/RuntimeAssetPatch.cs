/*
 * Hooks the game's runtime asset loading coroutine so that the mod's assets register only after
 * the game's own loading has finished, and recolours build crates as they are created. The postfix
 * wraps the returned enumerator. RunThenRegister drains the original, then registers the
 * controller bay first, because the autopilot, upgrade and relic registrations take the bay's
 * fabricator lists. SilverCratePatch runs after each crate construction path. It paints the Hive
 * Mind crate black with purple lamps, and controller-variant crates silver with lamps in the
 * variant's tint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CG.Ship.Object;
using Client.Ship.Actor;
using HarmonyLib;
using RuntimeAssets;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches;

[HarmonyPatch(typeof(RuntimeAssetLoadingService), nameof(RuntimeAssetLoadingService.Initialize))]
internal static class RuntimeAssetLoadingPatch
{
    private static void Postfix(ref IEnumerator __result)
    {
        // The registrations therefore run only once the caller has stepped through every step of
        // the original coroutine.
        __result = RunThenRegister(__result);
    }

    // Each registration is independent, so one failing neither takes the others with it nor stops the
    // game loading.
    private static IEnumerator RunThenRegister(IEnumerator original)
    {
        // Forwarding each yielded value keeps the original's waits intact. An exception from the
        // original ends the wrapper before any registration runs.
        while (original.MoveNext())
            yield return original.Current;

        try { DroneBayAssets.Register(); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register Void Drone Controller: {exception}"); }

        try { DroneAssets.Register(); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register Drone: {exception}"); }

        try { DroneMineAssets.Register(); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register the drone mine: {exception}"); }

        // The fabricator lists are fetched again for each registration, after the bay's own
        // registration has run.
        try { AutopilotAssets.Register(DroneBayAssets.GetFabricatorLists()); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register the Void Hive Mind: {exception}"); }

        try { DroneUpgrades.Register(DroneBayAssets.GetFabricatorLists()); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register the drone upgrades: {exception}"); }

        try { RelicAssets.Register(DroneBayAssets.GetFabricatorLists()); }
        catch (Exception exception) { Plugin.Log.LogError($"Failed to register the drone relics: {exception}"); }

        // These two calls sit outside any try block, so an exception from either one propagates to
        // the caller.
        ReconDriver.Ensure();
        DroneLoot.MirrorEndlessRewards();
    }
}

// Recolours the Void Hive Mind crate and the controller variants' crates on every construction path.
[HarmonyPatch]
internal static class SilverCratePatch
{
    private static readonly Color Silver = new(0.8f, 0.82f, 0.86f, 1f);
    private static readonly HashSet<string> Logged = [];

    /// <summary>
    /// Purple is the lamp glow tint for the Hive Mind crate.
    /// </summary>
    private static readonly Color HiveMindPurple = new(0.62f, 0.18f, 1f, 1f);

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        // The postfix takes a MonoBehaviour, so one body serves all three target methods.
        yield return AccessTools.Method(typeof(CompositeWeaponBuildBox), "OnPhotonInstantiate");
        yield return AccessTools.PropertySetter(typeof(CompositeWeaponBuildBox), nameof(CompositeWeaponBuildBox.ExtraJData));
        yield return AccessTools.Method(typeof(BuildBoxActor), nameof(BuildBoxActor.Start));
    }

    private static void Postfix(MonoBehaviour __instance)
    {
        if (__instance == null)
            return;

        // The Hive Mind crate is a stock BuildBox identified by the autopilot's box GUID; it
        // returns early so it is not also tested as a weapon box.
        if (__instance.GetComponent<BuildBox>() is BuildBox stockBox &&
            stockBox.assetGuid == AutopilotAssets.BoxGuid)
        {
            Paint(stockBox, "Void Hive Mind crate", HiveMindPurple, material =>
                ControllerStyle.MakePaint(material, ControllerStyle.Black, levelMode: true), "black", __instance);
            return;
        }

        // Composite weapon boxes with no weapon reference, or a null one, are left alone.
        if (__instance.GetComponent<CompositeWeaponBuildBox>() is not CompositeWeaponBuildBox box ||
            box.WeaponDataRef == null || box.WeaponDataRef.IsNull)
            return;

        if (!DroneBayAssets.TryGetVariant(box.WeaponDataRef.AssetGuid, out ControllerVariant variant))
            return;

        // Each variant's crate glows in its own palette's strong tint.
        Paint(box, "Controller crate", variant.Type.Palette.StrongTint, material =>
            ControllerStyle.MakeSilver(material, levelMode: true), "silver", __instance);
    }

    // Particle, trail, line and visual effect renderers are left out. A lamp or emissive material that is
    // not a diode takes the tint as a glow; every other material is handed to the paint.
    private static void Paint(Component crate, string what, Color tint, Func<Material, bool> paint, string paintName, MonoBehaviour caller)
    {
        int count = 0;
        List<string> described = [];
        foreach (Renderer renderer in crate.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers for particles, trails, lines and visual effects are skipped entirely.
            if (renderer is ParticleSystemRenderer or TrailRenderer or LineRenderer ||
                renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null)
                continue;

            foreach (Material material in renderer.materials)
            {
                // The material is described before painting, so the log shows its original state.
                string kept = Describe(material);
                // A material named "Crate_Emissive" counts as a lamp, while "Lamp_Diode" does not,
                // because any diode match excludes it. A null material is never a lamp.
                bool lamp = material != null
                    && material.name.IndexOf("Diode", StringComparison.OrdinalIgnoreCase) < 0
                    && (material.name.IndexOf("Lamp", StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0);
                // The paint function is called only for materials that are not lamps, and its
                // return value decides whether the material counts as painted.
                bool painted = !lamp && paint(material);
                if (lamp)
                    ControllerStyle.MakeGlow(material, tint, levelMode: true);
                if (painted || lamp)
                    count++;
                described.Add(
                    $"{renderer.name}: {kept}{(lamp ? " -> lamp colour" : painted ? $" -> {paintName}" : " (kept)")}");
            }
        }

        // Logged once per crate and caller.
        if (Logged.Add($"{crate.name}/{caller.GetType().Name}"))
        {
            Plugin.Log.LogInfo($"{what} {crate.name} ({caller.GetType().Name}): " +
                $"{count} materials painted {paintName}. Materials: {string.Join("; ", described)}");
        }
    }

    private static string Describe(Material material)
    {
        if (material == null)
            return "null";
        // The log lists each material's shader and, where present, its base and emissive colours.
        string text = $"{material.name} [{material.shader.name}]";
        if (material.HasProperty("_BaseColor"))
            text += $" base={material.GetColor("_BaseColor")}";
        if (material.HasProperty("_EmissiveColor"))
            text += $" glow={material.GetColor("_EmissiveColor")}";
        return text;
    }
}

public class SilverCrateMarker : MonoBehaviour
{
}
