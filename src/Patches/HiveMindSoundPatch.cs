/*
 * Lowers the pitch of hive mind lever sounds after either of two game paths starts an instance:
 * StudioEventEmitter.PlayInstance and TriggeredSound.PlayPrimarySound. IsHiveMindLever decides
 * this per component and caches the answer in one of two weak tables. The transform chain is
 * therefore walked only once per component, and each cache entry disappears with its component.
 */
using System.Runtime.CompilerServices;
using CG.Client.Audio;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using VoidDrones.Content;

namespace VoidDrones.Patches
{
    // The hive mind's lever sounds are played at a lower pitch.
    internal static class HiveMindSoundPatch
    {
        internal const float Pitch = 0.75f;

        // A lever of the hive mind: a component under a multi-switch that belongs to a drone autopilot.
        private static readonly ConditionalWeakTable<Component, object> Lever = new();
        /// <summary>
        /// Negative answers are cached too, so a non-lever component skips the walk on later calls.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, object> NotLever = new();
        private const string LeverName = "Interactable_MultiSwitch";

        internal static bool IsHiveMindLever(Component? component)
        {
            if (component == null)
                return false;
            if (Lever.TryGetValue(component, out _))
                return true;
            if (NotLever.TryGetValue(component, out _))
                return false;

            bool candidate = false;
            // Walks from the component itself up to the root. A node whose name starts with
            // LeverName qualifies, so a suffixed name such as "Interactable_MultiSwitch (1)" also
            // matches.
            for (Transform? node = component.transform; node != null; node = node.parent)
            {
                if (node.name.StartsWith(LeverName))
                {
                    candidate = true;
                    break;
                }
            }
            // The lever name alone is not enough; a DroneAutopilot must also sit among the
            // component's parents.
            bool playsForHiveMind = candidate && component.GetComponentInParent<DroneAutopilot>() != null;
            if (playsForHiveMind)
                Lever.Add(component, null);
            else
                NotLever.Add(component, null);
            return playsForHiveMind;
        }

        [HarmonyPatch(typeof(StudioEventEmitter), "PlayInstance")]
        internal static class EmitterPatch
        {
            private static void Postfix(StudioEventEmitter __instance)
            {
                // The pitch is set only when PlayInstance has left a valid event instance.
                if (IsHiveMindLever(__instance) && __instance.EventInstance.isValid())
                    __instance.EventInstance.setPitch(Pitch);
            }
        }

        [HarmonyPatch(typeof(TriggeredSound), "PlayPrimarySound")]
        internal static class TriggeredPatch
        {
            /// <summary>
            /// The private soundEventInstance field is read through a field accessor.
            /// </summary>
            private static readonly AccessTools.FieldRef<TriggeredSound, EventInstance> Instance =
                AccessTools.FieldRefAccess<TriggeredSound, EventInstance>("soundEventInstance");

            private static void Postfix(TriggeredSound __instance)
            {
                if (!IsHiveMindLever(__instance))
                    return;
                EventInstance instance = Instance(__instance);
                if (instance.isValid())
                    instance.setPitch(Pitch);
            }
        }
    }
}
