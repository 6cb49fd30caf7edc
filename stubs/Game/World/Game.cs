// Stand-in for the game's assembly (not available here): CG.Game and its sub-namespaces.
using System;
using System.Collections.Generic;
using System.Linq;
using CG.Network;
using CG.Space;
using ResourceAssets;
using UnityEngine;

namespace CG.Game
{
    /// <summary>The running client game; the host sets Current and PlayerShip. It starts with its scene's objects; the players
    /// not in space are aboard the player ship and ride with it.</summary>
    public class ClientGame : MonoBehaviour
    {
        public static ClientGame Current { get; set; }

        private void Awake() => ClientScene.Build(this);

        public List<CG.Game.Player.Player> Players = new List<CG.Game.Player.Player>();

        private PlayerControlledShip playerShip;
        public PlayerControlledShip PlayerShip
        {
            get => playerShip;
            set
            {
                playerShip = value;
                if (value != null) foreach (var player in Players) if (!player.IsInSpace) player.transform.SetParent(value.transform, false);
            }
        }
    }

    public enum ResourceChangeAlloy { MissionReward }

    /// <summary>The session's shared supplies: the alloy count.</summary>
    public class GameSessionSuppliesManager : MonoBehaviour
    {
        public static GameSessionSuppliesManager Instance { get; set; }
        public int AlloyCount;

        public void ModifyAlloyCount(int amount, ResourceChangeAlloy reason, GUIDUnion source) => AlloyCount += amount;
    }

    /// <summary>Checks for building and taking apart modules.</summary>
    public static class Deconstruct
    {
        public static ConstructResult CanUpgradeModule(CG.Ship.Modules.CellModule module) =>
            module != null ? ConstructResult.Fine : ConstructResult.Invalid;
    }
}

namespace CG.Game.Missions
{
    public enum MissionPhase { NotStarted, Started, Active, InProgress, Run, Completed, Failed }
    public enum MissionResult { Success, Failed }

    /// <summary>The missions running in the session, by id.</summary>
    public class MissionManager : MonoBehaviour
    {
        public static MissionManager Instance { get; set; }

        public List<Mission> ActiveMissions = new List<Mission>();

        public bool IsMissionActive(int id) => ActiveMissions.Any(m => m != null && m.Id == id);

        public void StartMission(int id)
        {
            if (IsMissionActive(id)) return;
            Mission mission = GameSessionManager.ActiveSession?.ActiveQuest?.GetMission(id);
            if (mission == null) return;
            ActiveMissions.Add(mission);
            foreach (MissionBehaviourState state in mission.BehaviourStates) state.SetPhase(MissionPhase.Started, true);
            // Its steps run, and the scenario actions it starts with are invoked.
            foreach (MissionBehaviourState state in mission.BehaviourStates) state.Behaviour?.RunStep();
            foreach (Scenarios.Actions.Timer timer in mission.StartActions) timer.Invoke();
        }

        public void EndMission(int id, MissionResult result)
        {
            Mission mission = ActiveMissions.Find(m => m != null && m.Id == id);
            if (mission == null) return;
            ActiveMissions.Remove(mission);
            foreach (MissionBehaviourState state in mission.BehaviourStates) state.Behaviour?.End(result);
        }

        /// <summary>Each frame a mission whose steps have all completed is ended with success, as the game ends a finished mission.</summary>
        private void Update()
        {
            foreach (Mission mission in ActiveMissions.Where(m => m != null && m.BehaviourStates.All(s => s.Phase == MissionPhase.Completed)).ToList())
                EndMission(mission.Id, MissionResult.Success);
        }
    }

    public class Mission
    {
        public int Id;
        public DefaultableLocalizedString Title;
        public List<MissionBehaviourState> BehaviourStates = new List<MissionBehaviourState>();
        public List<Scenarios.Actions.Timer> StartActions = new List<Scenarios.Actions.Timer>();

        public Mission(DefaultableLocalizedString title, MissionBehaviour[] behaviours)
        {
            Title = title;
            foreach (MissionBehaviour behaviour in behaviours)
            {
                var state = new MissionBehaviourState { Behaviour = behaviour };
                behaviour.OwnerMission = this;
                behaviour.OwnerBehaviourState = state;
                BehaviourStates.Add(state);
            }
        }

        public override string ToString() => Title?.ToString() ?? $"Mission {Id}";
    }

    public class MissionBehaviourState
    {
        public MissionBehaviour Behaviour;
        public MissionPhase Phase { get; private set; }
        public event Action<MissionBehaviourState> PhaseChanged;

        public void SetPhase(MissionPhase phase, bool notify)
        {
            Phase = phase;
            if (notify) PhaseChanged?.Invoke(this);
        }
    }

    public class BehDisplayTypes
    {
        public bool ThreatPanelDisplay;
    }

    /// <summary>One objective of a mission.</summary>
    [Serializable]
    public abstract class MissionBehaviour
    {
        public bool ShowMarkers;
        public bool IsHidden;
        public BehDisplayTypes BehDisplayTypes = new BehDisplayTypes();
        [NonSerialized] public Mission OwnerMission;
        [NonSerialized] public MissionBehaviourState OwnerBehaviourState;

        protected virtual float UpdateInterval => 1f;
        public virtual DefaultableLocalizedString DefaultableText => null;
        public virtual string ObjectiveText => DefaultableText?.ToString() ?? string.Empty;

        protected virtual void Run() { }
        internal void RunStep() => Run();
        protected virtual void UpdateFeedback() { }
        protected virtual IEnumerable<Transform> GetMarkerTargets() => Enumerable.Empty<Transform>();
        protected virtual void CheckCompletionState() { }
        public virtual void End(MissionResult result) { }

        public void UpdateState()
        {
            UpdateFeedback();
            CheckCompletionState();
        }

        /// <summary>The marker targets, when markers are shown.</summary>
        public bool TryGetTransformsForMarkers(ref List<Transform> markers)
        {
            if (!ShowMarkers) return false;
            markers = GetMarkerTargets().Where(t => t != null).ToList();
            return markers.Count > 0;
        }
    }

    /// <summary>Reach a point: within distanceRequired of the targets.</summary>
    [Serializable]
    public class FlyToPoint : MissionBehaviour
    {
        private float distanceRequired = 100f;
        private List<IOrbitObject> _targetObjects = new List<IOrbitObject>();
    }

    [Serializable] public class PickupCarryableObject : MissionBehaviour { }
    [Serializable] public class InsertCarryable : MissionBehaviour { }
    [Serializable] public class InteractionEventObjective : MissionBehaviour { }
    [Serializable] public class OpenDoor : MissionBehaviour { }
    [Serializable] public class PlayerZoneState : MissionBehaviour { }
    [Serializable] public class PlayerCharacterState : MissionBehaviour { }
    [Serializable] public class DefendOrbitObject : MissionBehaviour { }
    [Serializable] public class DestroyOrbitObject : MissionBehaviour { }
    [Serializable] public class DestroyAllOrbitObject : MissionBehaviour { }
    [Serializable] public class DestroyAllFactionOrbitObjects : MissionBehaviour { }
    [Serializable] public class ChargeVoidDrive : MissionBehaviour { }
    [Serializable] public class PullEngineLevers : MissionBehaviour { }
    [Serializable] public class SetExitVector : MissionBehaviour { }

    /// <summary>A countdown objective: the times are in milliseconds.</summary>
    [Serializable]
    public class WaitDuration : MissionBehaviour
    {
        public int DurationMs;
        public int CompleteTime;
        private int startTime;
        public int PreviousSecondsLeft;

        protected override void Run()
        {
            startTime = (int)(Time.time * 1000f);
            CompleteTime = startTime + DurationMs;
        }
    }
}

namespace CG.Game.Scenarios
{
    /// <summary>Spawns orbit objects and carryables into a sector.</summary>
    public static class SpawnUtils
    {
        public static List<OrbitObject> Spawn(Actions.SpawnSetup setup, Actions.SpawnHandle handle)
        {
            var orbit = ObjectFactory.InstantiateSpaceObjectByGUID(setup.Reference.AssetGuid, handle.Position, handle.Rotation, null) as OrbitObject;
            if (orbit == null) return new List<OrbitObject>();
            handle.Sector?.AddOrbitObject(orbit, true);
            return new List<OrbitObject> { orbit };
        }

        /// <summary>Spawns the carryable; a weapon recipe comes in the weapon crate, which gets the recipe as its weapon data.</summary>
        public static CG.Objects.CarryableObject SpawnCarryable(GUIDUnion guid, Vector3 position, Quaternion rotation)
        {
            Dictionary<byte, object> data = null;
            if (CompositeWeaponDataContainer.Instance.TryGetByGuid(guid, out _))
            {
                data = new Dictionary<byte, object> { { 0, new CompositeWeaponDataRef { AssetGuid = guid } } };
                guid = DataTable<RuntimeAssetTable>.Instance.CompositeWeaponBuildBoxRef?.AssetGuid ?? default;
            }
            var carryable = ObjectFactory.InstantiateSpaceObjectByGUID(guid, position, rotation, data) as CG.Objects.CarryableObject;
            if (carryable != null) GameSessionManager.ActiveSector?.AddOrbitObject(carryable, true);
            return carryable;
        }
    }
}

namespace CG.Game.Scenarios.Actions
{
    /// <summary>A scenario timer action; its delay is in milliseconds. Invoked, it is due its delay from now.</summary>
    public class Timer
    {
        public UnityEngine.Object classifierOwner;
        public string classifierId;
        private int delayMs;
        public float DueTime;

        public Timer(string classifierId, int delayMs)
        {
            this.classifierId = classifierId;
            this.delayMs = delayMs;
        }

        public void Invoke()
        {
            DueTime = Time.time + delayMs / 1000f;
        }
    }

    public class SpawnSetup
    {
        public ResourceAssetRef Reference;
        public SpawnSetup(ResourceAssetRef reference) { Reference = reference; }
    }

    public class SpawnHandle
    {
        public GameSessionSector Sector;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool ImmediatelyInitialize;
        public bool InitWithDynamicContext;

        public SpawnHandle(GameSessionSector sector, Vector3 position, Quaternion rotation,
            bool immediatelyInitialize = true, bool initWithDynamicContext = true)
        {
            Sector = sector; Position = position; Rotation = rotation;
            ImmediatelyInitialize = immediatelyInitialize; InitWithDynamicContext = initWithDynamicContext;
        }
    }
}

namespace CG.Game.Player
{
    /// <summary>A player character; IsInSpace while out of the ship.</summary>
    public class Player : OrbitObject
    {
        public bool IsInSpace;
    }

    public class LocalPlayer : Player
    {
        public static LocalPlayer Instance { get; set; }
        public CG.Ship.Object.LifeState State;
        public bool OnPlayerShip;

        public bool IsOnPlayerShip() => OnPlayerShip;
    }
}

namespace CG.Game.SpaceObjects.Controllers
{
    /// <summary>One kind of shot an NPC shooter fires.</summary>
    [Serializable]
    public class ShotConfig
    {
        public CG.Space.Projectiles.SyncedProjectile Projectile;
        public ModifiableFloat SpreadVertical = new ModifiableFloat(0f);
        public ModifiableFloat SpreadHorizontal = new ModifiableFloat(0f);
        public ModifiableFloat Cooldown = new ModifiableFloat(1f);
    }

    public class NpcShooter : MonoBehaviour
    {
        public OrbitObject OrbitObject;
        public List<ShotConfig> Shots = new List<ShotConfig>();
    }

    /// <summary>A wing: on the master client it spawns its members from droneRef when it starts, in a row round the swarm, into its sector; they patrol round it.</summary>
    public class SwarmController : MonoBehaviour
    {
        public CloneStarObjectRef droneRef;
        public int memberCount = 3;

        private void Start()
        {
            var swarm = GetComponent<OrbitObject>();
            if (!Photon.Pun.PhotonNetwork.IsMasterClient || droneRef == null || swarm == null) return;
            for (int i = 0; i < memberCount; i++)
            {
                var offset = transform.rotation * new Vector3((i - (memberCount - 1) * 0.5f) * 20f, 0f, 0f);
                if (ObjectFactory.InstantiateSpaceObjectByGUID(droneRef.AssetGuid, transform.position + offset, transform.rotation, null) is OrbitObject member)
                {
                    swarm.Sector?.AddOrbitObject(member, true);
                    if (member.TryGetComponent(out Gameplay.NPC.AI.NpcAI ai)) ai.PatrolAround = swarm;
                }
            }
        }
    }

    /// <summary>A socket on the ship that holds one module.</summary>
    public class BuildSocket : Photon.Pun.MonoBehaviourPun
    {
        public CG.Ship.Modules.CellModule Module;
        public Vector3 WorldPosition => transform.position;
        public Quaternion WorldRotation => transform.rotation;
    }

    /// <summary>The ship's build sockets.</summary>
    public class BuildSocketController : MonoBehaviour
    {
        public BuildSocket GetSocketForModule(CG.Ship.Modules.CellModule module) =>
            GetComponentsInChildren<BuildSocket>(true).FirstOrDefault(socket => socket.Module == module);
    }

    /// <summary>Steers a proximity mine at its target and sets it off when an enemy craft comes within its blast radius.</summary>
    public class ProximityMineController : MonoBehaviour
    {
        public float startingSpeed;
        public float explosionTimerAfterTargetFound = 3f;
        public float blastRadius = 50f;
        public ModifiableFloat Damage = new ModifiableFloat(100f);
        public event Action OnMineHasTarget;

        public void ForceTarget(OrbitObject target)
        {
            _target = target;
            lockedAt = Time.time;
            OnMineHasTarget?.Invoke();
        }

        private OrbitObject _target;
        private float _autoDestructTime;
        private float maxSpeed;
        private bool rampSpeed;
        private float speedRampTime;
        private AnimationCurve speedRampCurve = new AnimationCurve();
        private float lockedAt;

        /// <summary>
        /// Flies at its target (at the starting speed, or ramping from it to the top speed over the ramp time), and explodes
        /// through the game's explosion damage when an enemy craft is within the blast radius or its fuse, once set, has
        /// burnt down.
        /// </summary>
        private void Update()
        {
            var self = GetComponent<OrbitObject>();
            if (self == null || self.IsDestroyed || self.Sector == null) return;
            if (_target.Valid())
            {
                float ramp = speedRampTime > 0f ? Mathf.Clamp01((Time.time - lockedAt) / speedRampTime) : 1f;
                float speed = rampSpeed ? Mathf.Lerp(startingSpeed, maxSpeed, speedRampCurve.Evaluate(ramp)) : startingSpeed;
                transform.position = Vector3.MoveTowards(transform.position, _target.WorldPosition, speed * Time.deltaTime);
            }
            bool enemyNear = self.Sector.OrbitObjects.Any(o => o is SpaceCraft && o.Valid() && o.IsObjectFromEnemyFaction(self)
                                                              && Vector3.Distance(o.WorldPosition, self.WorldPosition) <= blastRadius);
            if (!enemyNear && !(_autoDestructTime > 0f && Time.time >= _autoDestructTime)) return;
            CG.Ship.Modules.Weapons.ProjectileUtils.DoExplosionDamage(self, Damage.Value, blastRadius, default);
            ObjectFactory.DestroyCloneStarObject(self);
        }
    }

    /// <summary>Flies an NPC ship: each call steps it toward a point at its craft's top speed, facing its way.</summary>
    public class NpcShipMover : MonoBehaviour
    {
        public void MoveTowards(Vector3 point, float deltaTime)
        {
            var craft = GetComponent<SpaceCraft>();
            Vector3 way = point - transform.position;
            transform.position = Vector3.MoveTowards(transform.position, point, (craft != null ? craft.MaximumSpeed : 0f) * deltaTime);
            if (way.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(way);
        }
    }

    public enum PatrolMode { AroundPoint, AroundObject }

    public struct PatrolCommand
    {
        public PatrolMode mode;
        public OrbitObject orbitObject;
        public Vector3 point;
        public float minPatrolDistance;
        public float maxPatrolDistance;
        public float maxWaypointRotation;

        public static PatrolCommand AroundPoint(Vector3 point, float minPatrolDistance, float maxPatrolDistance, float maxWaypointRotation) =>
            new PatrolCommand
            {
                mode = PatrolMode.AroundPoint, point = point, minPatrolDistance = minPatrolDistance,
                maxPatrolDistance = maxPatrolDistance, maxWaypointRotation = maxWaypointRotation
            };
    }

    /// <summary>
    /// The NPC state that patrols round a point or an object: each update the mover flies the ship to its waypoint, which lies
    /// between the command's least and greatest distance from the centre (the orbit object if it has one, else the point); once
    /// there, the next waypoint's bearing turns by up to the command's waypoint rotation.
    /// </summary>
    public class PatrolStateLogic
    {
        public PatrolCommand patrolCommand;
        private NpcShipMover shipMover;
        public int UpdateCount;
        private Vector3 waypoint;
        private float bearing;

        public PatrolStateLogic(NpcShipMover mover, PatrolCommand command)
        {
            shipMover = mover;
            patrolCommand = command;
        }

        public void LogicEnter() { UpdateCount = 0; }
        public void LogicUpdate()
        {
            UpdateCount++;
            if (shipMover == null) return;
            Vector3 centre = patrolCommand.orbitObject != null ? patrolCommand.orbitObject.WorldPosition : patrolCommand.point;
            if (waypoint == Vector3.zero || Vector3.Distance(shipMover.transform.position, centre + waypoint) < 10f)
            {
                bearing += UnityEngine.Random.Range(-patrolCommand.maxWaypointRotation, patrolCommand.maxWaypointRotation);
                waypoint = Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * UnityEngine.Random.Range(patrolCommand.minPatrolDistance, patrolCommand.maxPatrolDistance);
            }
            shipMover.MoveTowards(centre + waypoint, Time.fixedDeltaTime);
        }
    }
}

namespace CG.Game.SpaceObjects.Controllers.ImpulseJumping
{
    /// <summary>An NPC's impulse jump: charge and jump times in seconds.</summary>
    public class NpcImpulseJumper : MonoBehaviour
    {
        public float chargeDuration = 2f;
        public float jumpDuration = 1f;
    }
}
