using System.Reflection;
using HarmonyLib;
using CG.Client.Player.Interactions;
using CG.Ship.Object;


namespace VoidDrones.Patches
{
    // EvaHandler.FixedUpdateEva can keep its deserter kill routine running during a void jump prep after the
    // player is back on the ship. The routine is ended locally once the player is on the ship or no longer alive.
    [HarmonyPatch(typeof(EvaHandler), "FixedUpdateEva")]
    internal static class DeserterWarningPatch
    {
        private static readonly AccessTools.FieldRef<EvaHandler, bool> IsRunningKillRoutine =
            AccessTools.FieldRefAccess<EvaHandler, bool>("_isRunningKillRoutine");
        /// <summary>
        /// Null if the game has no such method, so it is invoked with ?. and nothing is done then.
        /// </summary>
        private static readonly MethodInfo EndKillRoutine = AccessTools.Method(typeof(EvaHandler), "EndKillRoutine");

        private static void Postfix(EvaHandler __instance)
        {
            CG.Game.Player.LocalPlayer local = CG.Game.Player.LocalPlayer.Instance;
            // The kill routine flag is read first, so the player checks run only while a routine
            // is active.
            if (local == null || !IsRunningKillRoutine(__instance))
                return;
            // Also ends when the player is not alive, not only when back aboard.
            if (local.IsOnPlayerShip() || local.State != LifeState.IsAlive)
            {
                EndKillRoutine?.Invoke(__instance, null);
                Plugin.Log.LogInfo("Cleared a stuck void jump deserter warning (player is on the ship)");
            }
        }
    }
}
