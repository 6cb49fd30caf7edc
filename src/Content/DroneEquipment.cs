using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CG.Game;
using CG.Join;
using CG.Ship.Modules;
using CG.Ship.Modules.Support;
using CG.Ship.Modules.Weapons;
using CG.Ship.Outfitting;
using CG.Ship.Repair;
using CG.Space;
using CG.Space.Projectiles;
using CG.Space.SpaceObjects;
using ExitGames.Client.Photon;
using Gameplay.Utilities;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ResourceAssets;
using VoidManager.ModMessages;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Player = Photon.Realtime.Player;

namespace VoidDrones.Content;

/// <summary>Drone-specific equipment — each drone type has a fixed layout: Support drones carry a
/// repair plate or a shield device, Energy drones a mine, an energy missile or a heavy torpedo, the
/// others a mine, a homing missile or a cluster missile. The pick persists and syncs through the
/// room's custom properties, keyed by the bay.</summary>
internal static class DroneEquipment
{
    /// <summary>The missile's launcher id marker — <see cref="DroneMissilePatch"/> recognises a drone's
    /// shot by it.</summary>
    internal const int MissileLauncherMarker = -7717;

    /// <summary>
    /// Stores the equipment as an int so it compares directly with the synced room value.
    /// </summary>
    private static readonly Dictionary<int, int> LocalPicks = new(); // bay view ID -> Equipment

    /// <summary>Each type's layout.</summary>
    public static Equipment[] OptionsFor(DroneType type) => type switch
    {
        DroneType.Support => [Equipment.RepairPlate, Equipment.ShieldDevice],
        DroneType.Energy => [Equipment.Mine, Equipment.EnergyMissile, Equipment.HeavyTorpedo],
        _ => [Equipment.Mine, Equipment.Missile, Equipment.ClusterMissile],
    };

    public static string NameOf(Equipment equipment, DroneType type) => equipment switch
    {
        Equipment.Mine => DroneMineAssets.NameFor(type),
        Equipment.Missile => "Homing Missile",
        Equipment.ClusterMissile => "Cluster Missile",
        Equipment.EnergyMissile => "Energy Missile",
        Equipment.HeavyTorpedo => "Heavy Torpedo",
        Equipment.RepairPlate => "Hull Repair Plate",
        _ => "Drone Shield Device",
    };

    /// <summary>
    /// Only Kinetic changes the mine text; every other type gets the Beamcaster wording.
    /// </summary>
    public static string DescriptionOf(Equipment equipment, DroneType type = DroneType.Energy) => equipment switch
    {
        Equipment.Mine => type == DroneType.Kinetic ? "hunts the nearest enemy, firing Litany Minigun bursts"
            : "hunts the nearest enemy, firing Beamcaster shots",
        Equipment.Missile => "homes on your target, or the nearest enemy",
        Equipment.ClusterMissile => "a salvo of small missiles spread over the enemies ahead",
        Equipment.EnergyMissile => "an energy missile that homes on your target, or the nearest enemy",
        Equipment.HeavyTorpedo => "a slow, hard-hitting torpedo for big targets",
        Equipment.RepairPlate => "fits itself to the nearest major hull breach",
        _ => "flies to the drone you look at: a shield of half its hull",
    };

    public static float CooldownOf(Equipment equipment) => equipment switch
    {
        Equipment.Mine => Plugin.MineCooldown.Value,
        Equipment.Missile or Equipment.EnergyMissile => Plugin.MissileCooldown.Value,
        Equipment.ClusterMissile or Equipment.HeavyTorpedo => Plugin.ClusterCooldown.Value,
        Equipment.RepairPlate => Plugin.PlateCooldown.Value,
        _ => Plugin.ShieldDeviceCooldown.Value,
    };

    /// <summary>The fabricator tier an equipment needs: the basic fit is tier 1, the upgraded fit
    /// tier 2 and the third fit tier 3.</summary>
    public static int LevelOf(Equipment equipment) => equipment switch
    {
        Equipment.Missile or Equipment.EnergyMissile or Equipment.ShieldDevice => 2,
        Equipment.ClusterMissile or Equipment.HeavyTorpedo => 3,
        _ => 1,
    };

    public static bool IsUnlocked(Equipment equipment, DroneType type)
    {
        // Level-1 gear is always open; while DroneUnlocks.Active is set every fit counts as
        // unlocked.
        if (LevelOf(equipment) <= 1 || DroneUnlocks.Active)
        {
            return true;
        }
        var fabricator = DroneUnlocks.Fabricator();
        // CurrentTier counts from zero: tier 0 unlocks level-1 gear, tier 1 level 2, tier 2 level
        // 3.
        return fabricator != null && fabricator.CurrentTier + 1 >= LevelOf(equipment);
    }

    // ---------------- selection ----------------

    private static string RoomKey(int bayViewId) => $"VoidDrones.Equip.{bayViewId}";

    public static Equipment Selected(int bayViewId, DroneType type)
    {
        var options = OptionsFor(type);
        int value = -1;
        // A shared room value always wins; the local pick counts only outside a room or while the
        // room has no key for this bay.
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomKey(bayViewId), out var shared) && shared is int synced)
        {
            value = synced;
        }
        else if (LocalPicks.TryGetValue(bayViewId, out var picked))
        {
            value = picked;
        }
        var chosen = options.FirstOrDefault(option => (int)option == value);
        // FirstOrDefault yields the enum's default when nothing matches, so the value is compared
        // again; an unknown, foreign or locked pick falls back to options[0], which is always a
        // tier-1 fit and so always unlocked.
        return options.Contains(chosen) && (int)chosen == value && IsUnlocked(chosen, type) ? chosen : options[0];
    }

    /// <summary>
    /// A bay without a variant is treated as a Kinetic drone, as DroneLauncher launches one.
    /// </summary>
    public static Equipment Selected(DroneBayModule bay) => Selected(bay.Weapon.photonView.ViewID, bay.Variant?.Type.Type ?? DroneType.Kinetic);

    public static void Select(DroneBayModule bay, Equipment equipment)
    {
        var bayViewId = bay.Weapon.photonView.ViewID;
        // Kept even in a room, so the pick applies at once if the room has no value yet and still
        // holds offline.
        LocalPicks[bayViewId] = (int)equipment;
        if (PhotonNetwork.InRoom)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomKey(bayViewId)] = (int)equipment });
        }
        Plugin.Log.LogInfo($"Controller {bayViewId}: equipment {equipment}");
    }

    // ---------------- use ----------------

    /// <summary>Use the bay's equipment from its drone's seat (sender side). A mine is a drop request
    /// — the rest go to the host, which checks and fires them. A guided launch takes the enemy the
    /// drone aims at as its target.</summary>
    public static void Use(DroneBayModule bay, DroneController drone)
    {
        var type = drone.Type;
        var equipment = Selected(bay);
        var name = NameOf(equipment, type);
        var bayViewId = bay.Weapon.photonView.ViewID;
        // Every fit shares one cooldown slot per bay, so firing any fit starts the wait for all of
        // them.
        var remaining = DroneCooldowns.Remaining(CooldownKind.Mine, bayViewId);
        if (remaining > 0f)
        {
            // The wait is rounded to whole seconds: 2.6 s shows as 3.
            DroneFeed.Show($"<color=#9AA4AE>{name.ToUpperInvariant()} READY IN {remaining:0} s</color>");
            return;
        }
        if (equipment == Equipment.Mine)
        {
            DroneMineAssets.RequestDrop(bay);
            return;
        }
        // -1 means no target.
        var target = -1; // the host picks
        switch (equipment)
        {
            case Equipment.Missile or Equipment.ClusterMissile or Equipment.EnergyMissile or Equipment.HeavyTorpedo:
                var aimed = DroneSpotting.AimedFrom(drone);
                // Only an enemy-faction spacecraft becomes the target; anything else leaves the
                // choice to the host.
                if (aimed is ISpaceCraft aimedEnemy && CG.Game.ClientGame.Current?.PlayerShip is { } player && aimedEnemy.IsObjectFromEnemyFaction(player))
                {
                    target = aimed.photonView.ViewID;
                }
                break;
            case Equipment.RepairPlate:
                if (DroneSupport.PlateTarget(drone.transform.position, out var why) == null)
                {
                    DroneFeed.Show($"<color=#FF6A4D>{why}</color>");
                    return;
                }
                if (DroneSupport.PlatesOnShelf(bay) == 0)
                {
                    DroneFeed.Show($"<color=#FF6A4D>NO REPAIR PLATES ON THE CONTROLLER'S SHELF</color>");
                    return;
                }
                break;
            case Equipment.ShieldDevice:
                var ally = DroneSupport.AimedDrone(drone);
                if (ally == null)
                {
                    DroneFeed.Show("<color=#FF6A4D>NO DRONE IN YOUR SIGHTS</color>");
                    return;
                }
                target = ally.View.ViewID;
                break;
        }
        AutopilotVoice.PlayEffect("menuselect");
        if (PhotonNetwork.IsMasterClient)
        {
            // The host goes through HostUse too, so its own use passes the same pilot and unlock
            // checks.
            HostUse(bayViewId, (int)equipment, target, PhotonNetwork.LocalPlayer);
        }
        else
        {
            // The argument order must match the pattern in DroneEquipmentMessage.Handle: bay,
            // equipment, target.
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(DroneEquipmentMessage)), PhotonNetwork.MasterClient, new object[] { bayViewId, (int)equipment, target }, true);
        }
    }

    // ---------------- host: effects ----------------

    internal static void HostUse(int bayViewId, int equipmentValue, int target, Player requester)
    {
        if (!DroneController.ByBay.TryGetValue(bayViewId, out DroneController drone) || drone == null || drone.Craft == null || drone.Craft.IsBeingDestroyed)
        {
            return;
        }
        var bay = PhotonView.Find(bayViewId)?.GetComponent<DroneBayModule>();
        var pilot = bay != null ? bay.Weapon.TakeoverChair?.photonView.Owner : null;
        // Only the pilot of this bay's chair: the client gate is forgeable, so a request from anyone
        // else — or for a bay without a pilot — is dropped.
        if (pilot == null || requester == null || pilot.ActorNumber != requester.ActorNumber)
        {
            return;
        }
        var equipment = (Equipment)equipmentValue;
        // The host repeats the layout, unlock and cooldown checks, because the values in a message
        // can be anything.
        if (!OptionsFor(drone.Type).Contains(equipment) || !IsUnlocked(equipment, drone.Type) || DroneCooldowns.Remaining(CooldownKind.Mine, bayViewId) > 0f)
        {
            return;
        }
        bool fired;
        switch (equipment)
        {
            case Equipment.Missile:
                fired = FireMissile(drone, target, MissileIndex, "missile");
                break;
            case Equipment.EnergyMissile:
                // Reading MissileIndex fills energyIndex and torpedoIndex as a side effect;
                // without it those stay -1 and the shot fails.
                _ = MissileIndex; // prime the lookup
                fired = FireMissile(drone, target, energyIndex, "energy missile");
                break;
            case Equipment.HeavyTorpedo:
                _ = MissileIndex; // prime the lookup
                fired = FireMissile(drone, target, torpedoIndex, "heavy torpedo");
                break;
            case Equipment.ClusterMissile:
                fired = FireCluster(drone, target);
                break;
            case Equipment.RepairPlate:
                fired = DroneSupport.HostSendPlate(drone);
                break;
            case Equipment.ShieldDevice:
                fired = DroneSupport.HostSendShield(drone, target);
                break;
            default:
                // A mine drop returns before the cooldown start and log below.
                DroneMineAssets.Drop(bayViewId, requester);
                return;
        }
        // The cooldown starts only when the shot or device actually went out, so a failed use
        // costs no wait.
        if (fired)
        {
            DroneCooldowns.Start(CooldownKind.Mine, bayViewId, CooldownOf(equipment));
            Plugin.Log.LogInfo($"Drone {drone.View.ViewID} ({requester.NickName}) used {equipment}");
        }
    }

    /// <summary>The player homing-missile projectile, taken from the game's own data for the drone's
    /// shots: a SmartMissile that isn't an area-effect missile, else the first Missile.</summary>
    private static int missileIndex = -2;   // -2: not looked up yet; -1: not found
    private static int clusterIndex = -1;   // the Swarm burst — the cluster missile
    private static int energyIndex = -1;    // the EnergyMissile (energy drone's homing fit)
    private static int torpedoIndex = -1;   // the slow hard-hitting torpedo — the energy drone's upgrade

    private static int MissileIndex
    {
        get
        {
            if (missileIndex != -2)
            {
                return missileIndex;
            }
            // Every index is reset before the scan so a rescan can't keep a stale slot from an
            // earlier pass.
            missileIndex = -1;
            clusterIndex = -1;
            energyIndex = -1;
            torpedoIndex = -1;
            var assets = DataTable<PlayerSyncedProjectilesTable>.Instance?.PlayerSyncedProjectiles;
            if (assets == null)
            {
                // Resetting to -2 makes the next read scan again; returning -1 makes this use
                // fail, and no cooldown starts.
                missileIndex = -2; // data tables still loading — try again later
                return -1;
            }
            var names = new List<string>();
            for (var i = 0; i < assets.Count; i++)
            {
                var projectile = assets[i]?.Asset != null ? assets[i].Asset.GetComponent<SyncedProjectile>() : null;
                names.Add(projectile ? $"{i}:{projectile.name} ({projectile.GetType().Name}, damage {projectile.Damage.Value:0}, speed {projectile.Speed.Value:0})" : $"{i}:-");
                // Each index takes the first match in table order; area-effect missiles are
                // excluded only for the homing missile.
                if (missileIndex < 0 && projectile is Missile && projectile is not AOEMissile
                    && projectile.name.IndexOf("SmartMissile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    missileIndex = i;
                }
                if (clusterIndex < 0 && projectile is Missile && projectile.name.IndexOf("Swarm", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    clusterIndex = i; // the cluster missile is the player's "Swarm" burst
                }
                if (energyIndex < 0 && projectile is Missile && projectile.name.IndexOf("EnergyMissile", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    energyIndex = i;
                }
                if (torpedoIndex < 0 && projectile is Missile && projectile.name.IndexOf("Torpedo", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    torpedoIndex = i;
                }
            }
            if (missileIndex < 0)
            {
                // Fallback to the first Missile in the table; stays -1 if there is none.
                missileIndex = assets.FindIndex(shot => shot?.Asset != null && shot.Asset.GetComponent<Missile>() != null);
            }
            Plugin.Log.LogInfo($"Player synced projectiles: {string.Join(", ", names)}; drone homing missile uses {missileIndex}, cluster missile {clusterIndex}, energy missile {energyIndex}, heavy torpedo {torpedoIndex}");
            return missileIndex;
        }
    }

    /// <summary>A cluster missile — a salvo over the enemies ahead, run as a host coroutine.</summary>
    private static bool FireCluster(DroneController drone, int target)
    {
        _ = MissileIndex; // prime the lookup
        if (clusterIndex < 0 || PlayerSyncedProjectilesShooter.Instance == null)
        {
            Plugin.Log.LogWarning("Drone cluster missile: no cluster missile found in the game data");
            return false;
        }
        SupportDriverHost.Run(ClusterSalvo(drone, target));
        return true;
    }

    private static IEnumerator ClusterSalvo(DroneController drone, int target)
    {
        // The given target first, then every missile target in the cone ahead of the drone; the
        // salvo's shots go round them in turn.
        var forward = drone.SimulatedRotation * Vector3.forward;
        var candidates = ProjectileUtils.GetPossibleMissileTargets(drone.SimulatedPosition, 3000f, null, 1);
        var targets = new List<int>();
        // A given target goes first; targets found in the cone are added only if not listed yet.
        if (target >= 0)
        {
            targets.Add(target);
        }
        foreach (var found in ProjectileUtils.GetTargetsInCone(drone.SimulatedPosition, 3000f, candidates, forward))
        {
            if (found != null && !targets.Contains(found.ViewID))
            {
                targets.Add(found.ViewID);
            }
        }
        // At least one shot, even if the setting is zero or negative.
        var count = Mathf.Max(1, Plugin.ClusterCount.Value);
        // The salvo spans count × 0.1 s, so it stops as soon as the drone is gone or being
        // destroyed.
        for (var i = 0; i < count && drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed; i++)
        {
            // Each shot gets a random spread of up to 12° in pitch and 18° in yaw.
            var direction = drone.SimulatedRotation * Quaternion.Euler(Random.Range(-12f, 12f), Random.Range(-18f, 18f), 0f) * Vector3.forward;
            // Round robin over the targets: with 3 targets and 8 shots they go 0,1,2,0,1,2,0,1;
            // with none the shots fly untargeted.
            var shotTarget = targets.Count > 0 ? targets[i % targets.Count] : -1;
            PlayerSyncedProjectilesShooter.Instance.FireProjectile(clusterIndex, drone.Muzzle.position + direction * 6f, direction, shotTarget, MissileLauncherMarker);
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>Prime the shot lookup ahead of the first use.</summary>
    internal static void Prewarm()
    {
        _ = MissileIndex;
    }

    /// <summary>Fire one missile straight ahead from the drone's muzzle, at the given target (or
    /// none).</summary>
    private static bool FireMissile(DroneController drone, int target, int index, string what)
    {
        if (index < 0 || PlayerSyncedProjectilesShooter.Instance == null)
        {
            Plugin.Log.LogWarning($"Drone {what}: not found in the game data");
            return false;
        }
        var forward = drone.SimulatedRotation * Vector3.forward;
        // Six units ahead of the muzzle, the same offset the cluster salvo uses.
        var muzzle = drone.Muzzle.position + forward * 6f; // clear the hull
        PlayerSyncedProjectilesShooter.Instance.FireProjectile(index, muzzle, forward, target, MissileLauncherMarker);
        return true;
    }
}

/// <summary>Sender → host: a drone's equipment request.</summary>
public class DroneEquipmentMessage : ModMessage
{
    public override void Handle(object[] arguments, Player sender)
    {
        // Only the host acts; a message with fewer than three ints or other types is dropped, and
        // extra elements are ignored.
        if (PhotonNetwork.IsMasterClient && arguments is [int bayViewId, int equipment, int target, ..])
        {
            DroneEquipment.HostUse(bayViewId, equipment, target, sender);
        }
    }
}

/// <summary>A drone's missile shot carries the marker as its launcher id: it is flagged for the
/// damage patch and fired without a launcher.</summary>
[HarmonyPatch(typeof(PlayerSyncedProjectilesShooter), "FireProjectileInternal")]
internal static class DroneMissilePatch
{
    internal static bool Firing;

    private static void Prefix(ref int launcherId)
    {
        // Set in the prefix and read by DroneMissileDamagePatch while this same call registers the
        // shot, so only marker shots get scaled; the postfix clears it so later shots from real
        // launchers keep their damage.
        Firing = launcherId == DroneEquipment.MissileLauncherMarker;
        if (Firing)
        {
            launcherId = -1; // no real launcher behind the shot
        }
    }

    private static void Postfix()
    {
        Firing = false; // the same thread: the marker shot registration runs synchronously
    }
}

/// <summary>A drone missile's damage, scaled by the configured factor when the shot is
/// registered.</summary>
[HarmonyPatch(typeof(SyncedProjectilesSynchronizer), nameof(SyncedProjectilesSynchronizer.RegisterNpcProjectile))]
internal static class DroneMissileDamagePatch
{
    private static void Prefix(SyncedProjectile projectile)
    {
        if (DroneMissilePatch.Firing && projectile != null)
        {
            var value = projectile.Damage != null ? projectile.Damage.Value : 0f;
            // A fresh ModifiableFloat is built from the base value, so any modifiers on the old
            // one are dropped; with damage 400 and a factor of 1.5 the shot deals 600, and a null
            // Damage gives 0.
            projectile.Damage = new ModifiableFloat();
            projectile.Damage.SetBaseValue(value * Plugin.MissileDamage.Value);
        }
    }
}
