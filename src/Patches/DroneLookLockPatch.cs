using HarmonyLib;
using UnityEngine;
using Opsive.Shared.Input;
using VoidDrones.Content;


namespace VoidDrones.Patches
{
    // While the local player is seated at a drone bay, the player's look input is held at zero.
    [HarmonyPatch(typeof(PlayerInput), "GetLookVector")]
    internal static class DroneLookLockPatch
    {
        /// <summary>
        /// As a postfix, the original still runs; only its result is replaced.
        /// </summary>
        private static void Postfix(ref Vector2 __result)
        {
            if (DroneBayModule.LocalPlayerSeated)
                __result = Vector2.zero;
        }
    }
}
