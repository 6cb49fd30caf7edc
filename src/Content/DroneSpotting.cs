using CG.Game;
using CG.Ship.Scanning;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.SpaceObjects;
using CG.Space.SpaceObjects.Weapons;
using Photon.Pun;
using Photon.Realtime;
using UI.Ping;
using UnityEngine;
using VoidManager.ModMessages;

namespace VoidDrones.Content;

/// <summary>
/// Drone orders that act on what the drone is aiming at: an enemy craft is scanned and
/// target-locked on one of the ship's lock slots, anything else is pinged for the crew.
/// Both go through the ship's own components, so the crew's state is exactly as if
/// they'd done it themselves.
/// </summary>
internal static class DroneSpotting
{
    /// <summary>Physics hits per aim test.</summary>
    private static readonly RaycastHit[] Hits = new RaycastHit[16];

    /// <summary>Target locks are taken one of seven slots. When every slot is full we take
    /// the round robin one.</summary>
    private static int nextSpotSlot;

    /// <summary>
    /// Aims from the active camera, so the spot follows what the pilot sees on the drone feed
    /// rather than the drone body's own facing.
    /// </summary>
    public static void Spot(DroneController drone)
    {
        Camera camera = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
        PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
        if (camera == null || ship == null || drone == null)
        {
            return;
        }

        // Null here means the cast found nothing usable, not a failure; the feed says so and no
        // sound plays.
        OrbitObject target = Aimed(camera.transform.position, camera.transform.forward, drone, ship);
        if (target == null)
        {
            DroneFeed.Show("<color=#9AA4AE>NOTHING TO SPOT</color>");
            return;
        }
        string name = DroneFeed.Pretty(target.name).ToUpperInvariant();

        // Enemies get the proper target lock (letter, scan report). Anything else gets
        // pinged: the marker is there for the whole crew.
        if (target is ISpaceCraft craft && craft.IsObjectFromEnemyFaction(ship))
        {
            TargetLockComponent locks = ship.GetComponent<TargetLockComponent>();
            if (locks == null)
            {
                return;
            }

            // A target that already holds a slot is never locked again, so one enemy can't fill
            // several slots.
            if (!locks.IsTargetLocked(target))
            {
                // The first free slot, and only when all seven are taken the round robin one.
                int lockSlot = -1;
                for (int slot = 0; slot < 7; slot++)
                {
                    if (!locks.HasTargetLockForIndex(slot))
                    {
                        lockSlot = slot;
                        break;
                    }
                }
                // Only reached when all seven slots hold locks; the counter then cycles 0..6, so
                // the eighth spot overwrites slot 0, the ninth slot 1, and so on.
                if (lockSlot < 0)
                {
                    lockSlot = nextSpotSlot;
                    // The counter is shared by every drone and kept for the session, and it never
                    // resets when slots free up.
                    nextSpotSlot = (nextSpotSlot + 1) % 7;
                }

                // Scan first so the lock lands in the contact list already knowing its
                // faction and class.
                ScanComponent scanner = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
                if (scanner != null && !scanner.IsScanned(target))
                {
                    scanner.ScanObject(target);
                }
                locks.TrySetTargetLock(target, lockSlot);

                // The slot index doubles as an index into the game's lock letters, so lockSlot
                // must stay within 0..6 here.
                string contact = TargetLockComponent.TargetLockIdentifier[lockSlot].ToString();
                DroneFeed.Show("<color=#FFC21A><b>SPOTTED</b></color>  " + name + "  <size=75%>(LOCK " + contact.ToUpperInvariant() + ")</size>");
            }
            else
            {
                DroneFeed.Show("<color=#FFC21A><b>ALREADY LOCKED</b></color>  " + name);
            }
        }
        else
        {
            // Ping the world object through the game's own ping component.
            PingableItem pingable = target.GetComponentInChildren<PingableItem>();
            // -1 marks an object with no pingable part or no ping definition; both paths end in
            // the same "can't ping" message.
            int ping = pingable != null && pingable.Parent != null ? DroneAutopilot.PingDefinitionFor(target) : -1;
            if (ping < 0 || PingComponent.Instance == null)
            {
                DroneFeed.Show("<color=#9AA4AE>CAN'T PING " + name + "</color>");
                return;
            }
            // SharePing spreads the marker to the whole crew, so nothing else is sent here.
            PingComponent.Instance.SharePing(new PingComponent.PingTargetInfo
            {
                Item = pingable,
                PingDefinitionIndex = ping,
                Position = Vector3.zero
            });
            DroneFeed.Show("<color=#4DE6FF><b>PINGED</b></color>  " + name);
        }

        // The sound and the log run only after a lock, an already-locked notice or a ping; every
        // early return above skips them.
        AutopilotVoice.PlayEffect("menuselect");
        Plugin.Log.LogInfo($"Spotted {target.name} from drone {drone.View.ViewID}");
    }

    /// <summary>What the drone is aimed at, on the ray Spot casts from the active camera, or null.</summary>
    public static OrbitObject AimedFrom(DroneController drone)
    {
        Camera camera = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
        PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
        return camera == null || ship == null || drone == null ? null : Aimed(camera.transform.position, camera.transform.forward, drone, ship);
    }

    /// <summary>The target the drone is pointing at: the nearest orbit object on its
    /// aim ray, not the ship, not a drone, not a projectile, and not part of its own
    /// ship (a ship is a pile of parented colliders).</summary>
    private static OrbitObject Aimed(Vector3 from, Vector3 direction, DroneController drone, PlayerControlledShip ship)
    {
        // A 12-unit sphere makes small or distant targets easier to hit than a thin ray. The cast
        // reaches 3000 units and includes triggers. Only the first 16 hits are seen, in no
        // particular order, so the loop keeps the nearest one itself.
        int hits = Physics.SphereCastNonAlloc(from, 12f, direction, Hits, 3000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
        OrbitObject best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < hits; i++)
        {
            OrbitObject candidate = Hits[i].collider != null ? Hits[i].collider.GetComponentInParent<OrbitObject>() : null;
            // The own-ship check compares against the ship's root, so any collider parented
            // anywhere under the ship is skipped, not just the ship object itself.
            if (candidate == null || candidate == ship || DroneController.IsDrone(candidate) || candidate is IProjectile ||
                candidate.transform.IsChildOf(ship.transform.root) || Hits[i].distance >= bestDistance)
            {
                continue;
            }
            best = candidate;
            bestDistance = Hits[i].distance;
        }
        return best;
    }

    /// <summary>The hive mind order: the ship's swarm comes to the drone. The host handles
    /// it directly; anyone else asks the host.</summary>
    public static void CallHiveMind(DroneController drone)
    {
        PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
        if (drone == null || ship == null)
        {
            return;
        }
        // Without a powered hive mind the call goes nowhere.
        if (!DroneAutopilot.AnyPoweredOn(ship))
        {
            DroneFeed.Show("<color=#9AA4AE>NO POWERED VOID HIVE MIND</color>");
            return;
        }
        // The host acts at once. A client sends the drone's view id, and the host resolves it and
        // names the caller from the message's sender.
        if (PhotonNetwork.IsMasterClient)
        {
            DroneAutopilot.CallTo(drone.View.ViewID, PhotonNetwork.LocalPlayer.NickName);
        }
        else
        {
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(HiveMindCallMessage)), PhotonNetwork.MasterClient, new object[] { drone.View.ViewID }, true);
        }
        // This is shown once the call is made or sent; the host gives no reply, so the feed can't
        // confirm arrival.
        DroneFeed.Show("<color=#B98CFF><b>VOID HIVE MIND</b></color>  COMING TO YOU  <size=75%>(NEEDS CRUISE MODE)</size>");
        AutopilotVoice.PlayEffect("menuselect");
    }
}

/// <summary>The host's side of a drone's Void Hive Mind call.</summary>
public class HiveMindCallMessage : ModMessage
{
    public override void Handle(object[] arguments, Player sender)
    {
        // Only the host acts, and only when the first argument is an int view id; anything else is
        // dropped silently.
        if (!PhotonNetwork.IsMasterClient || arguments == null || arguments.Length < 1 || !(arguments[0] is int droneViewId))
        {
            return;
        }
        DroneAutopilot.CallTo(droneViewId, sender?.NickName);
    }
}
