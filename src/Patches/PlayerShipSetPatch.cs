using CG.Game;
using CG.Space;
using HarmonyLib;

namespace VoidDrones.Patches
{
    // Logs every change of the craft the game treats as the player ship.
    [HarmonyPatch(typeof(ClientGame), nameof(ClientGame.PlayerShip), MethodType.Setter)]
    internal static class PlayerShipSetPatch
    {
        /// <summary>
        /// Runs after every set, including a set to null.
        /// </summary>
        private static void Postfix(PlayerControlledShip? value)
        {
            if (value == null)
                Plugin.Log.LogInfo("Player ship cleared");
            else
                Plugin.Log.LogInfo($"Player ship set: {value.name} (faction {value.Faction}, guid {value.ContainerGuid})");
        }
    }
}
