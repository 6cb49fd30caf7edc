// Stand-in for the game's ship modules (CG.Ship.*; not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using CG.Space;
using Photon.Pun;
using UnityEngine;

namespace CG.Ship.Modules
{
    /// <summary>A value the game keeps in sync; the stand-in only holds it.</summary>
    [Serializable]
    public class ShipValue<T>
    {
        public T Value;
        public ShipValue() { }
        public ShipValue(T value) { Value = value; }
    }

    public class CellModule : OrbitObject
    {
        public PlayerControlledShip Ship;
        public Stats Stats = new Stats();
        public PowerDrain PowerDrain = new PowerDrain();
        public ResourceAssets.CloneStarObjectRef BuildBoxRef;

        public bool IsPowered
        {
            get => PowerDrain != null && PowerDrain.IsOn.Value;
            set { if (PowerDrain != null) PowerDrain.IsOn.Value = value; }
        }

        public void SetSpatialParent(CG.Game.SpaceObjects.Controllers.BuildSocket socket)
        {
            transform.SetParent(socket != null ? socket.transform : null, true);
        }
    }

    /// <summary>A module's power switch.</summary>
    [Serializable]
    public class PowerDrain
    {
        public ShipValue<bool> IsOn = new ShipValue<bool>();
        public bool CanTurnOn() => true;
        public void RequestSetPowerState(bool on) { IsOn.Value = on; }
    }

    public class CruiseControlModule : CellModule
    {
        public ShipEngine Engine;
        public ShipValue<bool> VelocityLocked = new ShipValue<bool>();
        public RepulsionSystem ShipRepulsion;

        protected void FixedUpdate() { }
        private void OnShipCollision() { }
        private void NetworkNotifyDisableCruiseMode(byte cruisingModeStatus) { VelocityLocked.Value = false; }
        private bool CheckDisableDueToPlayersFar() { return false; }
    }

    public class RepulsionSystem : MonoBehaviour
    {
        public List<Collider> Collisions = new List<Collider>();
    }

    public class ShipEngine : CellModule
    {
        public Dictionary<string, Vector3> ThrustInputs = new Dictionary<string, Vector3>();
        public Dictionary<string, Vector3> TorqueInputs = new Dictionary<string, Vector3>();
        public Gameplay.SpacePlatforms.MovingSpacePlatform ShipMovementController;
    }

    public class GravityScoopModule : CellModule
    {
        public List<Gameplay.Carryables.CarryablesSocket> CarryablesSockets = new List<Gameplay.Carryables.CarryablesSocket>();
        public bool AreSocketsFull()
        {
            foreach (var socket in CarryablesSockets) if (socket != null && socket.Payload == null) return false;
            return true;
        }
    }

    public class Helm : CellModule
    {
        public Chair Chair;
    }

    public class Chair : MonoBehaviourPun { }

    public class TakeoverChair : Chair
    {
        public bool IsAvailable = true;
    }

    public class FabricatorModule : CellModule
    {
        public enum ItemUnlockType { Recycled }
        public List<GUIDUnion> SessionBasedUnlockPool = new List<GUIDUnion>();
        public int CurrentTier;
        public UI.Core.CraftableDataList CurrentCraftableDataList;

        [PunRPC]
        private void ItemAddedToSharedUnlockPool(int[] guid, ItemUnlockType type)
        {
            var id = new GUIDUnion(guid);
            if (!SessionBasedUnlockPool.Contains(id)) SessionBasedUnlockPool.Add(id);
        }
    }

    public class VoidDriveModule : CellModule
    {
        public bool IsFullyCharged;
        public bool IsCharging;
        public float JumpCharge;
        public bool[] EngineChargingStates = new bool[0];

        public void SetEngineCharging(int index, bool charging, PhotonMessageInfo info)
        {
            EngineChargingStates[index] = charging;
        }

        private void OnJumpLeverPulled() { }
    }

    public class AutoMechanicModule : CellModule { }

    public class ThrusterBoosterController : MonoBehaviour
    {
        public List<ThrusterBooster> ThrusterBoosters = new List<ThrusterBooster>();
        public Action<float> OnBoosterTriggeredLocal;

        public ThrusterBooster GetReadiedBooster(out int index)
        {
            index = ThrusterBoosters.Count > 0 ? 0 : -1;
            return index >= 0 ? ThrusterBoosters[0] : null;
        }
    }

    public class ThrusterBooster
    {
        public ModifiableFloat Duration = new ModifiableFloat(0f);
    }
}

namespace CG.Ship.Modules.AutoMechanic
{
    public class AutoMechanicAction : MonoBehaviour
    {
        public float RemainingTime;
        public Action OnVisualUpdate;
        public CG.Ship.Modules.ShipValue<int> TriSwitch = new CG.Ship.Modules.ShipValue<int>();

        protected void FixedUpdate() { RemainingTime = Mathf.Max(0f, RemainingTime - Time.fixedDeltaTime); }
    }
}

namespace CG.Ship.Modules.Weapons
{
    public class Missile : CG.Space.Projectiles.SyncedProjectile { }
    public class AOEMissile : Missile { }

    public static class ProjectileUtils
    {
        public static List<OrbitObject> GetPossibleMissileTargets(Vector3 position, float range, OrbitObject ignore, int faction)
        {
            var found = new List<OrbitObject>();
            foreach (OrbitObject target in GameSessionManager.ActiveOrbitObjects)
                if (target != null && target != ignore && target.Faction != faction && Vector3.Distance(target.WorldPosition, position) <= range)
                    found.Add(target);
            return found;
        }

        public static List<OrbitObject> GetTargetsInCone(Vector3 position, float range, List<OrbitObject> candidates, Vector3 forward, float angle = 30f)
        {
            var found = new List<OrbitObject>();
            foreach (OrbitObject target in candidates ?? new List<OrbitObject>())
            {
                Vector3 offset = target != null ? target.WorldPosition - position : Vector3.zero;
                if (target != null && offset.magnitude <= range && Vector3.Angle(forward, offset) <= angle)
                    found.Add(target);
            }
            return found;
        }

        public static void DoExplosionDamage(OrbitObject sourceOrbitObject, float explosionDamage, float radius, Gameplay.Damage.DamageType damageType, OrbitObject owner = null)
        {
            if (sourceOrbitObject == null || sourceOrbitObject.Sector == null) return;
            foreach (OrbitObject target in new List<OrbitObject>(sourceOrbitObject.Sector.OrbitObjects))
            {
                if (target != null && target != sourceOrbitObject && IsInBlastRadius(sourceOrbitObject, target, radius))
                    target.ApplyHitDamage(explosionDamage, owner ?? sourceOrbitObject, damageType, sourceOrbitObject.WorldPosition, sourceOrbitObject.WorldRotation, false);
            }
        }

        private static bool IsInBlastRadius(OrbitObject source, OrbitObject target, float radius)
        {
            return Vector3.Distance(source.WorldPosition, target.WorldPosition) <= radius;
        }
    }
}

namespace CG.Ship.Hull
{
    public enum BreachCondition { Mended, Minor, Major }

    public struct BreachState
    {
        public BreachCondition condition;
    }

    public class HullBreach : MonoBehaviour
    {
        public BreachState State;
        private Gameplay.Carryables.CarryablesSocketActor majorPlateSocket;

        public void SetCondition(BreachCondition condition) { State.condition = condition; }
    }

    public class HullBreachPun : MonoBehaviourPun
    {
        public void RepairBreachInternal()
        {
            HullBreach breach = GetComponent<HullBreach>();
            if (breach != null) breach.SetCondition(BreachCondition.Mended);
        }
    }

    public class HullBreachRepairPlateAnimator : MonoBehaviour { }
}

namespace CG.Ship.Object
{
    public enum RarityType { Common, Epic }
    public enum ResourceType { Metal, Alloy, Alloys }
    public enum LifeState { IsAlive }

    public class BuildBox : CG.Objects.CarryableObject
    {
        public GUIDUnion assetGuid;
        public ResourceAssets.CloneStarObjectRef moduleRef;
    }

    public class CompositeWeaponBuildBox : MonoBehaviour, IPunInstantiateMagicCallback
    {
        public ResourceAssets.ResourceAssetRef WeaponDataRef;
        public object ExtraJData { get; set; }

        public void OnPhotonInstantiate(PhotonMessageInfo info) { }
    }
}

namespace CG.Ship.Repair
{
    public class HullDamageController : MonoBehaviour
    {
        public List<CG.Ship.Hull.HullBreach> Breaches = new List<CG.Ship.Hull.HullBreach>();
    }
}

namespace CG.Ship.Scanning
{
    [Flags]
    public enum ScanFlags { None = 0, KnownToParent = 1 }

    public class ScanComponent : MonoBehaviour
    {
        private readonly Dictionary<OrbitObject, ScanFlags> flags = new Dictionary<OrbitObject, ScanFlags>();
        private readonly HashSet<OrbitObject> scanned = new HashSet<OrbitObject>();

        public ScanFlags GetScanFlags(OrbitObject target) => target != null && flags.TryGetValue(target, out var f) ? f : ScanFlags.None;
        public bool IsScanned(OrbitObject target) => target != null && scanned.Contains(target);
        public bool IsVisible(OrbitObject target) => target != null && target.IsVisible;
        public void ScanObject(OrbitObject target) { if (target != null) scanned.Add(target); }

        protected void UpdatePassiveScan() { }

        private void PassiveScanObject(OrbitObject target, OrbitObject scanner, Vector3 position, float radius)
        {
            if (target != null && Vector3.Distance(target.WorldPosition, position) <= radius)
                flags[target] = GetScanFlags(target) | ScanFlags.KnownToParent;
        }
    }
}

namespace CG.Ship.Shield
{
    public class Shield : MonoBehaviour { }
    public class ShieldDamagable : MonoBehaviour { }
}

namespace CG.Ship.TargetLocking
{
    public class TargetLock
    {
        public OrbitObject TargetObject;
    }

    public class TargetLockComponent : MonoBehaviour
    {
        public static readonly char[] TargetLockIdentifier = { 'A', 'B', 'C', 'D', 'E', 'F', 'G' };
        private readonly TargetLock[] locks = new TargetLock[7];

        public bool HasTargetLockForIndex(int index) => index >= 0 && index < locks.Length && locks[index] != null;
        public TargetLock GetTargetLockForIndex(int index) => HasTargetLockForIndex(index) ? locks[index] : null;
        public bool IsTargetLocked(OrbitObject target) => Array.Exists(locks, l => l != null && l.TargetObject == target);

        public bool TrySetTargetLock(OrbitObject target, int index)
        {
            if (index < 0 || index >= locks.Length) return false;
            locks[index] = new TargetLock { TargetObject = target };
            return true;
        }
    }
}

namespace CG.Ship.Status
{
    public enum CruisingModeStatus : byte { Off, On }

    public abstract class AbstractShipStatusEvent : ScriptableObject
    {
        public void Fire() { }
    }

    public class CruisingModeEvent : AbstractShipStatusEvent
    {
        public void OnCruisingModeStatusChanged(PlayerControlledShip playerShip) { Fire(); }
    }

    public class EngineChargedEvent : AbstractShipStatusEvent { }
    public class EngineSyncEvent : AbstractShipStatusEvent { }
    public class PlayerShipExitVectorSetEvent : AbstractShipStatusEvent { public bool IsSet; }
    public class PlayerShipJumpStateChangedEvent : AbstractShipStatusEvent { public Gameplay.Ship.VoidJump.VoidJumpState JumpState; }
}

namespace CG.Ship.Outfitting
{
    public class PlayerSyncedProjectilesTable
    {
        public List<ResourceAssets.GameObjectDef> PlayerSyncedProjectiles = new List<ResourceAssets.GameObjectDef>();
    }
}

namespace CG.Ship.Modules.Support
{
    /// <summary>The plug-in names this namespace in a using but uses none of its types; this keeps the namespace.</summary>
    public class SupportModule : CellModule { }
}
