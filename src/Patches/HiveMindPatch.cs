/*
 * Patches for the drone autopilot, plus logging for player ship changes. Auto mechanic actions
 * under a DroneAutopilot skip the game's FixedUpdate. Sounds from a multi-switch lever under an
 * autopilot are pitched down. Per-component answers are cached in ConditionalWeakTables, so each
 * entry lasts only as long as its component.
 */
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Space;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches;

// An auto mechanic action under a drone autopilot is not run by the game; while its cell module is
// powered its remaining time is held at zero.
[HarmonyPatch(typeof(AutoMechanicAction), "FixedUpdate")]
internal static class HiveMindActionPatch
{
    // Resolved once per action rather than on every simulation step.
    private static readonly ConditionalWeakTable<AutoMechanicAction, CellModule> HiveMinds = new();

    /// <summary>
    /// This is a negative cache: only the presence of a key matters, so the stored value is null.
    /// </summary>
    private static readonly ConditionalWeakTable<AutoMechanicAction, object> NotHiveMinds = new();

    private static bool Prefix(AutoMechanicAction __instance)
    {
        // Checking the negative cache first settles the common, non-autopilot case with one
        // lookup.
        if (NotHiveMinds.TryGetValue(__instance, out _))
            return true;

        if (!HiveMinds.TryGetValue(__instance, out CellModule hiveMind))
        {
            if (__instance.GetComponentInParent<DroneAutopilot>() == null)
            {
                NotHiveMinds.Add(__instance, null);
                return true;
            }

            // The CellModule may be null and is cached as null; such an action is then skipped
            // every step and never advances.
            hiveMind = __instance.GetComponentInParent<CellModule>();
            HiveMinds.Add(__instance, hiveMind);
        }

        // While the module is unpowered, the remaining time is left as it is, and the skipped
        // FixedUpdate freezes the action.
        if (hiveMind != null && hiveMind.IsPowered)
        {
            __instance.RemainingTime = 0f;
            __instance.OnVisualUpdate?.Invoke();
        }
        return false;
    }
}

// Sounds played by the lever of a drone autopilot are pitched down.
internal static class HiveMindSoundPatch
{
    /// <summary>
    /// A pitch multiplier of 0.75 plays the sound a quarter lower.
    /// </summary>
    internal const float Pitch = 3f / 4f;

    private const string LeverName = "Interactable_MultiSwitch";

    // Cached per component: the hierarchy walk would otherwise run for every sound played.
    private static readonly ConditionalWeakTable<Component, object> Lever = new();
    private static readonly ConditionalWeakTable<Component, object> NotLever = new();

    internal static bool IsHiveMindLever(Component component)
    {
        if (component == null)
            return false;

        if (Lever.TryGetValue(component, out _))
            return true;
        if (NotLever.TryGetValue(component, out _))
            return false;

        bool candidate = false;
        // The walk starts at the component itself and climbs through every parent, matching on the
        // name prefix.
        for (Transform transform = component.transform; transform != null; transform = transform.parent)
        {
            if (transform.name.StartsWith(LeverName))
            {
                candidate = true;
                break;
            }
        }
        // The result is cached for the component's lifetime, so a later reparenting does not
        // change it.
        bool result = candidate && component.GetComponentInParent<DroneAutopilot>() != null;
        if (result)
            Lever.Add(component, null);
        else
            NotLever.Add(component, null);
        return result;
    }

    [HarmonyPatch(typeof(FMODUnity.StudioEventEmitter), "PlayInstance")]
    internal static class EmitterPatch
    {
        private static void Postfix(FMODUnity.StudioEventEmitter __instance)
        {
            // Pitch is applied only after the game has started the instance and only if that
            // instance is valid.
            if (IsHiveMindLever(__instance) && __instance.EventInstance.isValid())
                __instance.EventInstance.setPitch(Pitch);
        }
    }

    [HarmonyPatch(typeof(CG.Client.Audio.TriggeredSound), "PlayPrimarySound")]
    internal static class TriggeredPatch
    {
        private static readonly AccessTools.FieldRef<CG.Client.Audio.TriggeredSound, FMOD.Studio.EventInstance> Instance =
            AccessTools.FieldRefAccess<CG.Client.Audio.TriggeredSound, FMOD.Studio.EventInstance>("soundEventInstance");

        private static void Postfix(CG.Client.Audio.TriggeredSound __instance)
        {
            if (!IsHiveMindLever(__instance))
                return;

            // The event instance is read from a private field of TriggeredSound.
            FMOD.Studio.EventInstance sound = Instance(__instance);
            if (sound.isValid())
                sound.setPitch(Pitch);
        }
    }
}

[HarmonyPatch(typeof(ClientGame), nameof(ClientGame.PlayerShip), MethodType.Setter)]
internal static class PlayerShipSetPatch
{
    /// <summary>
    /// This postfix only logs; it runs for both setting and clearing the player ship.
    /// </summary>
    private static void Postfix(PlayerControlledShip value)
    {
        if (value == null)
            Plugin.Log.LogInfo("Player ship cleared");
        else
            Plugin.Log.LogInfo($"Player ship set: {value.name} (faction {value.Faction}, guid {value.ContainerGuid})");
    }
}
