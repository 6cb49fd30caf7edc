/*
 * Replaces MovementController's network serialization for drone crafts; every other controller
 * falls through to the game's own code. The writer sends a flag, the velocity, the drone's
 * simulated position and rotation, and the angular velocity. The reader must consume these in
 * exactly that order. The reader extrapolates the received pose and stores its difference from the
 * local simulated pose in the controller's private offset fields.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using VoidDrones.Content;
using MovementController = Gameplay.NPC.AI.MovementController;

namespace VoidDrones.Patches;

[HarmonyPatch(typeof(MovementController), "WriteData")]
internal static class DroneSyncWritePatch
{
    // A drone sends its locally simulated position and rotation instead of the controller's own.
    private static bool Prefix(MovementController __instance, PhotonStream stream)
    {
        DroneController drone = DroneController.IsDrone(__instance.Transform)
            ? __instance.Transform.GetComponent<DroneController>() : null;
        if (drone == null)
            return true;

        // The leading true is read back at the reader's flag check; a false there would make the
        // receiver drop the packet.
        stream.SendNext(true);
        stream.SendNext(__instance.Velocity);
        stream.SendNext(drone.SimulatedPosition);
        stream.SendNext(drone.SimulatedRotation);
        stream.SendNext(__instance.AngularVelocity);
        // Returning false skips the original WriteData.
        return false;
    }
}

[HarmonyPatch(typeof(MovementController), "ReadData")]
internal static class DroneSyncReadPatch
{
    private static readonly AccessTools.FieldRef<MovementController, Vector3> PositionOffset =
        AccessTools.FieldRefAccess<MovementController, Vector3>("positionOffset");

    private static readonly AccessTools.FieldRef<MovementController, Quaternion> RotationOffset =
        AccessTools.FieldRefAccess<MovementController, Quaternion>("rotationOffset");

    private static readonly AccessTools.FieldRef<MovementController, bool> InitialPositionSet =
        AccessTools.FieldRefAccess<MovementController, bool>("initialPositionSet");

    private static bool Prefix(MovementController __instance, PhotonStream stream, PhotonMessageInfo info)
    {
        DroneController drone = DroneController.IsDrone(__instance.Transform)
            ? __instance.Transform.GetComponent<DroneController>() : null;
        if (drone == null)
            return true;
        // A false flag consumes nothing further and skips the original read.
        if (!(bool)stream.ReceiveNext())
            return false;

        __instance.Velocity = (Vector3)stream.ReceiveNext();
        Vector3 position = (Vector3)stream.ReceiveNext();
        Quaternion rotation = (Quaternion)stream.ReceiveNext();
        __instance.AngularVelocity = (Vector3)stream.ReceiveNext();

        // Extrapolate the received state by the packet's age, bounded to half a second.
        float dt = Mathf.Min(0.5f, Mathf.Abs((float) (PhotonNetwork.Time - info.SentServerTime)));
        // Quaternion.Euler takes degrees, so the angular velocity is treated as degrees per
        // second.
        Quaternion pose = rotation * Quaternion.Euler(__instance.AngularVelocity * dt);
        // Velocity is rotated by the received rotation, so it is taken as local space. With
        // identity rotation, a velocity of (0,0,10) and dt 0.2, the prediction is 2 units ahead
        // along z.
        Vector3 predicted = position + rotation * (__instance.Velocity * dt);

        ref Vector3 offset = ref PositionOffset(__instance);
        ref Quaternion correction = ref RotationOffset(__instance);
        offset = predicted - drone.SimulatedPosition;
        correction = Quaternion.Inverse(drone.SimulatedRotation) * pose;

        // The first state, and any error too large to smooth out, is applied at once.
        ref bool initialPositionSet = ref InitialPositionSet(__instance);
        // At a speed of 20, any position error above 60 units snaps at once, as does any rotation
        // error over 30 degrees.
        if (!initialPositionSet ||
            offset.magnitude > 50f + 0.5f * __instance.Velocity.magnitude ||
            Quaternion.Angle(correction, Quaternion.identity) > 30f)
        {
            initialPositionSet = true;
            __instance.Position += offset;
            __instance.Rotation *= correction;
            offset = Vector3.zero;
            correction = Quaternion.identity;
        }
        // The original ReadData is skipped for drones.
        return false;
    }
}
