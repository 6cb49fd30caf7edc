/*
 * Patches MovementController, ObjectFactory and OrbitObject so drones behave consistently over
 * Photon. A drone's movement is written and read in a fixed layout: a flag, velocity, position,
 * rotation, then angular velocity. The write and read prefixes must keep that layout and order in
 * step. Before destroying a drone, the host takes ownership of its views. Hit points that arrive
 * from the network are reverted for drones. In every patch, objects that are not drones fall
 * through to the game's own code.
 */
using CG;
using CG.Network;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using VoidDrones.Content;
using Gameplay.NPC.AI;
using Gameplay;

namespace VoidDrones.Patches
{
    // A drone's movement is sent from and measured against its own flight model
    // (SimulatedPosition/SimulatedRotation) rather than the MovementController's.

    [HarmonyPatch(typeof(MovementController), "WriteData")]
    internal static class DroneSyncWritePatch
    {
        private static bool Prefix(MovementController __instance, PhotonStream stream)
        {
            DroneController? drone = DroneController.IsDrone(__instance.Transform)
                ? __instance.Transform.GetComponent<DroneController>() : null;
            if (drone == null)
                return true;

            // A leading true tells the reader a payload follows. The read prefix stops early when
            // this flag is false.
            stream.SendNext(true);
            stream.SendNext(__instance.Velocity);
            stream.SendNext(drone.SimulatedPosition);
            stream.SendNext(drone.SimulatedRotation);
            stream.SendNext(__instance.AngularVelocity);
            return false;
        }
    }

    [HarmonyPatch(typeof(MovementController), "ReadData")]
    internal static class DroneSyncReadPatch
    {
        /// <summary>
        /// These are private MovementController fields, bound as ref accessors so the assignments
        /// below write straight into the instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<MovementController, Vector3> PositionOffset =
            AccessTools.FieldRefAccess<MovementController, Vector3>("positionOffset");
        private static readonly AccessTools.FieldRef<MovementController, Quaternion> RotationOffset =
            AccessTools.FieldRefAccess<MovementController, Quaternion>("rotationOffset");
        private static readonly AccessTools.FieldRef<MovementController, bool> InitialPositionSet =
            AccessTools.FieldRefAccess<MovementController, bool>("initialPositionSet");

        private static bool Prefix(MovementController __instance, PhotonStream stream, PhotonMessageInfo info)
        {
            DroneController? drone = DroneController.IsDrone(__instance.Transform)
                ? __instance.Transform.GetComponent<DroneController>() : null;
            if (drone == null)
                return true;

            // A false flag means no state follows; the controller is left untouched and the
            // original ReadData is still skipped.
            if (!(bool) stream.ReceiveNext())
                return false;

            __instance.Velocity = (Vector3) stream.ReceiveNext();
            Vector3 senderPosition = (Vector3) stream.ReceiveNext();
            Quaternion senderRotation = (Quaternion) stream.ReceiveNext();
            __instance.AngularVelocity = (Vector3) stream.ReceiveNext();

            // Extrapolate the sender's state and measure it against the local flight model
            float timeInFuture = Mathf.Min(0.5f, Mathf.Abs((float) (PhotonNetwork.Time - info.SentServerTime)));
            // Example: with an angular velocity of (0, 90, 0) and a lag of 0.2 s (capped at 0.5
            // s), the received rotation is turned 18 degrees about Y. Velocity is rotated by
            // senderRotation, so it is treated as local to the sender.
            Quaternion rotationAhead = senderRotation * Quaternion.Euler(__instance.AngularVelocity * timeInFuture);
            Vector3 positionAhead = senderPosition + (senderRotation * (__instance.Velocity * timeInFuture));

            ref Vector3 positionOffset = ref PositionOffset(__instance);
            ref Quaternion rotationOffset = ref RotationOffset(__instance);
            // Both offsets are measured from the drone's simulated pose, not from the controller's
            // Position.
            positionOffset = positionAhead - drone.SimulatedPosition;
            rotationOffset = Quaternion.Inverse(drone.SimulatedRotation) * rotationAhead;

            ref bool initialPositionSet = ref InitialPositionSet(__instance);
            // The offset is applied at once, and both offsets are cleared, in three cases: on the
            // first packet, when the position error exceeds 50 plus half the speed (60 units at a
            // speed of 20), or when the rotation error exceeds 30 degrees.
            if (!initialPositionSet ||
                positionOffset.magnitude > 50f + 0.5f * __instance.Velocity.magnitude ||
                Quaternion.Angle(rotationOffset, Quaternion.identity) > 30f)
            {
                initialPositionSet = true;
                __instance.Position += positionOffset;
                __instance.Rotation *= rotationOffset;
                positionOffset = Vector3.zero;
                rotationOffset = Quaternion.identity;
            }
            return false;
        }
    }

    // Before the host removes a drone, it takes back every view of it that another player owns.
    [HarmonyPatch(typeof(ObjectFactory), nameof(ObjectFactory.DestroyCloneStarObject))]
    internal static class DroneDestroyOwnershipPatch
    {
        private static void Prefix(AbstractCloneStarObject? cloneStarObject)
        {
            // Only the master client acts, and only on a drone whose destroy has not already been
            // requested.
            if (!PhotonNetwork.IsMasterClient || cloneStarObject == null || cloneStarObject.DestroyRequested ||
                cloneStarObject.GetComponent<DroneController>() == null)
                return;

            int mine = PhotonNetwork.LocalPlayer.ActorNumber;
            int reclaimed = 0;
            // Inactive children are included. Views the local player already owns are skipped;
            // every other view gets the local actor number as both owner and controller.
            foreach (PhotonView view in cloneStarObject.GetComponentsInChildren<PhotonView>(true))
            {
                if (view.IsMine)
                    continue;
                view.OwnerActorNr = mine;
                view.ControllerActorNr = mine;
                reclaimed++;
            }
            if (reclaimed > 0)
                Plugin.Log.LogInfo($"Drone {cloneStarObject.photonView.ViewID}: host reclaimed {reclaimed} views before removing it");
        }
    }

    // A drone keeps its local hit points; those read from the network are discarded.
    [HarmonyPatch(typeof(OrbitObject), "OnPhotonSerializeView")]
    internal static class DroneHitPointsAuthorityPatch
    {
        /// <summary>
        /// __state carries the hit points from before deserialisation across to the postfix.
        /// </summary>
        private static void Prefix(OrbitObject __instance, PhotonStream stream, out float __state) =>
            __state = __instance.HitPoints;

        private static void Postfix(OrbitObject __instance, PhotonStream stream, float __state)
        {
            // Acts only while reading, only when the value changed, and only for drones.
            if (!stream.IsReading || __instance.HitPoints == __state || !DroneController.IsDrone(__instance))
                return;

            __instance.HitPoints = __state;
        }
    }
}
