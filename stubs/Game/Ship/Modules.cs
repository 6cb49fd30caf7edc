// Stand-in for the game's ship modules (CG.Ship.*; not available here): only the members this plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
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
        private PlayerControlledShip ship;

        /// <summary>The ship the module is installed on: the one it sits under, unless set.</summary>
        public PlayerControlledShip Ship
        {
            get => ship != null ? ship : GetComponentInParent<PlayerControlledShip>(true);
            set => ship = value;
        }
        /// <summary>A module installed on a ship is of its ship's faction.</summary>
        public override int Faction { get => Ship != null ? Ship.Faction : base.Faction; set => base.Faction = value; }
        public Stats Stats = new Stats();
        public PowerDrain PowerDrain = new PowerDrain();
        public ResourceAssets.CloneStarObjectRef BuildBoxRef;

        /// <summary>Each module keeps its own stats (Instantiate would share the prefab's); a subclass re-points its stat values that read them.</summary>
        protected virtual void Awake() => Stats = new Stats();

        public bool IsPowered
        {
            get => PowerDrain != null && PowerDrain.IsOn.Value;
            set { if (PowerDrain != null) PowerDrain.IsOn.Value = value; }
        }

        public void SetSpatialParent(CG.Game.SpaceObjects.Controllers.BuildSocket socket)
        {
            transform.SetParent(socket != null ? socket.transform : null, true);
            if (socket != null) socket.Module = this;
            // A module built in a socket of an occluded room joins the room's list.
            socket?.GetComponentInParent<CG.Graphics.OcclusionNode>()?.Join(gameObject);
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

        /// <summary>The velocity the lock holds, in the ship's frame; none while unlocked.</summary>
        private Vector3? lockedVelocity;

        /// <summary>While the velocity is locked, the "Cruise" input holds the ship at the velocity it was locked at and stops its turn.</summary>
        protected void FixedUpdate()
        {
            if (ShipRepulsion != null && ShipRepulsion.Meet()) OnShipCollision();
            if (Engine == null) return;
            if (VelocityLocked.Value && CheckDisableDueToPlayersFar()) NetworkNotifyDisableCruiseMode((byte)Status.CruisingModeStatus.Off);
            var platform = Engine.ShipMovementController;
            if (!VelocityLocked.Value || platform == null)
            {
                lockedVelocity = null;
                Engine.ThrustInputs.Remove("Cruise");
                Engine.TorqueInputs.Remove("Cruise");
                return;
            }
            Quaternion toShip = Quaternion.Inverse(platform.SyncedTransform.rotation);
            if (lockedVelocity == null) lockedVelocity = toShip * platform.Velocity;
            Vector3 error = lockedVelocity.Value - toShip * platform.Velocity;
            Engine.ThrustInputs["Cruise"] = new Vector3(Mathf.Clamp(error.x, -1f, 1f), Mathf.Clamp(error.y, -1f, 1f), Mathf.Clamp(error.z, -1f, 1f));
            Engine.TorqueInputs["Cruise"] = new Vector3(0f, Mathf.Clamp(-platform.AngularVelocity.y, -1f, 1f), 0f);
        }

        private void OnShipCollision() { NetworkNotifyDisableCruiseMode((byte)Status.CruisingModeStatus.Off); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NetworkNotifyDisableCruiseMode(byte cruisingModeStatus) { VelocityLocked.Value = false; }
        /// <summary>A player farther than this from the ship (m) is far from it.</summary>
        private const float PlayersFarDistance = 500f;

        /// <summary>True while every player of the game is farther than PlayersFarDistance from the ship.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckDisableDueToPlayersFar() =>
            CG.Game.ClientGame.Current != null
            && CG.Game.ClientGame.Current.Players.TrueForAll(player => Vector3.Distance(player.transform.position, transform.root.position) > PlayersFarDistance);
    }

    public class RepulsionSystem : MonoBehaviour
    {
        public List<Collider> Collisions = new List<Collider>();

        private HashSet<(Collider, Collider)> contacts = new HashSet<(Collider, Collider)>();

        /// <summary>Meets the ship's colliders with every other live collider: what they touch is listed in Collisions, the
        /// newest last. True when a pair came into contact this step, which the cruise control takes as the ship's collision.</summary>
        public bool Meet()
        {
            Transform ship = transform.root;
            Collider[] own = ship.GetComponentsInChildren<Collider>();
            var now = new HashSet<(Collider, Collider)>();
            var touching = new HashSet<Collider>();
            bool entered = false;
            foreach (Collider other in FindObjectsOfType<Collider>())
                foreach (Collider collider in own)
                {
                    if (other.transform.IsChildOf(ship) || !Physics.Collide(collider, other)) continue;
                    now.Add((collider, other));
                    touching.Add(other);
                    if (contacts.Contains((collider, other))) continue;
                    entered = true;
                    Collisions.Remove(other);
                    Collisions.Add(other);
                }
            Collisions.RemoveAll(c => !touching.Contains(c));
            contacts = now;
            return entered;
        }
    }

    public class ShipEngine : CellModule
    {
        public Dictionary<string, Vector3> ThrustInputs = new Dictionary<string, Vector3>();
        public Dictionary<string, Vector3> TorqueInputs = new Dictionary<string, Vector3>();
        public Gameplay.SpacePlatforms.MovingSpacePlatform ShipMovementController;

        /// <summary>Full input's acceleration along each axis (m/s²) and about it (°/s²).</summary>
        private const float Acceleration = 10f, AngularAcceleration = 30f;

        /// <summary>Each fixed step the summed inputs (each axis -1..1) accelerate the ship in its own frame (with the ship's thrust
        /// modifiers), up to its top speeds.</summary>
        protected void FixedUpdate()
        {
            var platform = ShipMovementController;
            if (platform == null) return;
            Vector3 thrust = Vector3.zero, torque = Vector3.zero;
            foreach (Vector3 input in ThrustInputs.Values) thrust += input;
            foreach (Vector3 input in TorqueInputs.Values) torque += input;
            Quaternion rotation = platform.SyncedTransform.rotation;
            Vector3 maxVelocity = ShipPilotHelper.MaxVelocity(platform, this), maxTurn = ShipPilotHelper.MaxAngularVelocity(platform, this);
            Vector3 velocity = Quaternion.Inverse(rotation) * platform.Velocity + Clamp(thrust, Vector3.one) * new ModifiableFloat(Acceleration) { Stats = Ship?.Stats, Stat = ResourceAssets.StatType.Thrust }.Value * Time.deltaTime;
            platform.Velocity = rotation * Clamp(velocity, maxVelocity);
            platform.AngularVelocity = Clamp(platform.AngularVelocity + Clamp(torque, Vector3.one) * AngularAcceleration * Time.deltaTime, maxTurn);
        }

        private static Vector3 Clamp(Vector3 v, Vector3 max) => Vector3.Max(-max, Vector3.Min(max, v));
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
        public CG.Client.UserData.FabricatorUpgradeData UpgradeData;
        public List<UI.LoadoutTerminal.PurchasableItem> Items = new List<UI.LoadoutTerminal.PurchasableItem>();

        private void Start() => SetTier(CurrentTier);

        /// <summary>Switches to the tier and lists what it offers and what the session unlocked, as the fabricator screen does:
        /// each item that CraftData takes becomes a purchasable item.</summary>
        public void SetTier(int tier)
        {
            CurrentTier = tier;
            if (UpgradeData != null && tier < UpgradeData.FabricatorTiers.Count) CurrentCraftableDataList = UpgradeData.FabricatorTiers[tier].CraftableDataList;
            var craftData = new CraftData();
            Items.Clear();
            var guids = new List<GUIDUnion>();
            if (CurrentCraftableDataList != null) foreach (var craftable in CurrentCraftableDataList.Craftables) guids.Add(craftable.AssetGuid);
            guids.AddRange(SessionBasedUnlockPool);
            foreach (GUIDUnion guid in guids)
                if (ResourceAssets.CraftingDataContainer.Instance.TryGetByGuid(guid, out var def) && craftData.TryAddItem(guid))
                    Items.Add(new UI.LoadoutTerminal.PurchasableItem(def));
        }

        [PunRPC]
        private void ItemAddedToSharedUnlockPool(int[] guid, ItemUnlockType type)
        {
            var id = new GUIDUnion(guid);
            if (!SessionBasedUnlockPool.Contains(id)) SessionBasedUnlockPool.Add(id);
            SetTier(CurrentTier);
        }
    }

    public class VoidDriveModule : CellModule
    {
        public bool IsFullyCharged;
        public bool IsCharging;
        public float JumpCharge;
        public bool[] EngineChargingStates = new bool[0];
        /// <summary>The ship's status event raised when the drive becomes fully charged.</summary>
        public CG.Ship.Status.EngineChargedEvent ChargedEvent;

        /// <summary>Seconds for all engines charging together to fill a powered drive.</summary>
        private const float ChargeTime = 20f;

        /// <summary>A player's pull of the drive's lever (its clicker) is the jump lever.</summary>
        private void Start()
        {
            var lever = GetComponentInChildren<global::Client.Player.Interactions.MultiOptionClicker>();
            if (lever != null) lever.OptionSelected += _ => OnJumpLeverPulled();
        }

        public void SetEngineCharging(int index, bool charging, PhotonMessageInfo info)
        {
            EngineChargingStates[index] = charging;
        }

        /// <summary>Each fixed step every charging engine adds its share of the charge, until the drive is full, which raises its charged event.</summary>
        protected void FixedUpdate()
        {
            int engines = Array.FindAll(EngineChargingStates, on => on).Length;
            IsCharging = engines > 0 && IsPowered && !IsFullyCharged;
            if (!IsCharging) return;
            JumpCharge = Mathf.Min(1f, JumpCharge + Time.deltaTime / ChargeTime * engines / EngineChargingStates.Length);
            IsFullyCharged = JumpCharge >= 1f;
            if (IsFullyCharged) ChargedEvent?.Fire();
        }

        /// <summary>With the exit vector set and the drive full, the lever starts the jump, which spends the charge.</summary>
        private void OnJumpLeverPulled()
        {
            var jump = Ship != null ? Ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>() : null;
            if (jump == null || !jump.IsExitVectorSet() || !IsFullyCharged) return;
            JumpCharge = 0f;
            IsFullyCharged = false;
            for (int i = 0; i < EngineChargingStates.Length; i++) EngineChargingStates[i] = false;
            jump.Enter(new Gameplay.Ship.VoidJump.VoidJumpAligning());
        }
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

        /// <summary>Seconds an action waits after the switch changes it.</summary>
        private const float Cooldown = 10f;

        /// <summary>The three-way switch follows the lever on the same object; a click that changes the action starts its cooldown.</summary>
        private void Awake()
        {
            var lever = GetComponent<global::Client.Player.Interactions.MultiOptionClicker>();
            if (lever != null) lever.OptionSelected += option =>
            {
                if (option != TriSwitch.Value) RemainingTime = Cooldown;
                TriSwitch.Value = option;
            };
        }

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
    public enum LifeState { IsAlive, IsDead }

    public class BuildBox : CG.Objects.CarryableObject
    {
        public ResourceAssets.CloneStarObjectRef moduleRef;
    }

    public class CompositeWeaponBuildBox : MonoBehaviour, IPunInstantiateMagicCallback
    {
        public ResourceAssets.ResourceAssetRef WeaponDataRef;
        private object extraJData;

        /// <summary>The crate's weapon data: a recipe reference sets the weapon it holds.</summary>
        public object ExtraJData
        {
            get => extraJData;
            set { extraJData = value; if (value is ResourceAssets.ResourceAssetRef weapon) WeaponDataRef = weapon; }
        }

        /// <summary>Takes its weapon data from the spawn's data (key 0).</summary>
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var data = CG.InstantiationDataParser.ParseInstantiationData(info.photonView != null ? info.photonView.InstantiationData : null);
            if (data.TryGetValue(0, out object weapon)) ExtraJData = weapon;
        }
    }
}

namespace CG.Ship.Repair
{
    public class HullDamageController : MonoBehaviour
    {
        public List<CG.Ship.Hull.HullBreach> Breaches = new List<CG.Ship.Hull.HullBreach>();

        /// <summary>A hit on the hull (not game API): the mended breach nearest the hit opens as minor; with none mended, the nearest
        /// minor one becomes major.</summary>
        internal void Hit(Vector3 point)
        {
            var breach = Breaches.Where(b => b.State.condition != CG.Ship.Hull.BreachCondition.Major)
                .OrderBy(b => b.State.condition).ThenBy(b => Vector3.Distance(point, b.transform.position)).FirstOrDefault();
            breach?.SetCondition(breach.State.condition + 1);
        }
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

        private float passiveScanInterval = 1f;
        private float nextPassiveScan;

        private void Update()
        {
            if (Time.time < nextPassiveScan) return;
            nextPassiveScan = Time.time + passiveScanInterval;
            UpdatePassiveScan();
        }

        /// <summary>The ship's passive scan: what in the active sector lies within its passive scan radius becomes known.</summary>
        protected void UpdatePassiveScan()
        {
            var ship = GetComponent<PlayerControlledShip>();
            if (ship == null) return;
            foreach (OrbitObject target in GameSessionManager.ActiveOrbitObjects)
                if (target != ship && target.CanBeScanned) PassiveScanObject(target, ship, ship.WorldPosition, ship.passiveScanRadius.Value);
        }

        private void PassiveScanObject(OrbitObject target, OrbitObject scanner, Vector3 position, float radius)
        {
            if (target != null && Vector3.Distance(target.WorldPosition, position) <= radius)
                flags[target] = GetScanFlags(target) | ScanFlags.KnownToParent;
        }
    }
}

namespace CG.Ship.Shield
{
    /// <summary>A craft's shield: its recharge reads the ShieldRecharge stat on the craft's Stats.</summary>
    public class Shield : MonoBehaviour
    {
        public ModifiableFloat Recharge = new ModifiableFloat(1f) { Stat = ResourceAssets.StatType.ShieldRecharge };

        private void Awake() => Recharge.Stats = GetComponentInParent<SpaceCraft>()?.Stats;
    }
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
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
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
