using System.Collections.Generic;
using CG;
using CG.Client.Player.HUD;
using CG.Client.Player.Interactions;
using CG.Game;
using CG.Game.Player;
using CG.Network;
using CG.Ship;
using CG.Ship.Modules;
using CG.Ship.Modules.Weapons;
using CG.Ship.Object;
using CG.Ship.Status;
using CG.Space;
using Gameplay.CompositeWeapons;
using Gameplay.Damage;
using Gameplay.NPC.AI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using VoidDrones.Content;
using Object = UnityEngine.Object;

namespace VoidDrones.Patches
{
    // The camera feed's fire feedback only plays for a weapon that has a feeder.
    [HarmonyPatch(typeof(CameraWeaponFeedEffects), "NormalFireFeedback")]
    internal static class CameraFeedFirePatch
    {
        /// <summary>
        /// The field is read through a Harmony field reference bound to the private field name.
        /// Renaming that field in the game breaks this lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<CameraWeaponFeedEffects, CompositeWeaponModule> CurrentWeapon =
            AccessTools.FieldRefAccess<CameraWeaponFeedEffects, CompositeWeaponModule>("_currentWeaponModule");

        private static bool Prefix(CameraWeaponFeedEffects __instance)
        {
            var weapon = CurrentWeapon(__instance);
            // When this returns false, the stock fire feedback is skipped for weapons without an
            // outside collection or a feeder.
            return weapon != null && weapon.ActiveOutsideElementCollection != null
                && weapon.ActiveOutsideElementCollection.Feeder != null;
        }
    }

    // While the Void Hive Mind is flying, cruise control's own engine input is zeroed so the two
    // don't fight over the engine. The host still uses cruise control normally otherwise.
    [HarmonyPatch(typeof(CruiseControlModule), "FixedUpdate")]
    internal static class CruiseAutopilotPatch
    {
        // Postfix, so cruise control's own FixedUpdate still runs in full.
        private static void Postfix(CruiseControlModule __instance)
        {
            // Engaged being non-null is the sign that the Void Hive Mind is flying. When it is
            // null, cruise control's inputs stay untouched.
            if (DroneAutopilot.Engaged == null || __instance.Engine == null) return;
            // Only the "Cruise" entry is zeroed, and only if it already exists. The autopilot's
            // own entries are left alone, and no new key is added.
            if (__instance.Engine.ThrustInputs.ContainsKey("Cruise"))
            {
                __instance.Engine.ThrustInputs["Cruise"] = Vector3.zero;
                __instance.Engine.TorqueInputs["Cruise"] = Vector3.zero;
            }
        }
    }

    // Logs why cruise mode turned off.
    [HarmonyPatch(typeof(CruiseControlModule), "NetworkNotifyDisableCruiseMode")]
    internal static class CruiseDisengageLogPatch
    {
        private static void Postfix(byte cruisingModeStatus)
        {
            Plugin.Log.LogInfo($"Cruise mode off: {(CruisingModeStatus)cruisingModeStatus}");
        }
    }

    // Logs what the ship's bumper touched when a collision drops cruise mode.
    [HarmonyPatch(typeof(CruiseControlModule), "OnShipCollision")]
    internal static class CruiseBumperLogPatch
    {
        private static void Prefix(CruiseControlModule __instance)
        {
            // Logs only while the velocity is locked, so collisions outside cruise add nothing to
            // the log.
            if (!__instance.VelocityLocked.Value) return;
            var repulsion = __instance.ShipRepulsion;
            // The last recorded collision is used as the thing that was hit.
            Collider hit = repulsion != null && repulsion.Collisions != null && repulsion.Collisions.Count > 0
                ? repulsion.Collisions[repulsion.Collisions.Count - 1]
                : null;
            var body = hit != null ? hit.GetComponentInParent<OrbitObject>() : null;
            string what = hit == null
                ? "something"
                : (body != null ? body.name : hit.transform.root.name).Replace("(Clone)", "").Trim();
            var platform = __instance.Engine != null ? __instance.Engine.ShipMovementController : null;
            float speed = platform != null ? platform.Velocity.magnitude : 0f;
            // Unity's bool conversion on the collider also treats a destroyed collider as missing.
            Plugin.Log.LogInfo($"Cruise mode dropped: the ship's bumper touched {what} ({(hit ? hit.name : "?")}) at {speed:0.0} m/s" +
                               (DroneAutopilot.AnyPoweredOn(__instance.Ship) ? " (Void Hive Mind flying)" : ""));
        }
    }

    // The stock check disengages cruise when players are far from the ship. It is skipped
    // while the Void Hive Mind is powered on aboard the player ship.
    [HarmonyPatch(typeof(CruiseControlModule), "CheckDisableDueToPlayersFar")]
    internal static class CruisePlayersFarPatch
    {
        private static bool Prefix(ref bool __result)
        {
            // ?. gives null when there is no current game. The stock check then runs, as long as
            // AnyPoweredOn returns false for null.
            if (DroneAutopilot.AnyPoweredOn(ClientGame.Current?.PlayerShip))
            {
                // Returning false from the prefix skips the original method, so __result is what
                // the caller sees: the players are never counted as far.
                __result = false;
                return false;
            }
            return true;
        }
    }

    // Ends a running void jump deserter kill routine when the local player is on the ship
    // or is not alive.
    [HarmonyPatch(typeof(EvaHandler), "FixedUpdateEva")]
    internal static class DeserterWarningPatch
    {
        private static readonly AccessTools.FieldRef<EvaHandler, bool> IsRunningKillRoutine =
            AccessTools.FieldRefAccess<EvaHandler, bool>("_isRunningKillRoutine");

        private static readonly System.Reflection.MethodInfo EndKillRoutine =
            AccessTools.Method(typeof(EvaHandler), "EndKillRoutine");

        private static void Postfix(EvaHandler __instance)
        {
            var player = LocalPlayer.Instance;
            if (player == null) return;
            // Acts only while a kill routine is running, so the reflective call is not made on
            // every tick.
            if (!IsRunningKillRoutine(__instance)) return;
            if (player.IsOnPlayerShip() || player.State != LifeState.Alive)
            {
                // ?. skips the call if the private method could not be found.
                EndKillRoutine?.Invoke(__instance, null);
                Plugin.Log.LogInfo("Cleared a stuck void jump deserter warning (player is on the ship)");
            }
        }
    }

    // The drone bay is a turret module whose weapon never fires.
    [HarmonyPatch(typeof(CompositeWeaponModule), "SendInput")]
    internal static class DroneBayFirePatch
    {
        private static bool Prefix(CompositeWeaponModule __instance, WeaponActionType inputType, object data)
        {
            bool fire = inputType == WeaponActionType.Fire;
            // Only a press (data true) is filtered. A release always reaches the original, so the
            // button cannot stick down.
            bool shootButton = inputType == WeaponActionType.Shoot && data is bool p && p;
            if (!fire && !shootButton) return true;
            if (__instance.GetComponent<DroneBayModule>() == null) return true;
            // Fire is always blocked on a bay. Other input types fall through to the original.
            if (fire) return false;
            // The shoot button only goes through while this bay has a drone out that is not recalling.
            return DroneController.ByBay.TryGetValue(__instance.photonView.ViewID, out var own)
                && own != null && !own.Recalling;
        }
    }

    // Damage to a drone's parts goes to the drone craft itself, and hits from its own faction are ignored.
    [HarmonyPatch(typeof(DestroyableComponent), "ApplyRawDamage")]
    internal static class DronePartDamagePatch
    {
        /// <summary>
        /// Caches each part's owner, null included, so GetComponentInParent runs once per part. The
        /// entries are removed through Forget.
        /// </summary>
        private static readonly Dictionary<DestroyableComponent, DroneController> Owners =
            new Dictionary<DestroyableComponent, DroneController>();

        private static bool Prefix(DestroyableComponent __instance, float damageGiven, OrbitObject attacker)
        {
            if (!Owners.TryGetValue(__instance, out var drone))
            {
                drone = __instance.GetComponentInParent<DroneController>();
                Owners[__instance] = drone;
            }
            if (drone == null) return true;
            // Hits from the drone's own faction are swallowed before any damage is applied.
            if (attacker != null && drone.Craft != null && attacker.Faction == drone.Craft.Faction) return false;
            // Damage is redirected only while the craft is not already being destroyed. The part
            // itself never takes the hit.
            if (drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                drone.Craft.ApplyRawDamage(damageGiven, attacker);
            return false;
        }

        // Drops the cached parts of the given drone, and any parts already destroyed.
        public static void Forget(DroneController drone)
        {
            var gone = new List<DestroyableComponent>();
            foreach (var pair in Owners)
                if (pair.Key == null || pair.Value == drone) gone.Add(pair.Key);
            foreach (var key in gone) Owners.Remove(key);
        }
    }

    // Logs hits on drones.
    [HarmonyPatch(typeof(OrbitObject), "ApplyRawDamage")]
    internal static class DroneDamageLogPatch
    {
        // Once per drone per 2 s.
        private static readonly Dictionary<int, float> NextLog = new Dictionary<int, float>();

        private static void Postfix(OrbitObject __instance, float damageGiven, OrbitObject attacker)
        {
            if (damageGiven <= 0f || !DroneController.IsDrone(__instance)) return;
            // Keyed by Unity instance ID. Entries are never removed, so the dictionary grows with
            // each drone that is hit.
            int key = __instance.GetInstanceID();
            if (NextLog.TryGetValue(key, out float next) && Time.time < next) return;
            NextLog[key] = Time.time + 2f;
            Plugin.Log.LogInfo($"Drone {__instance.photonView?.ViewID} hit for {damageGiven:0.#} by " +
                               $"{(attacker != null ? attacker.name : "unknown")}: " +
                               $"{__instance.HitPoints:0}/{(__instance as SpaceCraft)?.MaxHitPoints.Value:0} HP");
        }
    }

    // Effects that follow a drone are whitened, and their trails react to the drone.
    [HarmonyPatch(typeof(AbstractOrbitObjectEffect), "SpawnFollowEffect")]
    internal static class DroneFollowEffectSpawnPatch
    {
        private static void Postfix(AbstractOrbitObjectEffect __instance, AbstractFollowTarget __result)
        {
            // GetComponentInParent runs only when an effect was actually spawned.
            var drone = __result != null ? __instance.GetComponentInParent<DroneController>() : null;
            if (drone == null) return;
            DroneVfxRecolor.Whiten(__result.gameObject);
            foreach (var trail in __result.GetComponentsInChildren<TrailRenderer>(true))
                trail.gameObject.AddComponent<DroneTrailBoost>().Drone = drone;
        }
    }

    // Effects a drone spawns in orbit space are whitened as well.
    [HarmonyPatch(typeof(AbstractOrbitObjectEffect), "SpawnVfxInOrbitSpace", new[] { typeof(GameObject), typeof(Transform) })]
    internal static class DroneOrbitVfxSpawnPatch
    {
        private static void Postfix(AbstractOrbitObjectEffect __instance, GameObject __result)
        {
            if (__result != null && __instance.GetComponentInParent<DroneController>() != null)
                DroneVfxRecolor.Whiten(__result);
        }
    }

    // The player's own look input is held still while seated at a drone bay.
    [HarmonyPatch(typeof(Opsive.Shared.Input.PlayerInput), "GetLookVector")]
    internal static class DroneLookLockPatch
    {
        private static void Postfix(ref Vector2 __result)
        {
            // Zeroing the result every frame keeps the player's view still while the mouse flies
            // the drone.
            if (DroneBayModule.LocalPlayerSeated) __result = Vector2.zero;
        }
    }

    // A drone mine's blast damages every object in range apart from the mine itself, faction 1,
    // environmental objects and swarms.
    [HarmonyPatch(typeof(ProjectileUtils), "DoExplosionDamage")]
    internal static class DroneMineExplosionPatch
    {
        private static readonly System.Reflection.MethodInfo IsInBlastRadius =
            AccessTools.Method(typeof(ProjectileUtils), "IsInBlastRadius");

        private static bool Prefix(OrbitObject sourceOrbitObject, float explosionDamage, float radius,
            DamageType damageType, OrbitObject owner)
        {
            if (sourceOrbitObject == null || sourceOrbitObject.GetComponent<DroneMine>() == null
                || sourceOrbitObject.Sector == null || IsInBlastRadius == null)
                return true;
            // Without an owner, the blast credits the mine itself.
            if (owner == null) owner = sourceOrbitObject;
            var objects = sourceOrbitObject.Sector.OrbitObjects;
            // Walks backwards so that objects removed from the list by the damage below do not
            // shift entries that are still to be visited.
            for (int i = objects.Count - 1; i >= 0; i--)
            {
                var target = objects[i];
                if (target == null || target == sourceOrbitObject || target.Faction == 1
                    || target is IEnvironmentalObject || target is Swarm)
                    continue;
                // IsInBlastRadius is private and is called through reflection. The prefix falls
                // back to the original if the method was not found.
                if ((bool)IsInBlastRadius.Invoke(null, new object[] { sourceOrbitObject, target, radius }))
                    target.ApplyHitDamage(explosionDamage, owner, damageType, sourceOrbitObject.WorldPosition,
                        sourceOrbitObject.WorldRotation, false);
            }
            // The stock explosion is skipped for drone mines, so targets are not hit twice.
            return false;
        }
    }

    // A drone's NPC movement is run by the drone controller instead of the AI.
    [HarmonyPatch(typeof(NpcAI), "FixedUpdate")]
    internal static class DroneMovementPatch
    {
        private static bool Prefix(NpcAI __instance)
        {
            var drone = __instance.GetComponent<DroneController>();
            if (drone == null) return true;
            // The AI's own FixedUpdate never runs for a drone. The drone steers through the same
            // Movement component.
            drone.MovementTick(__instance.Movement);
            return false;
        }
    }

    // Before the host removes a drone, it takes back every view of it that another player owns.
    [HarmonyPatch(typeof(ObjectFactory), "DestroyCloneStarObject")]
    internal static class DroneDestroyOwnershipPatch
    {
        private static void Prefix(AbstractCloneStarObject cloneStarObject)
        {
            // Only the master client reclaims views, and only once: a repeated destroy request is
            // skipped.
            if (!PhotonNetwork.IsMasterClient || cloneStarObject == null || cloneStarObject.DestroyRequested
                || cloneStarObject.GetComponent<DroneController>() == null)
                return;
            int host = PhotonNetwork.LocalPlayer.ActorNumber;
            int reclaimed = 0;
            foreach (var view in cloneStarObject.GetComponentsInChildren<PhotonView>(true))
            {
                // Views the host already owns are skipped. Every other view gets both its owner
                // and its controller set to the host.
                if (view.IsMine) continue;
                view.OwnerActorNr = host;
                view.ControllerActorNr = host;
                reclaimed++;
            }
            if (reclaimed > 0)
                Plugin.Log.LogInfo($"Drone {cloneStarObject.photonView.ViewID}: host reclaimed {reclaimed} views before removing it");
        }
    }

    // A reading client keeps its own hit points for a drone instead of taking the serialized value.
    [HarmonyPatch(typeof(OrbitObject), "OnPhotonSerializeView")]
    internal static class DroneHitPointsAuthorityPatch
    {
        // Snapshot before the serialized value is read.
        private static void Prefix(OrbitObject __instance, PhotonStream stream, out float __state)
        {
            // Runs on writes too. The Postfix only acts on reads.
            __state = __instance.HitPoints;
        }

        // Put the remembered value back after a read.
        private static void Postfix(OrbitObject __instance, PhotonStream stream, float __state)
        {
            // The snapshot is put back only when a read changed the value and the object is a
            // drone. Other objects keep the serialized hit points.
            if (stream.IsReading && __instance.HitPoints != __state
                && DroneController.IsDrone(__instance))
                __instance.HitPoints = __state;
        }
    }
}
