/*
 * Decides, on the master client, when each Drone Bay launches, recalls or hands over its drone.
 * Requests from any player pass through SendToHost: the master calls Toggle or SetPilot directly,
 * and other clients send a ModMessage whose handler calls the same methods on the master. Launches
 * and recalls are first announced through DroneLink, and the real spawn or destruction can follow
 * after a delay in a coroutine. The bay's PhotonView ID is the key throughout, matching
 * DroneController.ByBay.
 */
using CG.Cameras;
using CG.Network;
using CG.Space;
using CG.Ship;
using CG.Ship.Modules;
using Photon.Pun;
using Photon.Realtime;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using VoidManager.ModMessages;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// The master's side of the Drone Bay: it decides when a drone is launched, recalled
    /// or handed to a pilot. Clients ask through a ModMessage to the master; the master
    /// acts on its own requests directly.
    /// </summary>
    internal static class DroneLauncher
    {
        /// <summary>Distance from the module to the spawn point.</summary>
        private const float SpawnClearance = 80f;

        public static void RequestToggle(DroneBayModule bay) => SendToHost(typeof(DroneToggleMessage), bay.Weapon.photonView.ViewID, null);

        public static void RequestPilot(DroneBayModule bay, bool take) => SendToHost(typeof(DronePilotMessage), bay.Weapon.photonView.ViewID, take);

        private static void SendToHost(System.Type message, int bayViewId, bool? flag)
        {
            if (PhotonNetwork.IsMasterClient)
            {
                if (message == typeof(DroneToggleMessage)) Toggle(bayViewId, PhotonNetwork.LocalPlayer);
                else SetPilot(bayViewId, PhotonNetwork.LocalPlayer, flag ?? false);
                return;
            }
            // Toggle sends one argument and pilot sends two. The handlers below read index 0 as
            // the int bay ID and index 1 as the bool.
            object[] args = flag.HasValue ? new object[2] : new object[1];
            args[0] = bayViewId;
            if (flag.HasValue) args[1] = flag.Value;
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(message), PhotonNetwork.MasterClient, args, true);
        }

        internal static void Toggle(int bayViewId, Player requester)
        {
            // A drone that is already being destroyed counts as absent, so toggling then tries a
            // new launch, which CanLaunch may still refuse.
            if (DroneController.ByBay.TryGetValue(bayViewId, out DroneController drone) && drone != null && !drone.Craft.IsBeingDestroyed)
            {
                Plugin.Log.LogInfo($"Recalling drone {drone.View.ViewID} for bay {bayViewId} ({requester?.NickName})");
                BeginRecall(drone, LinkEvent.Recall);
                return;
            }
            BeginLaunch(bayViewId, requester);
        }

        /// <summary>Ends a drone while letting it finish warping: the announcement goes
        /// straight away and the destruction follows once the recall delay has passed.</summary>
        internal static void BeginRecall(DroneController drone, LinkEvent reason)
        {
            // EndReason or DestroyRequested means the drone is already ending, so a second recall
            // or a repeated destruction is skipped.
            if (!PhotonNetwork.IsMasterClient || drone == null || drone.EndReason != null || drone.Craft.IsBeingDestroyed || drone.Craft.DestroyRequested) return;
            DroneLink.Announce(drone.BayViewId, reason);
            float delay = DroneLink.RecallDelay(reason);
            // When the delay is zero (the sequence is off), the drone is destroyed at once and no
            // coroutine is started.
            if (delay <= 0f) { ObjectFactory.DestroyCloneStarObject(drone.Craft); return; }
            // The coroutine runs on the drone itself, so it stops if the drone goes away by other
            // means first.
            drone.StartCoroutine(DestroyAfter(drone, delay));
        }

        private static IEnumerator DestroyAfter(DroneController drone, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Checks the state again because the drone may have been destroyed or ended during the
            // wait.
            if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed && !drone.Craft.DestroyRequested) ObjectFactory.DestroyCloneStarObject(drone.Craft);
        }

        private static void BeginLaunch(int bayViewId, Player requester)
        {
            // IsLaunching blocks a second request from starting another countdown while the first
            // is still pending.
            if (!CanLaunch(bayViewId, out DroneBayModule bay) || DroneLink.IsLaunching(bayViewId)) return;
            float delay = DroneLink.LaunchDelay;
            if (delay <= 0f) { Launch(bayViewId, requester); return; }
            DroneLink.Announce(bayViewId, LinkEvent.Launching);
            // The countdown runs on the bay rather than on a drone, because no drone exists yet.
            bay.StartCoroutine(LaunchAfter(bayViewId, requester, delay));
        }

        private static IEnumerator LaunchAfter(int bayViewId, Player requester, float delay)
        {
            yield return new WaitForSeconds(delay);
            // Skips the launch if a drone for this bay appeared during the wait. Launch itself
            // checks power, jump and cooldown again, since they may have changed.
            if (!DroneController.ByBay.ContainsKey(bayViewId)) Launch(bayViewId, requester);
        }

        private static bool CanLaunch(int bayViewId, out DroneBayModule bay)
        {
            bay = PhotonView.Find(bayViewId)?.GetComponent<DroneBayModule>();
            if (bay == null || CG.Game.ClientGame.Current?.PlayerShip == null || GameSessionManager.ActiveSector == null)
            {
                Plugin.Log.LogWarning($"Can't launch drone for bay {bayViewId}: bay={bay != null} ship={CG.Game.ClientGame.Current?.PlayerShip != null} " +
                    $"sector={GameSessionManager.ActiveSector != null}");
                return false;
            }
            if (!bay.Weapon.IsPowered) { Plugin.Log.LogInfo($"Drone Bay {bayViewId} is unpowered; launch refused"); return false; }
            if (HiveMindJump.JumpInProgress(CG.Game.ClientGame.Current.PlayerShip)) { Plugin.Log.LogInfo($"Drone Bay {bayViewId}: void jump under way; launch refused"); return false; }
            // With 12.4 s of cooldown left, the log shows "12 s" and the launch is refused. Only a
            // value of zero or less passes.
            float wait = DroneCooldowns.Remaining(bayViewId);
            if (wait > 0f) { Plugin.Log.LogInfo($"Drone Bay {bayViewId}: next drone not ready for {wait:0} s; launch refused"); return false; }
            return true;
        }
        /// <summary>Moves ownership of the drone between the seated operator and the master.</summary>
        internal static void SetPilot(int bayViewId, Player requester, bool take)
        {
            // Does nothing when the bay has no live drone.
            if (!DroneController.ByBay.TryGetValue(bayViewId, out DroneController drone) || drone == null) return;
            DroneBayModule bay = PhotonView.Find(bayViewId)?.GetComponent<DroneBayModule>();
            // Giving control up (take false) always returns the drone to the master client.
            Player wanted = PhotonNetwork.MasterClient;
            if (take)
            {
                Player seat = bay?.Weapon.TakeoverChair?.photonView.Owner;
                // Only the player who owns the bay's takeover chair's PhotonView may take control.
                // The check compares actor numbers.
                if (seat == null || seat.ActorNumber != requester.ActorNumber) { Plugin.Log.LogWarning($"{requester.NickName} asked to pilot drone of bay {bayViewId} but isn't seated in it"); return; }
                wanted = requester;
            }
            // If the drone's view is already owned by the target player, no transfer is made.
            if (drone.View.Owner?.ActorNumber == wanted.ActorNumber) return;
            // Every PhotonView under the drone, inactive ones included, goes to the same owner so
            // that its parts stay with one controller.
            foreach (PhotonView view in drone.GetComponentsInChildren<PhotonView>(true)) view.TransferOwnership(wanted);
            Plugin.Log.LogInfo($"Drone {drone.View.ViewID} control -> {wanted.NickName}");
        }

        /// <summary>Ends the drone for one reason the player is told about. Does nothing
        /// when the drone is already ending.</summary>
        internal static void Recall(DroneController drone, string reason)
        {
            if (!PhotonNetwork.IsMasterClient || drone == null || drone.EndReason != null || drone.Craft.IsBeingDestroyed || drone.Craft.DestroyRequested) return;
            Plugin.Log.LogInfo($"Recalled drone {drone.View.ViewID} of bay {drone.BayViewId}: {reason}");
            Messaging.Notification($"Drone recalled: {reason}", false);
            // Whatever the reason text, the event sent is OutOfRange, so the wait lasts at most
            // 0.3 s.
            BeginRecall(drone, LinkEvent.OutOfRange);
        }

        /// <summary>Recalls every drone, for the reasons that call for all of them.</summary>
        internal static void RecallAll(string reason)
        {
            if (!PhotonNetwork.IsMasterClient || DroneController.ByBay.Count == 0) return;
            int recalled = 0;
            // Works on a copy of the values, so the loop does not enumerate ByBay directly while
            // drones are ending.
            foreach (DroneController drone in new List<DroneController>(DroneController.ByBay.Values))
            {
                if (drone == null || drone.Craft.IsBeingDestroyed) continue;
                if (drone.EndReason != null) continue;
                BeginRecall(drone, LinkEvent.VoidJump);
                // Counts each drone handed to BeginRecall, even one that BeginRecall then skips
                // because it was already marked for destruction.
                recalled++;
            }
            // When nothing was recalled, there is no log entry and no notification.
            if (recalled == 0) return;
            Plugin.Log.LogInfo($"Recalled {recalled} drone(s): {reason}");
            Messaging.Notification($"{recalled} drone(s) recalled: {reason}", false);
        }

        private static void Launch(int bayViewId, Player requester)
        {
            if (!CanLaunch(bayViewId, out DroneBayModule bay)) return;
            PlayerControlledShip ship = CG.Game.ClientGame.Current.PlayerShip;
            GameSessionSector sector = GameSessionManager.ActiveSector;

            // Out past the module, facing away from the ship. When that direction lies
            // along the ship's up, the ship's forward is used as the up reference instead.
            Vector3 position = bay.Weapon.WorldPosition;
            // Example: a bay at the ship's centre gives a near-zero vector, so the spawn direction
            // falls back to the ship's up. Its dot product with up is then 1, above 0.95, so
            // forward becomes the up reference for LookRotation.
            Vector3 direction = position - ship.WorldPosition;
            direction = direction.sqrMagnitude > 0.01f ? direction.normalized : ship.transform.up;
            Vector3 spawn = position + direction * SpawnClearance;
            Vector3 reference = Mathf.Abs(Vector3.Dot(direction, ship.transform.up)) > 0.95f ? ship.transform.forward : ship.transform.up;
            // With the launch sequence off, the drone simply takes the ship's rotation.
            Quaternion rotation = DroneLink.Enabled ? Quaternion.LookRotation(direction, reference) : ship.transform.rotation;

            ControllerVariant variant = bay.Variant;
            // A bay with no variant launches a Kinetic drone at tier 0, which the log shows as
            // Mk1.
            DroneTypeDef type = variant?.Type ?? DroneTypeDef.Get(DroneType.Kinetic);
            int tier = variant != null ? variant.Tier : 0;
            // The instantiation data carries the bay ID under key 200 and the tier under key 201.
            var extra = new Dictionary<byte, object> { { 200, bayViewId }, { 201, tier } };
            SpaceCraft craft = (SpaceCraft)ObjectFactory.InstantiateSpaceObjectByGUID(type.DroneGuid, spawn, rotation, extra);
            // Registers the new craft as an orbit object of the active sector.
            sector.AddOrbitObject(craft, true);
            Plugin.Log.LogInfo($"Launched {type.Label} drone {craft.photonView.ViewID} (Mk{tier + 1}, {variant?.WeaponName ?? "unknown weapon"}) " +
                $"for bay {bayViewId} ({requester?.NickName}) at {spawn}");
        }
    }

    public class DroneToggleMessage : ModMessage
    {
        /// <summary>
        /// Handles a client's toggle request on the master, with the sender as the requester.
        /// Arguments that are missing or of the wrong type are ignored.
        /// </summary>
        public override void Handle(object[] arguments, Player sender)
        {
            // Done on the master client only: it decides whether a drone launches or is recalled.
            if (PhotonNetwork.IsMasterClient && arguments != null && arguments.Length >= 1 && arguments[0] is int bayViewId) DroneLauncher.Toggle(bayViewId, sender);
        }
    }

    public class DronePilotMessage : ModMessage
    {
        /// <summary>
        /// Handles a client's pilot request on the master. The seat check in SetPilot uses the
        /// sender, so a client can only take control for itself.
        /// </summary>
        public override void Handle(object[] arguments, Player sender)
        {
            // Done on the master client only: take or give up control of the drone.
            if (PhotonNetwork.IsMasterClient && arguments != null && arguments.Length >= 2 && arguments[0] is int bayViewId && arguments[1] is bool take)
                DroneLauncher.SetPilot(bayViewId, sender, take);
        }
    }
}
