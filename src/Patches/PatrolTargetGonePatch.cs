using CG.Game.SpaceObjects.Controllers;
using HarmonyLib;
using UnityEngine;

namespace VoidDrones.Patches
{
    // A patrol around an orbit object that no longer exists becomes a patrol around the point
    // where the ship is now.
    [HarmonyPatch(typeof(PatrolStateLogic))]
    internal static class PatrolTargetGonePatch
    {
        private static readonly AccessTools.FieldRef<PatrolStateLogic, NpcShipMover> ShipMover =
            AccessTools.FieldRefAccess<PatrolStateLogic, NpcShipMover>("shipMover");

        /// <summary>
        /// Runs on entering the patrol and on every update, so a target lost mid-patrol is caught
        /// too.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(PatrolStateLogic.LogicEnter))]
        private static void Enter(PatrolStateLogic __instance) => Repair(__instance);

        [HarmonyPrefix]
        [HarmonyPatch("LogicUpdate")]
        private static void Update(PatrolStateLogic __instance) => Repair(__instance);

        private static void Repair(PatrolStateLogic logic)
        {
            PatrolCommand command = logic.patrolCommand;
            // Acts only on an AroundPoint patrol whose orbit object is gone (set, and destroyed since); a patrol that never had
            // one, like the one made below, is left as it is.
            if (command.mode != PatrolMode.AroundPoint || (object)command.orbitObject == null || command.orbitObject != null)
                return;

            NpcShipMover mover = ShipMover(logic);
            // Without a mover, the command is left as it is.
            if (mover == null)
                return;

            Vector3 here = mover.transform.position;
            // The distances and the waypoint rotation of the old command are kept; only the centre
            // changes.
            logic.patrolCommand = PatrolCommand.AroundPoint(here, command.minPatrolDistance, command.maxPatrolDistance, command.maxWaypointRotation);
            Plugin.Log.LogInfo($"{mover.name}: its patrol target is gone; now patrolling round {here}");
        }
    }
}
