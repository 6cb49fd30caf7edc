namespace VoidDrones.Content
{
    using CG.Network;
    using Photon.Pun;
    using Photon.Realtime;
    using UnityEngine;
    using VoidManager.ModMessages;

    /// <summary>
    /// The host's hit points for each drone, sent to the other clients: on a
    /// change at most every 0.1 s, and every 2 s regardless. A client-flown
    /// drone that reaches zero is removed by the host.
    /// </summary>
    internal static class DroneHealthSync
    {
        private const float SendInterval = 0.1f;
        private const float HeartbeatInterval = 2f;

        /// <summary>
        /// The three ref fields belong to the caller, one set per drone, so each drone keeps its
        /// own timers and last sent value.
        /// </summary>
        public static void HostUpdate(DroneController drone, ref float lastSent, ref float nextSendTime, ref float nextHeartbeatTime)
        {
            if (!PhotonNetwork.IsMasterClient || drone.Craft == null || drone.Craft.IsBeingDestroyed || drone.Craft.DestroyRequested) return;
            float hitPoints = drone.Craft.HitPoints;
            // Only a client-owned drone at zero is removed here. One owned by the host is not.
            if (hitPoints <= 0f && !drone.View.IsMine)
            {
                Plugin.Log.LogInfo($"Drone {drone.View.ViewID} destroyed (client-flown, host removes it)");
                DroneLink.Announce(drone.BayViewId, LinkEvent.Destroyed);
                ObjectFactory.DestroyCloneStarObject(drone.Craft);
                return;
            }
            // Changes of 0.01 or less do not warrant a message of their own.
            bool changed = Mathf.Abs(hitPoints - lastSent) > 0.01f;
            // A change waits out the 0.1 s gap. With no change, the value still goes out every 2
            // s. A send of either kind pushes both deadlines back.
            if ((changed && Time.time >= nextSendTime) || Time.time >= nextHeartbeatTime)
            {
                lastSent = hitPoints;
                nextSendTime = Time.time + SendInterval;
                nextHeartbeatTime = Time.time + HeartbeatInterval;
                ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneHealthMessage)),
                    ReceiverGroup.Others, new object[] { drone.View.ViewID, hitPoints }, changed);
            }
        }

        internal static void Receive(int droneViewId, float hitPoints)
        {
            var drone = PhotonView.Find(droneViewId)?.GetComponent<DroneController>();
            if (drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed) return;
            // Never zero here: removing the drone is the host's call.
            drone.Craft.HitPoints = Mathf.Max(hitPoints, 0.01f);
        }
    }

    /// <summary>A drone's hit points from the host: view ID and value.</summary>
    public class DroneHealthMessage : ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // The host keeps its own values and ignores these. Clients take them only from the
            // master client.
            if (sender == null || !sender.IsMasterClient || PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 2) return;
            if (arguments[0] is int droneViewId && arguments[1] is float hitPoints)
                DroneHealthSync.Receive(droneViewId, hitPoints);
        }
    }
}
