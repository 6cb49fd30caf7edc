/*
 * Redirects weapon sounds to another transform, such as the drone's muzzle, and can move the FMOD
 * listener. Retarget finds the weapon's emitters by reflection and records each emitter and its
 * target in a static map, which the Harmony patches below then read. The PlayInstance postfix
 * attaches newly started instances to the target. The UpdatePlayingStatus prefix decides play or
 * stop by the target's distance. While ListenerOverride is set, the listener patches move every
 * listener to it and measure both distance queries from it. Call Prune to drop entries for
 * emitters that have been destroyed.
 */
using System.Collections.Generic;
using System.Reflection;
using FMODUnity;
using HarmonyLib;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Plays a weapon's sound emitters at another transform (the drone's muzzle) instead of at the emitters themselves.
    /// </summary>
    internal static class DroneAudio
    {
        /// <summary>
        /// Keys are Unity objects. A destroyed emitter compares equal to null but stays in the map
        /// until Prune removes it.
        /// </summary>
        private static readonly Dictionary<StudioEventEmitter, Transform> Redirects = new Dictionary<StudioEventEmitter, Transform>();

        /// <summary>When set, every StudioListener is placed at this transform and listener distances are measured from it.</summary>
        internal static Transform ListenerOverride;

        /// <summary>Plays the weapon's sounds at <paramref name="muzzle"/>; null returns them to their own emitters.</summary>
        public static void Retarget(Gameplay.CompositeWeapons.CompositeWeaponModule weapon, Transform muzzle)
        {
            int count = 0;
            foreach (var emitter in WeaponEmitters(weapon))
            {
                if (muzzle != null)
                {
                    Redirects[emitter] = muzzle;
                }
                else
                {
                    Redirects.Remove(emitter);
                }

                // A sound that is already playing was attached at the old position - move it too.
                if (emitter.EventInstance.isValid())
                {
                    // With a null muzzle the running instance is attached back to the emitter's
                    // own transform, so a sound that is already playing returns to the turret.
                    RuntimeManager.AttachInstanceToGameObject(emitter.EventInstance, muzzle != null ? muzzle : emitter.transform, false);
                }

                count++;
            }

            Plugin.Log.LogInfo($"Drone audio: {count} weapon sound emitters now play at the {(muzzle != null ? "drone" : "turret")}");
        }

        /// <summary>All StudioEventEmitter fields declared across the class hierarchy of the weapon's effect components
        /// (Gameplay.CompositeWeapons.Effects).</summary>
        private static IEnumerable<StudioEventEmitter> WeaponEmitters(Gameplay.CompositeWeapons.CompositeWeaponModule weapon)
        {
            // The set means an emitter referenced by several fields or components is retargeted
            // and counted only once.
            var found = new HashSet<StudioEventEmitter>();
            foreach (var b in weapon.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The namespace must match exactly, so types in sub-namespaces are skipped.
                if (b == null || b.GetType().Namespace != "Gameplay.CompositeWeapons.Effects")
                {
                    continue;
                }

                // DeclaredOnly combined with walking up BaseType finds private fields declared in
                // base classes. The walk stops at MonoBehaviour, so Unity's own fields are never
                // scanned.
                for (var type = b.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields whose type is exactly StudioEventEmitter count.
                        // Subclass-typed fields and arrays of emitters are not picked up.
                        if (field.FieldType != typeof(StudioEventEmitter))
                        {
                            continue;
                        }

                        // The second test uses Unity's overloaded null check, which excludes
                        // emitters that were destroyed but are still referenced by the field.
                        if (field.GetValue(b) is StudioEventEmitter emitter && emitter != null)
                        {
                            found.Add(emitter);
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>Drops entries for emitters that were destroyed.</summary>
        public static void Prune()
        {
            // Dead keys are collected first because removing entries while enumerating Keys would
            // throw.
            var dead = new List<StudioEventEmitter>();
            foreach (var key in Redirects.Keys)
            {
                if (key == null)
                {
                    dead.Add(key);
                }
            }

            foreach (var key in dead)
            {
                Redirects.Remove(key);
            }
        }

        /// <summary>
        /// Returns false for unmapped emitters and for those whose target was destroyed, so every
        /// patch falls back to the original behaviour.
        /// </summary>
        public static bool TryGetTarget(StudioEventEmitter emitter, out Transform target) =>
            Redirects.TryGetValue(emitter, out target) && target != null;
    }

    // Attaches a redirected emitter's new instance to its target when it starts playing.
    [HarmonyPatch(typeof(StudioEventEmitter), "PlayInstance")]
    internal static class DroneAudioPlayPatch
    {
        static void Postfix(StudioEventEmitter __instance)
        {
            // The isValid check skips attaching when PlayInstance produced no usable instance.
            if (DroneAudio.TryGetTarget(__instance, out var target) && __instance.EventInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(__instance.EventInstance, target, false);
            }
        }
    }

    // For a redirected emitter, decides play/stop by the target's distance to the listener instead of the emitter's own.
    [HarmonyPatch(typeof(StudioEventEmitter), "UpdatePlayingStatus")]
    internal static class DroneAudioCullingPatch
    {
        private static readonly MethodInfo PlayInstance = AccessTools.Method(typeof(StudioEventEmitter), "PlayInstance");
        private static readonly MethodInfo StopInstance = AccessTools.Method(typeof(StudioEventEmitter), "StopInstance");
        private static readonly PropertyInfo MaxDistance = AccessTools.Property(typeof(StudioEventEmitter), "MaxDistance");

        static bool Prefix(StudioEventEmitter __instance, bool force)
        {
            if (!DroneAudio.TryGetTarget(__instance, out var location))
            {
                return true;
            }

            float maxDistance = (float)MaxDistance.GetValue(__instance);
            // Example: with MaxDistance 40 the sound plays while the target is within 40 units of
            // the nearest listener (squared distance at most 1600). This call is itself patched,
            // so it measures from ListenerOverride when that is set.
            bool shouldPlay = StudioListener.DistanceSquaredToNearestListener(location.position) <= maxDistance * maxDistance;
            // Passing force makes it call PlayInstance or StopInstance even when the playing state
            // already matches.
            if (force || shouldPlay != __instance.IsPlaying())
            {
                (shouldPlay ? PlayInstance : StopInstance).Invoke(__instance, null);
            }

            // Skipping the original stops the emitter's own position from overriding the decision.
            return false;
        }
    }

    // Places the listener at the override transform while one is set.
    [HarmonyPatch(typeof(StudioListener), "LateUpdate")]
    internal static class DroneListenerPatch
    {
        static bool Prefix(StudioListener __instance)
        {
            var listener = DroneAudio.ListenerOverride;
            // Listener numbers outside FMOD's valid range fall through to the original update.
            if (listener == null || __instance.ListenerNumber < 0 || __instance.ListenerNumber >= FMOD.CONSTANTS.MAX_LISTENERS)
            {
                return true;
            }

            RuntimeManager.SetListenerLocation(__instance.ListenerNumber, listener.gameObject, null, Vector3.zero);
            return false;
        }
    }

    [HarmonyPatch(typeof(StudioListener), nameof(StudioListener.DistanceSquaredToNearestListener))]
    internal static class DroneListenerDistancePatch
    {
        static bool Prefix(Vector3 position, ref float __result)
        {
            var listener = DroneAudio.ListenerOverride;
            if (listener == null)
            {
                return true;
            }

            // Returns the squared distance, as callers like the culling prefix compare it against
            // a squared maximum.
            __result = (position - listener.position).sqrMagnitude;
            return false;
        }
    }

    [HarmonyPatch(typeof(StudioListener), nameof(StudioListener.DistanceToNearestListener))]
    internal static class DroneListenerDistanceSqrtPatch
    {
        static bool Prefix(Vector3 position, ref float __result)
        {
            var listener = DroneAudio.ListenerOverride;
            if (listener == null)
            {
                return true;
            }

            __result = Vector3.Distance(position, listener.position);
            return false;
        }
    }
}
