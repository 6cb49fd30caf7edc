/*
 * Flies the player ship on every physics step while this module is powered, this client owns the
 * engine and the cruise velocity lock is held. FixedUpdate handles the jump lockout and the
 * ownership checks. Once a second it rebuilds the mission-derived goals: objective centre, fly-to
 * point, EVA, defend and attack points, and the play area. Steer then picks a mode from a priority
 * ladder and layers projectile dodging, jinking, big-attack sidesteps, obstacle avoidance and a
 * pull-away manoeuvre onto one desired world velocity. It turns the velocity error into clamped
 * thrust and yaw torque stored under a single key in the engine's input dictionaries, which
 * Disengage removes again. Static fields hold the drone call, the avoidance ignore point and
 * shared physics buffers for all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CG.Game;
using CG.Game.Missions;
using CG.Game.SpaceObjects;
using CG.Objects;
using CG.Ship.Hull;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Ship.Scanning;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.SpaceObjects;
using CG.Space.SpaceObjects.Weapons;
using CG.SpaceObjects;
using CG.Utils;
using Cinemachine;
using Gameplay.NPC.AI;
using Gameplay.Ship;
using Gameplay.SpacePlatforms;
using HarmonyLib;
using ResourceAssets;
using UI.Ping;
using UnityEngine;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// The Void Hive Mind's pilot.
    ///
    /// While the module is powered and the cruise velocity lock is engaged, it flies the ship:
    /// it follows the drones, circles the mission objective, explores unscanned contacts,
    /// collects loose salvage with the gravity scoop, parks for EVA steps, defends or attacks
    /// mission targets, dodges incoming fire and orbits bosses. The lever on the module picks
    /// the focus: objectives, drones or evasive.
    ///
    /// It steers by writing ShipEngine.ThrustInputs/TorqueInputs, and it releases the controls
    /// the instant the module loses power, the velocity lock is released or a void jump starts.
    /// </summary>
    public class DroneAutopilot : MonoBehaviour
    {
        /// <summary>
        /// Key for this pilot's entries in ShipEngine.ThrustInputs and TorqueInputs. Steer writes
        /// under it and Disengage removes by it, so both must use the same key.
        /// </summary>
        private const string InputKey = "Autopilot";
        /// <summary>
        /// Seconds between rescans of missions and the play area; steering between rescans uses the
        /// cached points.
        /// </summary>
        private const float ObjectiveRefresh = 1f;
        /// <summary>
        /// Distance treated as "on or beside the ship". Markers, explore targets and ping
        /// candidates closer than this are ignored. It is also the cramped-check radius and the
        /// lookahead floor, and each loot rarity step counts as this many metres nearer.
        /// </summary>
        private const float InsideShipRadius = 150f;
        /// <summary>
        /// Upper bound for objective markers, the searching explore pass, boss candidates, attack
        /// targets and keeping a sticky EVA point.
        /// </summary>
        private const float MaxObjectiveDistance = 8000f;

        /// <summary>
        /// Lever position read on demand. A missing lever or switch reads as 0 (Objectives), and
        /// any value outside 0..2 is clamped, so 5 becomes Evasive.
        /// </summary>
        private Focus CurrentFocus
        {
            get
            {
                if (_lever == null)
                {
                    // Searched including inactive children and cached; while none is found the
                    // search repeats on every read.
                    _lever = GetComponentInChildren<AutoMechanicAction>(true);
                }
                int value = _lever != null && _lever.TriSwitch != null ? _lever.TriSwitch.Value : 0;
                return (Focus)Mathf.Clamp(value, 0, (int)Focus.Evasive);
            }
        }

        /// <summary>
        /// Tri-switch action on this module whose value selects the Focus.
        /// </summary>
        private AutoMechanicAction? _lever;
        private CellModule? _module;
        /// <summary>
        /// Set while a void jump runs. It clears only once the velocity lock has been seen
        /// released, so the pilot must switch cruise off and on again before the autopilot resumes.
        /// </summary>
        private bool _jumpLockout;
        /// <summary>
        /// Last announced mode; Off means not flying. Steer compares against it so text and chat
        /// change only on edges.
        /// </summary>
        private Mode _mode = Mode.Off;
        private bool _dodging;
        /// <summary>
        /// 255 is outside the Focus values, so the first Steer after engaging always announces the
        /// focus. Disengage resets it to this.
        /// </summary>
        private Focus _lastFocus = (Focus)255;
        /// <summary>
        /// Average of qualifying mission markers, or null when there are none. Choosing
        /// CircleObjective and the ping filter depend on it.
        /// </summary>
        private Vector3? _objectiveCentre;
        /// <summary>
        /// Markers collected by RefreshObjective. RefreshArea weights the area by them and
        /// IsMissionItem matches objects against them.
        /// </summary>
        private readonly HashSet<Transform> _missionTargets = new HashSet<Transform>();
        private float _nextObjectiveRefresh;
        private float _nextPing;
        /// <summary>
        /// Static so the ping definition list is logged once per session, not once per module.
        /// </summary>
        private static bool _loggedPings;
        /// <summary>
        /// Photon view id of a drone that called the hive; 0 means no call is active. Static so
        /// CallTo can set it without an instance.
        /// </summary>
        private static int _callDroneViewId;
        private static string _callerName = "";
        private string _exploreName = "";
        /// <summary>
        /// Explore targets abandoned after a timeout, keyed by instance id, with the time until
        /// which FindUnexplored skips them.
        /// </summary>
        private readonly Dictionary<int, float> _exploreIgnoredUntil = new Dictionary<int, float>();
        /// <summary>
        /// Time after which an unanswered drone call is dropped.
        /// </summary>
        private static float _callUntil;
        /// <summary>
        /// Seconds spent below 3 m/s while the course asked for no movement; PullAway needs more
        /// than two before it acts.
        /// </summary>
        private float _stoppedFor;
        /// <summary>
        /// End time of an active pull-away; 0 means none.
        /// </summary>
        private float _pullAwayUntil;
        /// <summary>
        /// Where the pull-away began; it stops after 35 m of travel from here.
        /// </summary>
        private Vector3 _pullAwayFrom;
        /// <summary>
        /// Current unscanned contact being approached; cleared once scanned, invalid or timed out.
        /// </summary>
        private OrbitObject? _exploreTarget;
        private float _exploreSince;
        /// <summary>
        /// Explore searches run at most every two seconds to limit sector scans.
        /// </summary>
        private float _nextExploreSearch;
        private GravityScoopModule? _scoop;
        private CarryableAttractor? _attractor;
        /// <summary>
        /// Loose item currently being flown onto; it stays set while the scoop pulls it in, until
        /// delivery or timeout.
        /// </summary>
        private CarryableObject? _lootTarget;
        private string _lootName = "";
        /// <summary>
        /// Loot items given up on, keyed by instance id; they are skipped for two minutes.
        /// </summary>
        private readonly Dictionary<int, float> _lootIgnoredUntil = new Dictionary<int, float>();
        /// <summary>
        /// Instance ids whose "skipping" message has been logged, so each blocked item is reported
        /// once.
        /// </summary>
        private readonly HashSet<int> _lootSkipLogged = new HashSet<int>();
        /// <summary>
        /// Reused scratch list of loot candidates and scores, cleared at the start of each search.
        /// </summary>
        private readonly List<(CarryableObject item, float score)> _lootCandidates = new List<(CarryableObject, float)>();
        /// <summary>
        /// Shared overlap buffer. Overlap queries fill at most 32 colliders, so further colliders
        /// in the sphere are not examined.
        /// </summary>
        private static readonly Collider[] NearColliders = new Collider[32];
        /// <summary>
        /// Last time the loot target was picked or seen being pulled; timeouts count from here.
        /// </summary>
        private float _lootSince;
        private float _nextLootSearch;
        /// <summary>
        /// Last scoop problem text, null meaning ready; used to log only when the state changes.
        /// </summary>
        private string? _lastScoopState;
        /// <summary>
        /// Whether the scoop was pulling on the previous step, so "caught by the scoop" is logged
        /// once per catch.
        /// </summary>
        private bool _wasPulling;
        private float _nextCrampedCheck;
        /// <summary>
        /// Whether an obstacle lies within InsideShipRadius, sampled twice a second. It turns off
        /// jinking and big-attack dodges and halves dodge speed.
        /// </summary>
        private bool _cramped;
        /// <summary>
        /// After a delivery, until this time the ship creeps along _lootHoldDirection instead of
        /// searching.
        /// </summary>
        private float _lootHoldUntil;
        private Vector3 _lootHoldDirection;
        /// <summary>
        /// Time the current target first stopped counting as loot, meaning it is close to the
        /// attractor. Six seconds later it is treated as delivered.
        /// </summary>
        private float _lootIntakeSince;
        /// <summary>
        /// Hysteresis state of Follow: true while closing in on the drones, false while holding
        /// near them.
        /// </summary>
        private bool _following;
        /// <summary>
        /// Following state last shown to the player; a change while following drones forces a new
        /// task line.
        /// </summary>
        private bool _shownFollowing;
        /// <summary>
        /// NpcAI per enemy object, null results included, so GetComponentInChildren runs once per
        /// object. Jink clears it past 200 entries.
        /// </summary>
        private readonly Dictionary<OrbitObject, NpcAI?> _aiCache = new Dictionary<OrbitObject, NpcAI?>();
        /// <summary>
        /// Whether a jink was applied on the last step. It decides logging and lets yaw follow the
        /// un-jinked course.
        /// </summary>
        private bool _jinking;
        private int _jinkThreats;
        /// <summary>
        /// Current jink direction; a new one is rolled when _nextJinkChange passes or when it is
        /// zero.
        /// </summary>
        private Vector3 _jinkSide;
        private float _nextJinkChange;
        /// <summary>
        /// Nearest point a fly-to step waits on; null when no such step is active.
        /// </summary>
        private Vector3? _flyToPoint;
        /// <summary>
        /// Distance at which that step counts as reached, at least 20 m; FlyTo settles at 60% of
        /// it.
        /// </summary>
        private float _flyToDistance;
        private string _flyToText = "";
        /// <summary>
        /// Marker of an EVA-type step the ship should park beside; RefreshPlan keeps it while its
        /// step stays active.
        /// </summary>
        private Vector3? _evaPoint;
        private string _evaText = "";
        private Vector3? _defendPoint;
        private Vector3? _attackPoint;
        private string _planText = "";
        /// <summary>
        /// Sector in which the current EVA point was first chosen; the point is kept only while the
        /// ship stays in it.
        /// </summary>
        private object? _evaSector;
        /// <summary>
        /// Mission state that produced the EVA point; its phase decides whether the point is kept.
        /// </summary>
        private MissionBehaviourState? _evaState;
        /// <summary>
        /// True while holding at the park spot. It is entered within 30 m and below 4 m/s and left
        /// beyond 120 m.
        /// </summary>
        private bool _parked;
        /// <summary>
        /// Direction the stern should face once parked, fixed when parking starts.
        /// </summary>
        private Vector3? _parkFacing;
        /// <summary>
        /// Speed cap for the parking approach, written by ParkForEva and applied in Steer (never
        /// below 6 m/s).
        /// </summary>
        private float _parkSpeedLimit = 15f;
        /// <summary>
        /// Chosen parking position, recomputed when the EVA point moves more than 5 m.
        /// </summary>
        private Vector3? _parkSpot;
        private float _nextParkLog;
        /// <summary>
        /// EVA point the park spot was chosen for.
        /// </summary>
        private Vector3 _parkSpotFor;
        /// <summary>
        /// Weighted centre of the area worth staying in, or null when the area is unknown or
        /// disabled.
        /// </summary>
        private Vector3? _areaCentre;
        /// <summary>
        /// Radius of that area, kept between 800 and 3000 m by RefreshArea.
        /// </summary>
        private float _areaRadius = 1500f;
        /// <summary>
        /// Random wander point inside the area; cleared when the area centre shifts more than 300
        /// m.
        /// </summary>
        private Vector3? _roamPoint;
        private float _roamSince;
        /// <summary>
        /// Escape boosts from Retreat are spaced at least two seconds apart.
        /// </summary>
        private float _nextEscapeBoost;
        /// <summary>
        /// Big threats are searched at most every 0.3 s.
        /// </summary>
        private float _bigThreatCheck;
        private Vector3 _bigThreatLine;
        private string _bigThreatName = "";
        /// <summary>
        /// Highest climb rate the ship allows, refreshed every Steer with a floor of 2 m/s;
        /// Vertical stays just under it.
        /// </summary>
        private float _maxClimb = 10f;
        /// <summary>
        /// End of the current four-second big-attack sidestep; a new threat starts a dodge only
        /// after this passes.
        /// </summary>
        private float _dodgeUntil;
        private Vector3 _dodgeSide;
        /// <summary>
        /// One boost per big-attack dodge; reset when a new dodge begins.
        /// </summary>
        private bool _boostedThisDodge;
        private float _nextCatchUpCheck;
        /// <summary>
        /// Distance to the nearest enemy craft seen by Retreat, ignoring projectiles; MaxValue when
        /// none.
        /// </summary>
        private float _retreatNearest = float.MaxValue;
        /// <summary>
        /// Boss being orbited, rechecked every two seconds or at once when it becomes invalid.
        /// </summary>
        private OrbitObject? _boss;
        private string _bossName = "";
        private float _nextBossCheck;
        /// <summary>
        /// Shared sphere-cast buffer for Blocked and ChooseParkSpot; at most 32 hits per cast are
        /// examined.
        /// </summary>
        private static readonly RaycastHit[] AvoidHits = new RaycastHit[32];
        /// <summary>
        /// Lock slot indices this pilot set. Slots locked by players are not counted or replaced.
        /// </summary>
        private readonly HashSet<int> _ourLocks = new HashSet<int>();
        /// <summary>
        /// Instance ids already pinged, so each object is pinged at most once.
        /// </summary>
        private readonly HashSet<int> _handled = new HashSet<int>();
        /// <summary>
        /// Obstacle probes run at most every 0.15 s; between probes Avoid reuses the last decision.
        /// </summary>
        private float _nextAvoidCheck;
        /// <summary>
        /// Clear direction picked by Plan; zero means no way past, and the ship backs off.
        /// </summary>
        private Vector3 _avoidDirection;
        /// <summary>
        /// Direction actually flown while avoiding; it rotates gradually towards _avoidDirection to
        /// avoid snapping.
        /// </summary>
        private Vector3 _plannedDirection;
        private bool _avoiding;
        /// <summary>
        /// Speed used along the avoidance direction, at least 4 m/s.
        /// </summary>
        private float _avoidPace;
        private string _avoidingWhat = "";
        private float _avoidHitDistance = float.MaxValue;
        /// <summary>
        /// Last log time per obstacle name, so the same obstacle is reported at most every ten
        /// seconds.
        /// </summary>
        private readonly Dictionary<string, float> _steerLogged = new Dictionary<string, float>();
        /// <summary>
        /// Seconds a remembered blocked point still counts.
        /// </summary>
        private const float MemorySeconds = 12f;
        /// <summary>
        /// Points just past detected obstacles. Plan penalises directions through them, and they
        /// flag a blocked course even when a probe misses.
        /// </summary>
        private readonly List<(Vector3 point, float seen)> _remembered = new List<(Vector3, float)>();
        /// <summary>
        /// Static because the static Blocked reads it: hits within _avoidIgnoreRadius of this point
        /// are ignored.
        /// </summary>
        private static Vector3? _avoidIgnorePoint;
        private static float _avoidIgnoreRadius;
        /// <summary>
        /// Phrases searched for in the lower-cased objective text of non-FlyToPoint steps to treat
        /// them as fly-to steps.
        /// </summary>
        private static readonly string[] FlyToWords = {
            "approach", "fly to", "reach", "travel to", "go to", "head to", "move to",
        };
        /// <summary>
        /// Yaw offsets from the goal heading, alternating sides with growing deviation. With the
        /// five pitch steps, Plan probes 70 directions.
        /// </summary>
        private static readonly float[] YawSteps = {
            0f, 20f, -20f, 40f, -40f, 65f, -65f, 90f, -90f, 120f, -120f, 150f, -150f, 180f,
        };
        /// <summary>
        /// Pitch offsets in degrees from the goal's own pitch.
        /// </summary>
        private static readonly float[] PitchSteps = { 0f, 20f, -20f, 40f, -40f };

        /// <summary>
        /// Without a CellModule on the same object, FixedUpdate never gets past its checks and the
        /// autopilot stays off.
        /// </summary>
        private void Awake()
        {
            _module = GetComponent<CellModule>();
        }

        /// <summary>
        /// Runs on the physics step so thrust inputs line up with ship physics.
        /// </summary>
        private void FixedUpdate()
        {
            var ship = ClientGame.Current?.PlayerShip;
            var engine = ship != null ? ship.GetModule<ShipEngine>() : null;
            var cruise = ship != null ? ship.GetModule<CruiseControlModule>() : null;

            // The jump host tick runs whenever the module is powered, before and apart from the
            // cruise-lock check.
            if (IsPoweredOn(ship))
            {
                HiveMindJump.HostTick(ship!);
            }
            bool locked = cruise != null && cruise.VelocityLocked.Value;
            // A void jump moves the ship on its own: step clear for the whole jump and wait
            // until cruise mode is engaged again afterwards.
            bool jumping = HiveMindJump.JumpInProgress(ship) || ship?.Sector == null;
            // A missing sector counts as jumping as well, so the lockout also covers being between
            // sectors.
            if (jumping)
            {
                // The notice is given once per jump, and only if the autopilot was flying when it
                // began.
                if (!_jumpLockout && _mode != Mode.Off)
                {
                    Plugin.Log.LogInfo("Autopilot: void jump started, handing the ship to the pilot");
                    Messaging.Notification("Void Hive Mind: void jump, the pilot has the helm. "
                        + "Re-engage cruise mode afterwards to hand it back.");
                }
                _jumpLockout = true;
            }
            else if (_jumpLockout && !locked)
            {
                // Cleared only when cruise is seen released; re-engaging cruise on a later step
                // then hands the helm back.
                _jumpLockout = false;
            }
            // Only the client that owns the engine's photon view writes inputs. A module fitted to
            // another ship also disengages.
            if (engine == null || !locked || _module == null || !_module.IsPowered
                || !engine.photonView.AmOwner || _module.Ship != ship || _jumpLockout)
            {
                Disengage(engine);
                return;
            }
            // Claimed every step, so whichever powered module last passed the checks is the one
            // Disengage defers to.
            Engaged = this;

            // RefreshObjective runs before RefreshArea because the area weighting reads the
            // _missionTargets it just rebuilt.
            if (Time.time >= _nextObjectiveRefresh)
            {
                _nextObjectiveRefresh = Time.time + ObjectiveRefresh;
                RefreshObjective(ship!);
                RefreshArea(ship!);
            }

            // Steering runs every physics step, using the goals from the last refresh.
            Steer(ship!, engine!);
            // Pings and locks share one timer, floored at one second whatever the configured
            // interval.
            if (Plugin.AutopilotPing.Value && Time.time >= _nextPing)
            {
                _nextPing = Time.time + Mathf.Max(1f, Plugin.AutopilotPingInterval.Value);
                AutoPing(ship!);
                AutoLock(ship!);
            }
        }

        /// <summary>True when this module is powered and belongs to the given ship.</summary>
        public bool IsPoweredOn(PlayerControlledShip? ship)
        {
            // Requires the module to belong to this exact ship, so a module on another ship never
            // counts.
            return ship != null && _module != null && _module.IsPowered && _module.Ship == ship;
        }

        /// <summary>True when any autopilot module of this ship is powered.</summary>
        public static bool AnyPoweredOn(PlayerControlledShip? ship)
        {
            // Scans every enabled instance in the static registry; null entries are skipped.
            foreach (var autopilot in All)
            {
                if (autopilot != null && autopilot.IsPoweredOn(ship))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Registry of enabled instances, kept by OnEnable and OnDisable.
        /// </summary>
        private static readonly List<DroneAutopilot> All = new List<DroneAutopilot>();

        private void OnEnable() { All.Add(this); }

        /// <summary>
        /// Leaving the registry and disengaging together keeps AnyPoweredOn from seeing a disabled
        /// module.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
            var ship = ClientGame.Current?.PlayerShip;
            Disengage(ship != null ? ship.GetModule<ShipEngine>() : null);
        }

        /// <summary>The autopilot currently flying the ship, if any.</summary>
        public static DroneAutopilot? Engaged { get; private set; }

        /// <summary>Gives the controls back: the ship flies itself again.</summary>
        private void Disengage(ShipEngine? engine)
        {
            // Engaged is cleared first. The next check then releases the inputs only if no other
            // instance has claimed Engaged, because all instances share one key.
            if (Engaged == this)
            {
                Engaged = null;
            }
            // Nothing is removed when the key is absent, so repeated calls while already off are
            // harmless.
            if (engine != null && Engaged == null && engine.ThrustInputs.ContainsKey(InputKey))
            {
                engine.ThrustInputs.Remove(InputKey);
                engine.TorqueInputs.Remove(InputKey);
            }
            // Logging, status and chat happen only on the step the autopilot actually goes off.
            if (_mode != Mode.Off)
            {
                Plugin.Log.LogInfo("Autopilot disengaged");
                HiveMindStatus.SetTask("Standby - engage cruise mode to hand over the helm");
                // Resetting the sentinel makes the focus be announced again on re-engaging.
                _lastFocus = (Focus)255;
                Chat("Void Hive Mind: autopilot off");
                _mode = Mode.Off;
            }
        }

        /// <summary>
        /// Builds one desired world velocity in layers, each later block overriding earlier ones.
        /// Order: base mode, loot, objective steps, area leash, boss, evasive retreat, drone call,
        /// crew outside. Then dodge, jink and big-attack blends, obstacle avoidance, park clamp and
        /// pull-away. The velocity error becomes thrust in the flattened ship frame, and yaw torque
        /// comes from the chosen heading.
        /// </summary>
        private void Steer(PlayerControlledShip ship, ShipEngine engine)
        {
            var mover = engine.ShipMovementController;
            Vector3 position = ship.transform.position;
            Vector3 velocity = mover.WorldSpaceVelocity;
            // Per-axis speed limits in the ship's local frame; z is forward, y vertical.
            Vector3 maxVelocity = ShipPilotHelper.MaxVelocity(mover, engine);
            // Floor of 1 keeps speed products non-zero when the engine reports no forward speed.
            float topSpeed = Mathf.Max(1f, maxVelocity.z);
            _maxClimb = Mathf.Max(2f, maxVelocity.y);

            var focus = CurrentFocus;
            // The focus is logged and sent to chat only when the lever moves or after re-engaging.
            if (focus != _lastFocus)
            {
                _lastFocus = focus;
                Plugin.Log.LogInfo("Void Hive Mind focus: " + AutopilotAssets.FocusNames[(int)focus]);
                Chat("Void Hive Mind focus: " + AutopilotAssets.FocusNames[(int)focus]);
            }

            // The drone centre is needed by several branches and by loot filtering, so it is
            // computed once here.
            bool haveDrones = TryGetDroneCentre(out Vector3 dronesAt);
            bool droneFocus = focus == Focus.Drones;
            Mode mode;
            Vector3 desired;
            // Base ladder: drones when focused on them, else a known objective, else a searching
            // explore on Objectives focus, else any drones, else idle exploring unless Evasive,
            // else roaming. Example: Objectives focus, drones alive, no objective markers and
            // nothing unscanned gives FollowDrones.
            if (haveDrones && droneFocus)
            {
                mode = Mode.FollowDrones;
                desired = Follow(position, dronesAt, topSpeed);
            }
            else if (_objectiveCentre.HasValue)
            {
                mode = Mode.CircleObjective;
                desired = Orbit(position, _objectiveCentre.Value, topSpeed);
            }
            else if (focus == Focus.Objectives && Explore(ship, position, topSpeed,
                true, out var exploring))
            {
                mode = Mode.Explore;
                desired = exploring;
            }
            else if (haveDrones)
            {
                mode = Mode.FollowDrones;
                desired = Follow(position, dronesAt, topSpeed);
            }
            else if (focus != Focus.Evasive && Explore(ship, position, topSpeed,
                false, out var idle))
            {
                mode = Mode.Explore;
                desired = idle;
            }
            else
            {
                mode = Mode.Roam;
                desired = Roam(position, topSpeed);
            }

            // Yaw request in degrees, set by the loot branch; later overrides null it so the ship
            // turns to its course.
            float? lookYaw = null;
            // With the objectives focus, loot is only taken on the way to the current goal.
            Vector3? desiredGoal = focus == Focus.Objectives
                ? _flyToPoint ?? _evaPoint ?? _attackPoint ?? _defendPoint ?? _objectiveCentre
                : null;
            // Loot overrides the base mode except on Evasive. With drones alive, only items near
            // the drones qualify; on Objectives focus, items off the way to the goal are dropped.
            if (focus != Focus.Evasive && Loot(ship, position, haveDrones ? new Vector3?(dronesAt) : null,
                desiredGoal, topSpeed, out var lootVelocity, out Vector3 lootFacing))
            {
                mode = Mode.CollectLoot;
                desired = lootVelocity;
                // Loot supplies a yaw so the scoop, not the nose, points at the item.
                lookYaw = lootFacing.x;
            }

            float? parkYaw = null;
            // Objective steps override loot in this order: fly-to, EVA parking, defend, attack.
            if (focus == Focus.Objectives)
            {
                if (_flyToPoint != null)
                {
                    mode = Mode.FlyToObjective;
                    desired = FlyTo(position, topSpeed);
                    lookYaw = null;
                }
                else if (_evaPoint != null)
                {
                    mode = Mode.ParkForEva;
                    // NaN from ParkForEva means no turn wanted, so the yaw falls back to the
                    // course direction.
                    desired = ParkForEva(ship, position, topSpeed, out float turn);
                    parkYaw = float.IsNaN(turn) ? null : turn;
                    lookYaw = null;
                }
                else if (_defendPoint != null)
                {
                    mode = Mode.Defend;
                    desired = OrbitAt(position, _defendPoint.Value, topSpeed, Plugin.AutopilotDefendRadius.Value);
                    lookYaw = null;
                }
                else if (_attackPoint != null)
                {
                    mode = Mode.Attack;
                    desired = OrbitAt(position, _attackPoint.Value, topSpeed, Plugin.AutopilotAttackRadius.Value);
                    lookYaw = null;
                }
            }
            else if (focus == Focus.Drones && !haveDrones && _attackPoint != null)
            {
                // With the drones focus but no drones, the ship goes after an attack target
                // instead of roaming.
                mode = Mode.Attack;
                desired = OrbitAt(position, _attackPoint.Value, topSpeed, Plugin.AutopilotAttackRadius.Value);
                lookYaw = null;
            }

            // Area leash: free-ranging modes that drift more than 600 m beyond the area radius
            // head straight back at cruise speed. Example: radius 1500, so beyond 2100 m from the
            // centre.
            if (_areaCentre != null)
            {
                bool roaming = mode == Mode.Roam || mode == Mode.Explore
                    || mode == Mode.CollectLoot || mode == Mode.CircleObjective
                    || mode == Mode.Hold;
                if (roaming && Vector3.Distance(position, _areaCentre.Value)
                    > _areaRadius + 600f)
                {
                    mode = Mode.ReturnToArea;
                    desired = (_areaCentre.Value - position).normalized
                        * topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
                    lookYaw = null;
                }
            }

            // A boss overrides every mode chosen so far and clears both yaw requests.
            OrbitObject? bossTarget = FindBoss(ship, position);
            if (bossTarget != null)
            {
                mode = Mode.BossOrbit;
                desired = BossOrbit(position, bossTarget.WorldPosition, topSpeed);
                lookYaw = null;
                parkYaw = null;
            }

            bool threatened = false;
            // Evasive focus overrides the boss; with no threat Retreat returns zero and the ship
            // holds still.
            if (focus == Focus.Evasive)
            {
                desired = Retreat(ship, position, topSpeed, out threatened);
                mode = threatened ? Mode.Retreat : Mode.SafeHold;
                lookYaw = null;
                parkYaw = null;
            }

            // A drone call overrides all focus-driven modes.
            if (CallVelocity(position, topSpeed, out var callVelocity))
            {
                mode = Mode.ComeToDrone;
                desired = callVelocity;
                lookYaw = null;
                parkYaw = null;
            }

            // A player outside takes precedence over everything: zero velocity, no dodge, no jink.
            bool crewOutside = CrewOutside(ship);
            if (crewOutside)
            {
                mode = Mode.CrewOutside;
                desired = Vector3.zero;
                lookYaw = null;
                parkYaw = null;
            }

            bool evasive = focus == Focus.Evasive;
            Vector3 baseDesired = desired;
            // Evasive widens the dodge range by 1.5x and doubles the miss margin.
            Vector3 dodge = crewOutside ? Vector3.zero
                : Evade(ship, position, velocity, evasive ? 1.5f : 1f,
                    evasive ? 2f : 1f);
            // The overlap test is costly, so it is sampled twice a second and reused.
            if (Time.time >= _nextCrampedCheck)
            {
                _nextCrampedCheck = Time.time + 0.5f;
                _cramped = ObstacleNear(position, InsideShipRadius, ship.transform.root, out _);
            }
            // Jinking happens only without an active dodge, with crew aboard, outside EVA parking
            // and with room around the ship.
            Vector3 jink = dodge == Vector3.zero && !crewOutside && mode != Mode.ParkForEva
                && !_cramped ? Jink(ship, position, evasive ? 1.5f : 1f) : Vector3.zero;
            bool dodging = dodge != Vector3.zero;
            if (dodging)
            {
                // A dodge dominates and keeps part of the course. Example: topSpeed 100, unit
                // dodge, course 50 m/s gives 100 along the dodge plus 15 along the course (5 on
                // Evasive); half the dodge speed when cramped or parking.
                float pace = topSpeed * (_cramped || mode == Mode.ParkForEva ? 0.5f : 1f);
                desired = dodge * pace + baseDesired * (evasive ? 0.1f : 0.3f);
            }
            else if (jink != Vector3.zero)
            {
                // Jink strength is the configured fraction, cut to 60% outside Evasive; the course
                // keeps 70% weight, or 40% on Evasive.
                float strength = Mathf.Clamp01(Plugin.AutopilotJinkStrength.Value)
                    * (evasive ? 1f : 0.6f);
                desired = jink * topSpeed * strength + baseDesired * (evasive ? 0.4f : 0.7f);
            }

            // A big-attack dodge replaces the velocity entirely and cancels the jink; it is
            // skipped while cramped or parking.
            if (!crewOutside && !dodging && mode != Mode.ParkForEva && !_cramped
                && BigAttackDodge(ship, position, topSpeed, out var bigDodge))
            {
                desired = bigDodge;
                jink = Vector3.zero;
            }
            else if (!crewOutside && mode == Mode.FollowDrones && haveDrones)
            {
                // Boosting to catch up is only tried when actually following drones and no big
                // dodge is running.
                CatchUpBoost(ship, position, dronesAt);
            }

            // Jink start is logged on its rising edge only.
            bool jinkingNow = jink != Vector3.zero;
            if (jinkingNow && !_jinking)
            {
                Plugin.Log.LogInfo($"Autopilot: jinking ({_jinkThreats} enemies on the ship)");
            }
            _jinking = jinkingNow;

            // The following flag can flip without a mode change, which also needs a new status
            // line.
            bool followTransition = mode == Mode.FollowDrones && _following != _shownFollowing;
            _shownFollowing = _following;
            // The task text and the chat line change on edges only.
            if (mode != _mode || dodging != _dodging || followTransition)
            {
                // Text for the task line and chat; modes without an arm, such as Hold, read
                // "holding position".
                string what = mode switch
                {
                    Mode.CircleObjective => "circling the objective",
                    Mode.ComeToDrone => "coming to " + _callerName + "'s drone",
                    Mode.SafeHold => "clear of enemies, holding for repairs",
                    Mode.Retreat => "retreating from enemies",
                    Mode.Attack => "attacking (" + _planText + ")",
                    Mode.Defend => "defending (" + _planText + ")",
                    Mode.ParkForEva => "parking for the EVA step (" + _evaText + ")",
                    Mode.CrewOutside => "crew outside, holding still",
                    Mode.ReturnToArea => "heading back to the area",
                    Mode.Roam => "roaming the area",
                    Mode.BossOrbit => "orbiting the boss (" + _bossName + ")",
                    Mode.FlyToObjective => "heading to the objective (" + _flyToText + ")",
                    Mode.Explore => "exploring (" + _exploreName + ")",
                    Mode.CollectLoot => "collecting loot (" + _lootName + ")",
                    Mode.FollowDrones => _following ? "following the drones" : "staying near the drones",
                    _ => "holding position",
                };
                // Dodge changes alone update the task line but are not sent to chat.
                if (mode != _mode || followTransition)
                {
                    Plugin.Log.LogInfo("Autopilot: " + what);
                    Chat("Void Hive Mind: " + what);
                }
                // Capitalises the first letter for the status panel; each text in the switch is
                // non-empty.
                HiveMindStatus.SetTask(char.ToUpperInvariant(what[0]) + what.Substring(1));
                if (dodging && !_dodging)
                {
                    Plugin.Log.LogInfo("Autopilot: evading incoming fire");
                }
                _mode = mode;
                _dodging = dodging;
            }

            // Ship forward flattened to the horizontal; only yaw is controlled, so thrust axes use
            // this level frame.
            Vector3 flat = Vector3.ProjectOnPlane(mover.SyncedTransform.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f)
            {
                // When the nose points straight up or down, world forward stands in to keep the
                // frame defined.
                flat = Vector3.forward;
            }
            Quaternion flatRot = Quaternion.FromToRotation(Vector3.forward, flat);

            // The EVA objective itself does not count as an obstacle while parking next to it.
            _avoidIgnorePoint = mode == Mode.ParkForEva && _evaPoint != null
                && Vector3.Distance(position, _evaPoint.Value) < 600f ? _evaPoint : null;
            // Radius around the EVA ignore point within which sphere-cast hits are ignored, so the
            // objective does not block parking beside it.
            _avoidIgnoreRadius = 25f;

            // No avoidance during a dodge, with crew outside or while parked; a parked ship's zero
            // velocity must not be replaced.
            if (!dodging && !crewOutside
                && (mode != Mode.ParkForEva || !_parked))
            {
                // Distance to the current target. Avoid shortens its lookahead with it so the
                // target itself is not treated as an obstacle.
                float goalDistance = mode == Mode.CollectLoot && _lootTarget != null
                    ? Vector3.Distance(_lootTarget.transform.position, position)
                    : mode == Mode.Explore && _exploreTarget != null
                    ? Vector3.Distance(_exploreTarget.WorldPosition, position)
                    : mode == Mode.FlyToObjective && _flyToPoint != null
                    ? Vector3.Distance(_flyToPoint.Value, position)
                    : float.MaxValue;
                // Near the park spot the probe radius shrinks to 70% so nearby structure does not
                // push the ship away from the spot.
                float radiusScale = mode == Mode.ParkForEva
                    ? (_parkSpot != null && Vector3.Distance(position, _parkSpot.Value) < InsideShipRadius
                        ? 0.7f : 1f)
                    : 1f;
                desired = Avoid(ship, position, desired, velocity, goalDistance,
                    maxVelocity, radiusScale);
            }

            if (mode == Mode.ParkForEva && !dodging)
            {
                // Parking speed limit applied after avoidance so detours do not exceed it; never
                // below 6 m/s.
                desired = Vector3.ClampMagnitude(desired, Mathf.Max(6f, _parkSpeedLimit));
            }

            // PullAway may replace the velocity with a straight run out of the nose; the result
            // also stops yaw.
            bool pulling = !crewOutside && PullAway(ship, position, velocity, flat, dodging, ref desired);

            // Velocity error in world space; its size sets thrust.
            Vector3 error = desired - velocity;
            // While looting, 70% of any braking component along the goal is dropped, letting the
            // ship coast in. Example: course 10 forward, moving 20 forward gives error -10,
            // reduced to -3.
            if (mode == Mode.CollectLoot && !dodging && !_avoiding && desired.sqrMagnitude > 0.01f)
            {
                Vector3 goal = desired.normalized;
                float lengthways = Vector3.Dot(error, goal);
                if (lengthways < 0f)
                {
                    error -= goal * lengthways * 0.7f;
                }
            }
            // Error in the flattened ship frame: x lateral, y vertical, z forward.
            Vector3 local = Quaternion.Inverse(flatRot) * error;
            // Proportional thrust reaching full at 30% of max lateral or vertical speed, or 20% of
            // forward speed, with divisors of at least 5. Example: max forward 100 and forward
            // error 10 give 10/20 = 0.5.
            Vector3 thrust = new Vector3(
                Mathf.Clamp(local.x / Mathf.Max(5f, maxVelocity.x * 0.3f), -1f, 1f),
                Mathf.Clamp(local.y / Mathf.Max(5f, maxVelocity.y * 0.3f), -1f, 1f),
                Mathf.Clamp(local.z / Mathf.Max(5f, maxVelocity.z * 0.2f), -1f, 1f));

            float torque = 0f;
            // While jinking, the nose follows the un-jinked course so side-steps do not swing the
            // heading.
            Vector3 facingDirection = Vector3.ProjectOnPlane(_jinking ? baseDesired : desired, Vector3.up);
            // Yaw in degrees: none while pulling away or crew is outside, then the loot or park
            // request unless dodging. Otherwise the course direction, or no turn below 5 m/s
            // horizontal.
            float? ChooseYaw()
            {
                if (pulling || crewOutside)
                {
                    return 0f;
                }
                if (lookYaw.HasValue && !dodging)
                {
                    return lookYaw.Value;
                }
                if (parkYaw.HasValue && !dodging)
                {
                    return parkYaw.Value;
                }
                if (facingDirection.sqrMagnitude <= 25f)
                {
                    return null;
                }
                return Vector3.SignedAngle(flat, facingDirection, Vector3.up);
            }
            if (ChooseYaw() is float wantYaw)
            {
                // Floor avoids dividing by zero when the ship reports no turn rate.
                float maxTurn = Mathf.Max(0.0001f, Mathf.Abs(ShipPilotHelper.MaxAngularVelocity(mover, engine).y));
                // Proportional-damped turn: full at 30 degrees of error, minus 0.8 of the
                // turn-rate fraction. Example: 15 degrees wanted, not turning gives torque 0.5.
                torque = Mathf.Clamp(wantYaw / 30f - mover.AngularVelocity.y / maxTurn * 0.8f, -1f, 1f);
            }

            // Written every step under the shared key; the engine combines them with its other
            // input entries.
            engine.ThrustInputs[InputKey] = thrust;
            engine.TorqueInputs[InputKey] = Vector3.up * torque;
        }

        /// <summary>
        /// Chat lines go out only when the hive chat option is on; logging is separate.
        /// </summary>
        private static void Chat(string text)
        {
            if (Plugin.HiveMindChat.Value)
            {
                Messaging.Notification(text);
            }
        }

        /// <summary>
        /// A player asking the hive to come to them: the ship flies to this drone until it is
        /// alongside. The call ends when the ship has reached the drone, when the drone is gone,
        /// or after two minutes.
        /// </summary>
        internal static void CallTo(int droneViewId, string by)
        {
            // A new call replaces any earlier one and restarts the two-minute window.
            _callDroneViewId = droneViewId;
            _callUntil = Time.time + 120f;
            // Null or empty caller names read as "a pilot" in messages.
            _callerName = string.IsNullOrEmpty(by) ? "a pilot" : by;
            Plugin.Log.LogInfo($"Void Hive Mind called to drone {droneViewId} by {_callerName}");
        }

        private bool CallVelocity(Vector3 position, float topSpeed, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            // Zero id means no call, so the drone view is not looked up.
            if (_callDroneViewId == 0)
            {
                return false;
            }
            if (Time.time > _callUntil)
            {
                Plugin.Log.LogInfo($"Void Hive Mind: gave up coming to {_callerName}'s drone (2 min)");
                _callDroneViewId = 0;
                return false;
            }
            // The drone is found through its photon view id; a missing view ends the call.
            var view = Photon.Pun.PhotonView.Find(_callDroneViewId);
            if (view == null)
            {
                Plugin.Log.LogInfo($"Void Hive Mind: {_callerName}'s drone is gone; call ended");
                _callDroneViewId = 0;
                return false;
            }
            Vector3 toward = view.transform.position - position;
            float distance = toward.magnitude;
            // Within 250 m counts as alongside, ending the call.
            if (distance < 250f)
            {
                Plugin.Log.LogInfo($"Void Hive Mind: reached {_callerName}'s drone");
                _callDroneViewId = 0;
                return false;
            }
            // The ship aims to stop 200 m short. The sqrt term gives a braking profile of about
            // 1.2 m/s². Example: 450 m out gives 250 m to go and speed min(cruise or full,
            // sqrt(600)+2 ≈ 26.5).
            float stopping = distance - 200f;
            float setSpeed = Mathf.Min(MissionSpeed(topSpeed, stopping), Mathf.Sqrt(2.4f * Mathf.Max(0f, stopping)) + 2f);
            velocity = toward / distance * setSpeed;
            return true;
        }

        /// <summary>When the ship has been still and has to turn away from the way it is
        /// pointing, it pulls straight out the nose first, then turns. Taken only when there is
        /// room ahead; gives up if a dodge is under way.</summary>
        private bool PullAway(PlayerControlledShip ship, Vector3 position, Vector3 velocity,
            Vector3 flatForward, bool dodgingNow, ref Vector3 desired)
        {
            // Frame time accumulates how long the ship has been stopped.
            float delta = Time.deltaTime;
            // "wantsMove" here means the course asks for more than 6 m/s.
            bool wantsMove = desired.magnitude > 6f;
            // A dodge cancels the pull-away and the stop timer so it cannot fire right after
            // dodging.
            if (dodgingNow)
            {
                _pullAwayUntil = 0f;
                _stoppedFor = 0f;
                return false;
            }
            if (Time.time < _pullAwayUntil)
            {
                // The pull-away ends after 35 m from its start or when the course stops asking for
                // movement; the timer ends it after four seconds.
                if ((position - _pullAwayFrom).magnitude > 35f || !wantsMove)
                {
                    _pullAwayUntil = 0f;
                    return false;
                }
                // Straight out the nose at least 12 m/s, keeping any faster forward speed and the
                // course's vertical part.
                desired = flatForward.normalized * Mathf.Max(12f,
                    Vector3.Dot(velocity, flatForward.normalized))
                    + Vector3.up * desired.y;
                return true;
            }
            // Time is counted only while still and not asked to move.
            if (velocity.magnitude < 3f && !wantsMove)
            {
                _stoppedFor += delta;
                return false;
            }
            // The earlier stop time is read before it is reset, so the first step that asks for
            // movement can still act on it.
            bool actuallyStopped = _stoppedFor > 2f;
            _stoppedFor = velocity.magnitude < 3f ? _stoppedFor : 0f;
            // Moving again resets the timer; a ship moving at 3 m/s or more never pulls away.
            if (!actuallyStopped || !wantsMove)
            {
                return false;
            }
            _stoppedFor = 0f;
            Vector3 toward = Vector3.ProjectOnPlane(desired, Vector3.up);
            // Pulling out is only worth it when the course needs at least 35 degrees of turn.
            if (toward.sqrMagnitude < 1f || Vector3.Angle(flatForward, toward) < 35f)
            {
                return false;
            }
            // Needs a clear 20 m-radius path 80 m ahead; otherwise the ship turns in place.
            if (Blocked(position, flatForward.normalized, 20f, 80f,
                ship.transform.root, out string why))
            {
                Plugin.Log.LogInfo($"Autopilot: can't pull straight out ({why} ahead), turning in place");
                return false;
            }
            _pullAwayUntil = Time.time + 4f;
            _pullAwayFrom = position;
            Plugin.Log.LogInfo("Autopilot: pulling straight out before turning");
            desired = flatForward.normalized * 12f + Vector3.up * desired.y;
            return true;
        }

        /// <summary>
        /// Finds the nearest point of interest that has not been scanned yet and the velocity
        /// that flies towards it, slowing down as it comes within scanner range.
        /// </summary>
        private bool Explore(PlayerControlledShip ship, Vector3 position, float topSpeed,
            bool searching, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            var scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            // A range of 0 or less turns exploring off.
            if (Plugin.AutopilotExploreRange.Value <= 0f || scan == null)
            {
                return false;
            }
            // A target that became invalid or was scanned is dropped; only a scanned one is
            // logged.
            if (_exploreTarget != null)
            {
                if (!_exploreTarget.Valid() || scan.IsScanned(_exploreTarget))
                {
                    if (_exploreTarget.Valid())
                    {
                        Plugin.Log.LogInfo($"Autopilot explore: {_exploreName} scanned");
                    }
                    _exploreTarget = null;
                }
            }
            // A target not scanned within the timeout is ignored for five minutes.
            if (_exploreTarget != null && Time.time - _exploreSince > Plugin.AutopilotExploreTimeout.Value)
            {
                Plugin.Log.LogInfo($"Autopilot explore: gave up on {_exploreName}");
                _exploreIgnoredUntil[_exploreTarget.GetInstanceID()] = Time.time + 300f;
                _exploreTarget = null;
            }
            if (_exploreTarget == null && Time.time >= _nextExploreSearch)
            {
                _nextExploreSearch = Time.time + 2f;
                // searching is true only on the Objectives focus and widens the range and the
                // enemy types allowed.
                _exploreTarget = FindUnexplored(ship, scan, position, searching);
                if (_exploreTarget != null)
                {
                    _exploreSince = Time.time;
                    _exploreName = _exploreTarget.name.Replace("(Clone)", "").Trim();
                }
            }
            if (_exploreTarget == null)
            {
                return false;
            }
            Vector3 towards = _exploreTarget.WorldPosition - position;
            // Stops at 60% of the passive scan radius, at least 100 m, so the scan completes
            // without flying onto the contact.
            float stopAt = Mathf.Max(100f, ship.passiveScanRadius.Value * 0.6f);
            float gap = Mathf.Max(0f, towards.magnitude - stopAt);
            // Slows near the stop distance. Example: 200 m short gives 200*0.25+5 = 55 m/s, capped
            // by cruise speed.
            float speed = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value),
                gap * 0.25f + 5f);
            Vector3 flat = Vector3.ProjectOnPlane(towards, Vector3.up);
            velocity = flat.sqrMagnitude > 1f ? flat.normalized * speed : Vector3.zero;
            // Height is closed in proportion to the remaining gap, and held level once inside the
            // stop distance.
            velocity.y = gap > 0f
                ? Vertical(towards.y * Mathf.Clamp01(gap / Mathf.Max(1f, towards.magnitude)))
                : 0f;
            return true;
        }

        /// <summary>
        /// Nearest unscanned point of interest. Enemy ships are skipped, except that the
        /// searching pass, which reaches out to the objective distance, takes enemies that are
        /// not small fighters.
        /// </summary>
        private OrbitObject? FindUnexplored(PlayerControlledShip ship, ScanComponent scan,
            Vector3 position, bool searching = false)
        {
            var sector = ship.Sector;
            if (sector == null)
            {
                return null;
            }
            // The searching pass reaches at least MaxObjectiveDistance even when the configured
            // range is smaller.
            float range = searching
                ? Mathf.Max(Plugin.AutopilotExploreRange.Value, MaxObjectiveDistance)
                : Plugin.AutopilotExploreRange.Value;
            OrbitObject? best = null;
            float bestDistance = float.MaxValue;
            foreach (var orbit in sector.OrbitObjects)
            {
                // Loot, projectiles, mines, the ship itself and unscannable objects are never
                // explore targets.
                if (orbit == null || !orbit.Valid() || !orbit.CanBeScanned || orbit == ship
                    || orbit is CarryableObject || orbit is IProjectile || orbit is IProximityMine)
                {
                    continue;
                }
                if (DroneController.IsDrone(orbit))
                {
                    continue;
                }
                // Idle exploring skips every enemy craft; the searching pass skips only small
                // fighters.
                if (orbit is ISpaceCraft enemy && enemy.IsObjectFromEnemyFaction(ship)
                    && (!searching || IsSmallFighter(orbit)))
                {
                    continue;
                }
                if (scan.IsScanned(orbit))
                {
                    continue;
                }
                if (_exploreIgnoredUntil.TryGetValue(orbit.GetInstanceID(), out float until)
                    && Time.time < until)
                {
                    continue;
                }
                float distance = Vector3.Distance(orbit.WorldPosition, position);
                // Objects within InsideShipRadius count as aboard; ties keep the first found.
                if (distance < InsideShipRadius || distance > range || distance >= bestDistance)
                {
                    continue;
                }
                best = orbit;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>True when an obstacle sits within <paramref name="radius"/> of a point.</summary>
        private static bool ObstacleNear(Vector3 point, float radius, Transform shipRoot,
            out string what)
        {
            what = "";
            // A non-positive radius means no check, reported as no obstacle.
            if (radius <= 0f)
            {
                return false;
            }
            int hits = Physics.OverlapSphereNonAlloc(point, radius, NearColliders, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                // Reports the first obstacle in buffer order, not the nearest.
                if (!IsHugeVolume(NearColliders[i]) && IsObstacle(NearColliders[i], shipRoot, out what))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when the ship has a powered gravity scoop with a free socket.</summary>
        private bool ScoopReady(PlayerControlledShip ship)
        {
            // The scoop and attractor are looked up again while either is missing, then cached.
            if (_scoop == null || _attractor == null)
            {
                _scoop = ship.GetModules<GravityScoopModule>().FirstOrDefault();
                _attractor = _scoop != null ? _scoop.GetComponentInChildren<CarryableAttractor>(true) : null;
            }
            // Problems are checked in order: no scoop, unpowered, full sockets; null means ready.
            string? problem = _scoop == null || _attractor == null
                ? "no gravity scoop"
                : !_scoop.IsPowered ? "gravity scoop unpowered"
                : _scoop.AreSocketsFull() ? "gravity scoop full"
                : null;
            if (problem != _lastScoopState)
            {
                _lastScoopState = problem;
                Plugin.Log.LogInfo("Autopilot loot: " + (problem ?? "gravity scoop ready"));
            }
            return problem == null;
        }

        /// <summary>
        /// Flies the scoop onto the nearest loose item in range and eases in once the scoop is
        /// pulling it. After a delivery the ship creeps on along the scoop's axis for a moment.
        /// <paramref name="facing"/>.x is the yaw to turn by.
        /// </summary>
        private bool Loot(PlayerControlledShip ship, Vector3 position, Vector3? drones,
            Vector3? goal, float topSpeed, out Vector3 velocity, out Vector3 facing)
        {
            velocity = Vector3.zero;
            facing = Vector3.zero;
            // During the post-delivery hold the ship creeps along the scoop axis at no less than
            // 0.5 m/s.
            if (Time.time < _lootHoldUntil && _attractor != null)
            {
                velocity = _lootHoldDirection * Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value);
                return true;
            }
            // A loot range of 0 or less or a scoop not ready drops the target.
            if (Plugin.AutopilotLootRange.Value <= 0f || !ScoopReady(ship))
            {
                _lootTarget = null;
                return false;
            }

            bool heldBack = false;
            // An item that no longer counts as loot is either delivered or close to the attractor.
            // It counts as delivered when secured or six seconds after it first came close.
            if (_lootTarget != null && !IsLoot(_lootTarget))
            {
                bool delivered = Secured(_lootTarget)
                    || (_lootIntakeSince > 0f && Time.time - _lootIntakeSince > 6f);
                if (delivered)
                {
                    Plugin.Log.LogInfo($"Autopilot loot: {_lootName} collected");
                    SectorSummary.AddLoot();
                    _lootTarget = null;
                    _lootIntakeSince = 0f;
                    // Two-second creep hold along the scoop axis helps the item settle.
                    _lootHoldUntil = Time.time + 2f;
                    _lootHoldDirection = _attractor!.transform.forward;
                    velocity = _lootHoldDirection * Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value);
                    return true;
                }
                // Close but not yet secured counts as being pulled in.
                heldBack = true;
                if (_lootIntakeSince <= 0f)
                {
                    _lootIntakeSince = Time.time;
                }
            }

            // Pulling while held close or listed in the attractor's pull list.
            bool pulling = _lootTarget != null
                && (heldBack || _attractor!.AttractObjectList.Contains(_lootTarget));
            if (pulling)
            {
                // Timestamp refreshed while pulling, so the timeout only runs while the item is
                // not being pulled.
                _lootSince = Time.time;
                if (!_wasPulling)
                {
                    Plugin.Log.LogInfo($"Autopilot loot: {_lootName} caught by the scoop, easing in");
                }
            }
            _wasPulling = pulling;
            // An item neither reached nor pulled within the timeout is ignored for two minutes.
            if (_lootTarget != null && Time.time - _lootSince > Plugin.AutopilotLootTimeout.Value)
            {
                Plugin.Log.LogInfo($"Autopilot loot: gave up on {_lootName}");
                _lootIgnoredUntil[_lootTarget.GetInstanceID()] = Time.time + 120f;
                _lootTarget = null;
            }
            if (_lootTarget == null && Time.time >= _nextLootSearch)
            {
                // Loot searches run at most once a second.
                _nextLootSearch = Time.time + 1f;
                _lootTarget = FindLoot(position, drones, goal);
                if (_lootTarget != null)
                {
                    _lootSince = Time.time;
                    _lootName = _lootTarget.name.Replace("(Clone)", "").Trim();
                }
            }
            if (_lootTarget == null)
            {
                return false;
            }

            Vector3 itemAt = _lootTarget.transform.position;
            Vector3 scoopAt = _attractor!.transform.position;
            Vector3 toItem = itemAt - scoopAt;
            Vector3 flatToItem = Vector3.ProjectOnPlane(toItem, Vector3.up);
            // Approach aims to stop half the scoop range short of the item, at least 10 m.
            float standoff = Mathf.Max(10f, _attractor.MaxRange.Value * 0.5f);
            float distance = toItem.magnitude;
            // Creep keeps the ship moving onto the item and stops within 8 m of it.
            float creep = distance > 8f ? Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value) : 0f;
            float speed = creep;
            if (!pulling)
            {
                float gap = Mathf.Max(0f, distance - standoff);
                // Braking profile plus creep, capped by cruise speed. Example: braking 1 and gap
                // 50 give creep + 10.
                speed = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value),
                    creep + Mathf.Sqrt(2f * Mathf.Max(0.2f, Plugin.AutopilotLootBraking.Value) * gap));
            }
            Vector3 scoopForward = _attractor.transform.forward;
            // Close means pulling or within twice the scoop range, at least 60 m.
            bool close = pulling || distance < Mathf.Max(60f, _attractor.MaxRange.Value * 2f);
            // Lined up when the item lies within about 45 degrees of the scoop axis.
            bool lined = Vector3.Dot(scoopForward, toItem) > 0.7f * distance;
            // Once close and lined up, the ship moves along the scoop axis so the item enters it
            // head on.
            Vector3 heading = pulling || (close && lined)
                ? scoopForward
                : toItem.sqrMagnitude > 0.01f ? toItem.normalized : Vector3.zero;
            velocity = heading * speed;
            velocity.y = Vertical(itemAt.y - scoopAt.y);
            // While pulling within 40 m the turn request is 0, holding the heading.
            if (pulling && distance < 40f)
            {
                facing.x = 0f;
            }
            else if (toItem.magnitude < Mathf.Max(InsideShipRadius, _attractor.MaxRange.Value * 4f))
            {
                Vector3 scoopFlat = Vector3.ProjectOnPlane(_attractor.transform.forward, Vector3.up);
                facing.x = Vector3.SignedAngle(scoopFlat, flatToItem, Vector3.up);
            }
            else
            {
                Vector3 shipFlat = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
                facing.x = Vector3.SignedAngle(shipFlat, Vector3.ProjectOnPlane(velocity, Vector3.up), Vector3.up);
            }
            return true;
        }

        private CarryableObject? FindLoot(Vector3 position, Vector3? drones, Vector3? goal)
        {
            var sector = GameSessionManager.ActiveSector;
            if (sector == null)
            {
                return null;
            }
            float range = Plugin.AutopilotLootRange.Value;
            // With drones alive, items must be within 60% of the drones' maximum range of their
            // centre.
            float droneRange = DroneRelics.MaxRange * 0.6f;
            var shipRoot = ClientGame.Current?.PlayerShip != null
                ? ClientGame.Current.PlayerShip.transform.root : null;
            // Direct length to the goal, the baseline for detour cost.
            float pathLength = goal != null ? Vector3.Distance(position, goal.Value) : 0f;
            // Candidates are scored by distance, rarer items counting as nearer.
            _lootCandidates.Clear();
            foreach (var orbit in sector.GetSectorObjectCategory<CarryableObjectsCategory>().SectorObjects)
            {
                // Items already in the attractor's pull list are left to it.
                if (orbit == null || !IsLoot(orbit) || _attractor!.AttractObjectList.Contains(orbit))
                {
                    continue;
                }
                if (_lootIgnoredUntil.TryGetValue(orbit.GetInstanceID(), out float ignoredUntil)
                    && Time.time < ignoredUntil)
                {
                    continue;
                }
                Vector3 at = orbit.transform.position;
                float distance = Vector3.Distance(at, position);
                if (distance > range)
                {
                    continue;
                }
                // An item far off the way to the current goal is not worth the detour.
                if (goal != null && distance > 250f
                    && distance + Vector3.Distance(at, goal.Value) - pathLength > 250f)
                {
                    // Example: item 400 m away, 900 m from the goal, goal 1000 m away gives a 300
                    // m detour, over 250, so it is skipped.
                    continue;
                }
                if (drones != null && Vector3.Distance(at, drones.Value) > droneRange)
                {
                    continue;
                }
                // Lower score is better: each rarity step counts 150 m nearer. Example: a rarity-4
                // item at 700 m scores 100 and beats a common one at 120 m.
                _lootCandidates.Add((orbit, distance - InsideShipRadius * RarityOf(orbit)));
            }
            _lootCandidates.Sort((a, b) => a.score.CompareTo(b.score));
            // At most 12 accepted items are tested for obstacles per search; items the scoop
            // rejects do not count.
            int screened = 0;
            foreach (var candidate in _lootCandidates)
            {
                var orbit = candidate.item;
                if (screened >= 12)
                {
                    break;
                }
                if (!ScoopAccepts(orbit))
                {
                    continue;
                }
                screened++;
                // Items within the configured clearance of an obstacle are skipped.
                if (ObstacleNear(orbit.transform.position,
                    Plugin.AutopilotLootClearance.Value, shipRoot!, out string blocked))
                {
                    // Logged once per item.
                    if (_lootSkipLogged.Add(orbit.GetInstanceID()))
                    {
                        Plugin.Log.LogInfo($"Autopilot loot: skipping {orbit.name.Replace("(Clone)", "").Trim()} (within {Plugin.AutopilotLootClearance.Value.ToString("0")} m of {blocked})");
                    }
                    continue;
                }
                return orbit;
            }
            return null;
        }

        /// <summary>0 for common through 4 for rare on the game's unlock rarity scale.</summary>
        private static int RarityOf(CarryableObject item)
        {
            try
            {
                // Any failure of the rarity lookup counts as common.
                return Mathf.Clamp((int)ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance.GetRarity(item.assetGuid), 0, 4);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>The scoop's own socket test.</summary>
        private bool ScoopAccepts(CarryableObject item)
        {
            try
            {
                // Calls the attractor's non-public socket test by reflection; if that fails the
                // item is accepted.
                return Traverse.Create(_attractor).Method("AnySocketAccepts", item).GetValue<bool>();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>True while the object floats free: active, not parked and not carried.</summary>
        private static bool IsLoose(CarryableObject item)
        {
            return item != null && item.gameObject.activeInHierarchy
                && item.ParentPlatform == null && item.Carrier == null;
        }

        /// <summary>True once the item has been delivered: no longer loose, parked on the
        /// ship itself, or sitting in one of the scoop's sockets.</summary>
        private bool Secured(CarryableObject item)
        {
            // A null or no longer loose item counts as secured.
            if (item == null || !IsLoose(item))
            {
                return true;
            }
            var ship = ClientGame.Current?.PlayerShip;
            // Parented under the ship counts as aboard.
            if (ship != null && item.transform.IsChildOf(ship.transform.root))
            {
                return true;
            }
            if (_scoop != null && _scoop.CarryablesSockets != null)
            {
                foreach (var socket in _scoop.CarryablesSockets)
                {
                    if (socket != null && socket.Payload == item)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Loose, not aboard, not in a socket and more than 30 m from the attractor. The 30 m rule
        /// is what Loot uses to notice an item being drawn in.
        /// </summary>
        private bool IsLoot(CarryableObject item)
        {
            if (!IsLoose(item))
            {
                return false;
            }
            var ship = ClientGame.Current?.PlayerShip;
            if (ship != null && item.transform.IsChildOf(ship.transform.root))
            {
                return false;
            }
            if (_attractor != null)
            {
                Vector3 gap = item.transform.position - _attractor.transform.position;
                if (gap.sqrMagnitude < 30f * 30f)
                {
                    return false;
                }
            }
            if (_scoop != null && _scoop.CarryablesSockets != null)
            {
                foreach (var socket in _scoop.CarryablesSockets)
                {
                    if (socket != null && socket.Payload == item)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Velocity for a level circle around the objective at the configured orbit radius.
        /// </summary>
        private static Vector3 Orbit(Vector3 position, Vector3 centre, float topSpeed)
        {
            // Radius at least 50 m. The tangent term moves the ship round, the outward term
            // corrects radius, the vertical term holds the centre's height. Example: radius 500 at
            // 300 m adds 50 m/s outward, capped at cruise speed.
            float radius = Mathf.Max(50f, Plugin.AutopilotOrbitRadius.Value);
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            // Directly above or below the centre, world right is used as outward.
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp((radius - distance) * 0.25f, -speed, speed)
                + Vector3.up * Mathf.Clamp(-offset.y * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>
        /// Flies towards the drones once the nearest one is past the restart distance, and stops
        /// following once one is back inside the follow distance.
        /// </summary>
        private Vector3 Follow(Vector3 position, Vector3 drones, float topSpeed)
        {
            // Heads for the drone centre, but distance is measured to the nearest drone.
            Vector3 towards = drones - position;
            float distance = NearestDroneDistance(position);
            float nearEnough = Mathf.Max(50f, Plugin.AutopilotFollowDistance.Value);
            // Hysteresis: follow distance 200 and restart 1.5 start following beyond 300 m and
            // stop inside 200 m.
            float farEnough = nearEnough * Mathf.Max(1.1f, Plugin.AutopilotFollowRestart.Value);
            if (!_following && distance > farEnough)
            {
                _following = true;
            }
            else if (_following && distance < nearEnough)
            {
                _following = false;
            }
            if (!_following)
            {
                return Vector3.zero;
            }
            // Slows as it nears the follow distance: 100 m beyond it gives 30 m/s, capped by
            // cruise speed.
            float speed = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value),
                (distance - nearEnough) * 0.25f + 5f);
            return towards.sqrMagnitude > 1f ? towards.normalized * speed : Vector3.zero;
        }

        private static float NearestDroneDistance(Vector3 position)
        {
            // MaxValue when no drone is alive, which starts following if called.
            float nearest = float.MaxValue;
            foreach (var drone in DroneController.ByBay.Values)
            {
                if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                {
                    nearest = Mathf.Min(nearest, Vector3.Distance(drone.transform.position, position));
                }
            }
            return nearest;
        }

        /// <summary>Average position of the hive's drones; false when none are alive.</summary>
        private static bool TryGetDroneCentre(out Vector3 centre)
        {
            // Drones being destroyed are left out of the average.
            centre = Vector3.zero;
            int count = 0;
            foreach (var drone in DroneController.ByBay.Values)
            {
                if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                {
                    centre += drone.transform.position;
                    count++;
                }
            }
            if (count == 0)
            {
                return false;
            }
            centre /= count;
            return true;
        }

        /// <summary>Sideways push away from enemy projectiles whose closest approach within
        /// eight seconds falls inside the dodge margin; zero when nothing is incoming.</summary>
        private static Vector3 Evade(PlayerControlledShip ship, Vector3 position, Vector3 velocity,
            float rangeScale, float marginScale)
        {
            var sector = ship.Sector;
            if (sector == null || Plugin.AutopilotDodgeRange.Value <= 0f)
            {
                return Vector3.zero;
            }
            Vector3 push = Vector3.zero;
            float range = Plugin.AutopilotDodgeRange.Value * rangeScale;
            foreach (var orbit in sector.OrbitObjects)
            {
                // Only enemy objects that are both spacecraft and projectiles are considered.
                if (!(orbit is SpaceCraft craft) || !(orbit is IProjectile)
                    || !(orbit is ISpaceCraft hostile) || !hostile.IsObjectFromEnemyFaction(ship))
                {
                    continue;
                }
                Vector3 offset = craft.transform.position - position;
                if (offset.sqrMagnitude > range * range)
                {
                    continue;
                }
                // Motion relative to the ship; nearly matched velocities are skipped.
                Vector3 relative = craft.Velocity - velocity;
                float relativeSqr = relative.sqrMagnitude;
                if (relativeSqr < 1f)
                {
                    continue;
                }
                // Time of closest approach. Only projectiles closing within eight seconds count.
                float timeToClosest = -Vector3.Dot(offset, relative) / relativeSqr;
                if (timeToClosest <= 0f || timeToClosest > 8f)
                {
                    continue;
                }
                // Predicted offset at closest approach; beyond the margin it misses.
                Vector3 miss = offset + relative * timeToClosest;
                float margin = Plugin.AutopilotDodgeMargin.Value * marginScale;
                if (miss.magnitude > margin)
                {
                    continue;
                }
                // Push away from the predicted miss point, across the projectile's path.
                Vector3 side = Vector3.ProjectOnPlane(-miss, relative.normalized);
                if (side.sqrMagnitude < 1f)
                {
                    // A dead-centre hit has no offside, so a horizontal perpendicular is used.
                    side = Vector3.Cross(relative.normalized, Vector3.up);
                }
                // Weight rises as impact nears: full within two seconds, half at four.
                push += side.normalized * Mathf.Clamp01(2f / timeToClosest);
            }
            return Vector3.ClampMagnitude(push, 1f);
        }

        /// <summary>Side-steps that change every one to two and a half seconds while enemy
        /// ships aim at or target this ship.</summary>
        private Vector3 Jink(PlayerControlledShip ship, Vector3 position, float rangeScale)
        {
            var sector = ship.Sector;
            float range = Plugin.AutopilotJinkRange.Value * rangeScale;
            if (sector == null || range <= 0f)
            {
                return Vector3.zero;
            }
            // Cosine of the aim cone; the angle is clamped to 1..90 degrees.
            float aimCos = Mathf.Cos(Mathf.Clamp(Plugin.AutopilotJinkAimAngle.Value, 1f, 90f) * Mathf.Deg2Rad);
            Transform shipRoot = ship.transform.root;
            Vector3 away = Vector3.zero;
            int threats = 0;
            foreach (var orbit in sector.OrbitObjects)
            {
                if (orbit == null || !(orbit is ISpaceCraft craft) || !craft.IsObjectFromEnemyFaction(ship)
                    || orbit is IProjectile || orbit is IProximityMine)
                {
                    continue;
                }
                Vector3 fromEnemy = position - orbit.transform.position;
                float distance = fromEnemy.magnitude;
                if (distance > range || distance < 1f)
                {
                    continue;
                }
                if (!_aiCache.TryGetValue(orbit, out var npc))
                {
                    npc = orbit.GetComponentInChildren<NpcAI>();
                    _aiCache[orbit] = npc;
                }
                // Targeting counts when the AI's top aggro target is part of this ship.
                var aggro = npc != null ? npc.HighestAggroEnemy : null;
                bool targetingUs = aggro != null && aggro.transform.root == shipRoot;
                // Aiming counts when the enemy's nose lies within the cone around the line to the
                // ship.
                bool aiming = Vector3.Dot(orbit.transform.forward, fromEnemy / distance) > aimCos;
                if (targetingUs || aiming)
                {
                    threats++;
                    // Nearer threats weigh more: 1/distance with a 50 m floor.
                    away += fromEnemy / distance / Mathf.Max(50f, distance);
                }
            }
            // Cache cleared when large, so destroyed objects do not pile up.
            if (_aiCache.Count > 200)
            {
                _aiCache.Clear();
            }
            _jinkThreats = threats;
            if (threats == 0)
            {
                return Vector3.zero;
            }
            Vector3 threatLine = away.sqrMagnitude > 0f ? away.normalized : Vector3.forward;
            // A new side is rolled every 1 to 2.5 s, or when none is set.
            if (Time.time >= _nextJinkChange || _jinkSide == Vector3.zero)
            {
                _nextJinkChange = Time.time + UnityEngine.Random.Range(1f, 2.5f);
                Vector3 side = Vector3.Cross(Vector3.up, threatLine);
                if (side.sqrMagnitude < 0.01f)
                {
                    side = Vector3.right;
                }
                side.Normalize();
                // The new side flips against the previous one, so successive jinks alternate; a
                // random vertical part adds variety.
                float flip = Vector3.Dot(_jinkSide, side) > 0f ? -1f : 1f;
                _jinkSide = (side * flip + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.6f)).normalized;
            }
            // The jink stays across the threat line so it does not move towards or away from the
            // threats.
            Vector3 step = Vector3.ProjectOnPlane(_jinkSide, threatLine);
            return step.sqrMagnitude > 0.01f ? step.normalized : Vector3.zero;
        }

        /// <summary>
        /// The centre of the active mission markers that are neither aboard nor too close or too
        /// far away. Side missions are left out.
        /// </summary>
        private void RefreshObjective(PlayerControlledShip ship)
        {
            // Clears the centre and marker set, then rebuilds the fly-to point and plan before the
            // average.
            _missionTargets.Clear();
            _objectiveCentre = null;
            RefreshFlyTo(ship);
            RefreshPlan(ship);
            var missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null)
            {
                return;
            }
            Vector3 position = ship.transform.position;
            Vector3 sum = Vector3.zero;
            int count = 0;
            List<Transform>? markers = null;
            foreach (var mission in missions)
            {
                // Side missions never set the main objective.
                if (ReconSweep.IsSideMission(mission))
                {
                    continue;
                }
                foreach (var state in mission.BehaviourStates)
                {
                    if (state.Phase != MissionPhase.Active || state.Behaviour == null)
                    {
                        continue;
                    }
                    // The marker list is reused across calls via ref.
                    if (state.Behaviour.TryGetTransformsForMarkers(ref markers))
                    {
                        foreach (var marker in markers)
                        {
                            // Markers on this ship, nearer than InsideShipRadius or beyond
                            // MaxObjectiveDistance, are left out.
                            if (marker == null || marker.IsChildOf(ship.transform.root))
                            {
                                continue;
                            }
                            float distance = Vector3.Distance(marker.position, position);
                            if (distance < InsideShipRadius || distance > MaxObjectiveDistance)
                            {
                                continue;
                            }
                            _missionTargets.Add(marker);
                            sum += marker.position;
                            count++;
                        }
                    }
                }
            }
            if (count > 0)
            {
                // Plain average of all qualifying markers across all main missions.
                _objectiveCentre = sum / count;
            }
        }

        /// <summary>
        /// The nearest point a Fly To step is waiting on: the targets of a FlyToPoint behaviour,
        /// or the markers of a step whose objective text asks to fly somewhere.
        /// </summary>
        private void RefreshFlyTo(PlayerControlledShip ship)
        {
            // Null unless an active step yields a point within MaxObjectiveDistance.
            _flyToPoint = null;
            var missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null)
            {
                return;
            }
            Vector3 position = ship.transform.position;
            float bestDistance = float.MaxValue;
            List<Transform>? markers = null;
            foreach (var mission in missions)
            {
                if (ReconSweep.IsSideMission(mission))
                {
                    continue;
                }
                foreach (var state in mission.BehaviourStates)
                {
                    if (state.Phase != MissionPhase.Active || state.Behaviour == null)
                    {
                        continue;
                    }
                    var points = new List<Vector3>();
                    float distanceRequired;
                    // FlyToPoint fields are read by reflection; destroyed targets are skipped.
                    if (state.Behaviour is FlyToPoint)
                    {
                        distanceRequired = Traverse.Create(state.Behaviour).Field("distanceRequired")
                            .GetValue<float>();
                        var targets = Traverse.Create(state.Behaviour).Field("_targetObjects")
                            .GetValue<List<IOrbitObject>>();
                        if (targets != null)
                        {
                            points.AddRange(targets
                                .Where(o => o != null && !o.IsDestroyed)
                                .Select(o => o.WorldPosition));
                        }
                    }
                    else
                    {
                        string text = SafeObjectiveText(state.Behaviour).ToLowerInvariant();
                        // Other steps count only when their text has a fly-to phrase and they have
                        // markers.
                        if (!FlyToWords.Any(word => text.Contains(word))
                            || !state.Behaviour.TryGetTransformsForMarkers(ref markers))
                        {
                            continue;
                        }
                        // Non-FlyToPoint steps use the configured approach distance.
                        distanceRequired = Plugin.AutopilotApproachDistance.Value;
                        points.AddRange(markers
                            .Where(t => t != null && !t.IsChildOf(ship.transform.root))
                            .Select(t => t.position));
                    }
                    foreach (var point in points)
                    {
                        float distance = Vector3.Distance(point, position);
                        // Nearest point across all missions wins, with its own distance and text.
                        if (distance < bestDistance && distance < MaxObjectiveDistance)
                        {
                            bestDistance = distance;
                            _flyToPoint = point;
                            _flyToDistance = Mathf.Max(20f, distanceRequired);
                            _flyToText = StripTags(SafeObjectiveText(state.Behaviour));
                        }
                    }
                }
            }
        }

        /// <summary>The behaviour's player-facing sentence; any exception means no sentence.</summary>
        private static string SafeObjectiveText(MissionBehaviour behaviour)
        {
            try
            {
                // Null text reads as empty, as does any exception.
                return behaviour.ObjectiveText ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string StripTags(string text)
        {
            // Drops every angle-bracket tag, such as rich-text colour tags, leaving plain text.
            return Regex.Replace(text ?? string.Empty, "<[^>]+>", string.Empty);
        }

        /// <summary>Flies towards the objective point and settles inside the approach distance.</summary>
        private Vector3 FlyTo(Vector3 position, float topSpeed)
        {
            // Settles at 60% of the required distance. Example: required 100 gives target 60; at
            // 300 m, speed min(mission speed, sqrt(6*240) ≈ 37.9).
            Vector3 towards = _flyToPoint!.Value - position;
            float target = _flyToDistance * 0.6f;
            float stopping = Mathf.Max(0f, towards.magnitude - target);
            float speed = Mathf.Min(MissionSpeed(topSpeed, towards.magnitude), Mathf.Sqrt(6f * stopping));
            // Within 1 m of the settle distance the ship holds still.
            if (stopping <= 1f)
            {
                return Vector3.zero;
            }
            return towards.normalized * speed;
        }

        /// <summary>True when a marker sits on a structure rather than on a ship.</summary>
        private static bool MarkerOnStructure(List<Transform> markers, Transform shipRoot)
        {
            // A marker counts as on a structure when it has no OrbitObject parent, its parent is
            // not a spacecraft, or the type name contains Platform.
            foreach (var marker in markers)
            {
                if (marker == null || marker.IsChildOf(shipRoot))
                {
                    continue;
                }
                var orbit = marker.GetComponentInParent<OrbitObject>();
                if (orbit == null || !(orbit is ISpaceCraft) || orbit.GetType().Name.Contains("Platform"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works out the EVA, defend and attack points of the active mission steps. The EVA point
        /// stays while its step is still active, the ship is in the same sector and the point is
        /// within reach; losing it clears the parking state.
        /// </summary>
        private void RefreshPlan(PlayerControlledShip ship)
        {
            // The previous EVA point is saved, because a step's markers can disappear while it is
            // still being done.
            var stickyPoint = _evaPoint;
            var stickyState = _evaState;
            _evaPoint = _defendPoint = _attackPoint = null;
            _evaState = null;
            try
            {
                RefreshPlanSteps(ship);
                // The old point wins over a fresh one while its state is active, the sector is the
                // same and it is within reach.
                if (stickyPoint != null && stickyState != null
                    && stickyState.Phase == MissionPhase.Active
                    && ship.Sector == _evaSector
                    && Vector3.Distance(stickyPoint.Value, ship.transform.position) < MaxObjectiveDistance)
                {
                    _evaPoint = stickyPoint;
                    _evaState = stickyState;
                }
                // The sector is recorded only for a newly chosen point.
                if (_evaPoint.HasValue && _evaPoint != stickyPoint)
                {
                    _evaSector = ship.Sector;
                }
            }
            finally
            {
                // Runs even if the step scan throws, so parking state is cleared whenever the
                // point is lost.
                if (stickyPoint.HasValue && !_evaPoint.HasValue)
                {
                    _parked = false;
                    _parkFacing = null;
                    _parkSpot = null;
                }
            }
        }

        /// <summary>
        /// Fills the attack, EVA and defend points from active, visible main-mission steps. Earlier
        /// missions and steps win each slot, except that a nearer enemy replaces the attack point.
        /// </summary>
        private void RefreshPlanSteps(PlayerControlledShip ship)
        {
            var missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null)
            {
                return;
            }
            Vector3 position = ship.transform.position;
            Transform shipRoot = ship.transform.root;
            List<Transform>? markers = null;
            foreach (var mission in missions)
            {
                if (ReconSweep.IsSideMission(mission))
                {
                    continue;
                }
                foreach (var state in mission.BehaviourStates)
                {
                    var behaviour = state.Behaviour;
                    if (state.Phase != MissionPhase.Active || behaviour == null
                        || behaviour.IsHidden
                        || !behaviour.TryGetTransformsForMarkers(ref markers))
                    {
                        continue;
                    }
                    Vector3? nearest = null;
                    float nearestDistance = float.MaxValue;
                    // Nearest marker between InsideShipRadius and MaxObjectiveDistance.
                    foreach (var marker in markers)
                    {
                        if (marker == null || marker.IsChildOf(shipRoot))
                        {
                            continue;
                        }
                        float distance = Vector3.Distance(marker.position, position);
                        if (distance < InsideShipRadius || distance > MaxObjectiveDistance
                            || distance >= nearestDistance)
                        {
                            continue;
                        }
                        nearestDistance = distance;
                        nearest = marker.position;
                    }
                    if (!nearest.HasValue)
                    {
                        continue;
                    }
                    string text = StripTags(SafeObjectiveText(behaviour));

                    // A marker on an enemy makes the step an attack on the nearest such enemy.
                    OrbitObject? enemy = null;
                    float enemyDistance = float.MaxValue;
                    // Enemy check covers all of the step's markers, checked only against
                    // MaxObjectiveDistance.
                    foreach (var marker in markers)
                    {
                        var orbit = marker != null ? marker.GetComponentInParent<OrbitObject>() : null;
                        if (orbit != null && orbit.Valid() && IsEnemy(ship, orbit))
                        {
                            float distance = Vector3.Distance(orbit.WorldPosition, position);
                            if (distance < enemyDistance && distance < MaxObjectiveDistance)
                            {
                                enemyDistance = distance;
                                enemy = orbit;
                            }
                        }
                    }
                    // An enemy step skips the remaining step checks.
                    if (enemy != null
                        && (!_attackPoint.HasValue || enemyDistance < Vector3.Distance(_attackPoint.Value, position)))
                    {
                        _attackPoint = enemy.WorldPosition;
                        _planText = text + " - " + enemy.name.Replace("(Clone)", "").Trim();
                        continue;
                    }

                    // Steps that need a player outside become the EVA point.
                    if (behaviour is PickupCarryableObject || behaviour is InsertCarryable
                        || behaviour is InteractionEventObjective || behaviour is OpenDoor
                        || behaviour is PlayerZoneState || behaviour is PlayerCharacterState)
                    {
                        if (!_evaPoint.HasValue)
                        {
                            _evaPoint = nearest;
                            _evaText = text;
                            _evaState = state;
                        }
                    }
                    else if (behaviour is DefendOrbitObject)
                    {
                        if (!_defendPoint.HasValue)
                        {
                            _defendPoint = nearest;
                            _planText = text;
                        }
                    }
                    else if (behaviour is DestroyOrbitObject || behaviour is DestroyAllOrbitObject
                        || behaviour is DestroyAllFactionOrbitObjects)
                    {
                        if (!_attackPoint.HasValue)
                        {
                            _attackPoint = nearest;
                            // Defend text takes precedence over attack text.
                            if (!_defendPoint.HasValue)
                            {
                                _planText = text;
                            }
                        }
                    }
                    else if (!(behaviour is FlyToPoint) && !_evaPoint.HasValue
                        && MarkerOnStructure(markers, shipRoot))
                    {
                        _evaPoint = nearest;
                        _evaText = text;
                        _evaState = state;
                    }
                }
            }
        }

        /// <summary>
        /// Flies to a parking spot beside the EVA objective and holds still there with the
        /// stern towards the objective. <paramref name="turn"/> is NaN when no turn is wanted.
        /// </summary>
        private Vector3 ParkForEva(PlayerControlledShip ship, Vector3 position, float topSpeed, out float turn)
        {
            // Park distance at least 30 m.
            Vector3 target = _evaPoint!.Value;
            float park = Mathf.Max(30f, Plugin.AutopilotEvaParkDistance.Value);
            // Recomputed when the objective moved more than 5 m since the spot was chosen.
            if (!_parkSpot.HasValue || (_parkSpotFor - target).sqrMagnitude > 25f)
            {
                _parkSpot = ChooseParkSpot(ship, position, target, park);
                _parkSpotFor = target;
            }
            Vector3 spot = _parkSpot.Value;
            float fromObjective = Vector3.Distance(position, target);
            Vector3 toObjective = Vector3.ProjectOnPlane(target - position, Vector3.up);
            Vector3 stern = -Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
            turn = float.NaN;
            float fromSpot = Vector3.Distance(position, spot);
            // Speed is read from the ship's platform; without one it counts as 0.
            float shipSpeed = ship.Platform != null ? ship.Platform.Velocity.magnitude : 0f;
            // Hysteresis: parking needs under 30 m and 4 m/s, leaving needs over 120 m, so drift
            // does not restart the approach.
            bool parked = _parked ? fromSpot < 120f : fromSpot < 30f && shipSpeed < 4f;
            if (parked != _parked)
            {
                _parked = parked;
                _parkFacing = null;
                Plugin.Log.LogInfo(parked
                    ? $"Autopilot: parked {fromObjective:0} m from the EVA objective"
                    : "Autopilot: heading in to park for the EVA step");
            }
            // Parked: holds position and turns the stern towards the objective direction fixed
            // when parking began.
            if (parked)
            {
                if (!_parkFacing.HasValue)
                {
                    _parkFacing = toObjective.magnitude > 5f ? toObjective.normalized : -stern.normalized;
                }
                turn = Vector3.SignedAngle(stern, _parkFacing.Value, Vector3.up);
                return Vector3.zero;
            }
            Vector3 toSpot = spot - position;
            float distance = toSpot.magnitude;
            if (Plugin.VerboseAutopilotLog.Value && Time.time >= _nextParkLog)
            {
                _nextParkLog = Time.time + 2f;
                Plugin.Log.LogInfo($"Autopilot parking: {distance:0} m to the spot ({Vector3.ProjectOnPlane(toSpot, Vector3.up).magnitude:0} m across, {toSpot.y:0} m up/down), "
                    + $"{fromObjective:0} m from the objective, {shipSpeed:0.0} m/s (wants {_parkSpeedLimit:0})"
                    + (_avoiding ? ", steering around " + _avoidingWhat : "")
                    + (_dodging ? ", dodging fire" : ""));
            }
            // Square-root braking, then bands. Example: 150 m out gives sqrt(180)+0.5 ≈ 13.9, cut
            // to 8 m/s.
            float pace = Mathf.Min(topSpeed, Mathf.Sqrt(1.2f * distance) + 0.5f);
            pace = Mathf.Min(pace, distance < 60f ? 3f : distance < 200f ? 8f : distance < 600f ? 12f : pace);
            // Stored so Steer caps the velocity after avoidance.
            _parkSpeedLimit = pace;
            // Within 120 m the stern turns towards the objective.
            if (distance < 120f && toObjective.magnitude > 20f)
            {
                turn = Vector3.SignedAngle(stern, toObjective, Vector3.up);
            }
            return toSpot / distance * pace;
        }

        /// <summary>How far the structures around a point reach out along <paramref name="side"/>
        /// at the parking height, measured on their combined bounds.</summary>
        private static float StructureReach(Vector3 target, Vector3 level, Vector3 side,
            Transform shipRoot, out string what)
        {
            // Combines the collider bounds of all structures within InsideShipRadius of the target
            // and walks out along the side in 5 m steps to the first point outside. Example:
            // bounds reaching 47 m return 50; still inside at 600 returns 600.
            what = "nothing";
            int hits = Physics.OverlapSphereNonAlloc(target, InsideShipRadius, NearColliders,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Colliders are grouped by owning object or root so whole structures are measured.
            var structures = new HashSet<Transform>();
            for (int i = 0; i < hits; i++)
            {
                var hit = NearColliders[i];
                if (hit != null && !IsHugeVolume(hit) && IsObstacle(hit, shipRoot, out string obstacle))
                {
                    var orbit = hit.GetComponentInParent<OrbitObject>();
                    structures.Add(orbit != null ? orbit.transform : hit.transform.root);
                    what = obstacle;
                }
            }
            bool any = false;
            Bounds bounds = default;
            foreach (var structure in structures)
            {
                foreach (var part in structure.GetComponentsInChildren<Collider>())
                {
                    if (part.isTrigger || !part.enabled || IsHugeVolume(part))
                    {
                        continue;
                    }
                    if (any)
                    {
                        bounds.Encapsulate(part.bounds);
                    }
                    else
                    {
                        bounds = part.bounds;
                        any = true;
                    }
                }
            }
            if (!any)
            {
                return 0f;
            }
            Vector3 start = new Vector3(target.x, level.y, target.z);
            float reach = 0f;
            for (float step = 0f; step <= 600f; step += 5f)
            {
                reach = step;
                if (!bounds.Contains(start + side * step))
                {
                    break;
                }
            }
            return reach;
        }

        /// <summary>A parking spot on the ship's side of the EVA objective, far enough out to clear
        /// whatever the objective is built into.</summary>
        private Vector3 ChooseParkSpot(PlayerControlledShip ship, Vector3 position, Vector3 target, float park)
        {
            // Side from objective to ship; if the ship sits right over it, the backward direction
            // is used.
            Vector3 side = Vector3.ProjectOnPlane(position - target, Vector3.up);
            side = side.sqrMagnitude > 1f
                ? side.normalized
                : -Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            // Park height above the objective, never below.
            Vector3 level = target + Vector3.up * Mathf.Max(0f, Plugin.AutopilotEvaParkHeight.Value);
            float reach = 0f;
            string what = "nothing";
            Transform shipRoot = ship.transform.root;
            // Cast inwards from 600 m out towards the objective: the nearest obstacle marks how
            // far structure reaches. Example: hit at 520 gives reach 80.
            int hits = Physics.SphereCastNonAlloc(level + side * 600f, 15f, -side, AvoidHits, 600f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearestHit = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                var hit = AvoidHits[i];
                if (hit.distance <= 0f || IsHugeVolume(hit.collider) || hit.distance >= nearestHit)
                {
                    continue;
                }
                if (IsObstacle(hit.collider, shipRoot, out string obstacle))
                {
                    nearestHit = hit.distance;
                    what = obstacle;
                }
            }
            if (nearestHit < 600f)
            {
                reach = 600f - nearestHit;
            }
            // The bounding box may reach further than the cast.
            float boxReach = StructureReach(target, level, side, shipRoot, out string boxWhat);
            if (boxReach > reach)
            {
                reach = boxReach;
                what = boxWhat + " (box)";
            }
            // 60% of the park distance or reach plus clearance, whichever is larger, clamped to
            // 30..600. Example: park 200, reach 80, clearance 40 give 120.
            float distance = Mathf.Clamp(Mathf.Max(park * 0.6f, reach + Plugin.AutopilotEvaClearance.Value), 30f, 600f);
            Plugin.Log.LogInfo($"Autopilot: EVA parking spot {distance:0} m out on the ship's side ({what} reaches {reach:0} m), {Plugin.AutopilotEvaParkHeight.Value:0} m up");
            return level + side * distance;
        }

        /// <summary>Full speed while far away, the configured cruise fraction when close.</summary>
        private static float MissionSpeed(float topSpeed, float distance)
        {
            // Beyond the full-thrust distance the full top speed is used.
            if (distance > Plugin.AutopilotFullThrustDistance.Value)
            {
                return topSpeed;
            }
            return topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
        }

        /// <summary>Closes in at full speed from afar, then circles the point at the radius.</summary>
        private static Vector3 OrbitAt(Vector3 position, Vector3 centre, float topSpeed, float radius)
        {
            // Radius at least 100 m.
            radius = Mathf.Max(100f, radius);
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            // Far outside the radius the ship heads straight in at top speed, correcting height at
            // up to 30% of it.
            if (distance - radius > Plugin.AutopilotFullThrustDistance.Value)
            {
                return -outward * topSpeed
                    + Vector3.up * Mathf.Clamp(-offset.y * 0.25f, -topSpeed * 0.3f, topSpeed * 0.3f);
            }
            // Near the circle: 80% of cruise speed, with a stronger radial gain of 0.4 than Orbit.
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value) * 0.8f;
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp((radius - distance) * 0.4f, -speed * 1.2f, speed * 1.2f)
                + Vector3.up * Mathf.Clamp(-offset.y * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>True while any player is out in space.</summary>
        private static bool CrewOutside(PlayerControlledShip ship)
        {
            // Any player in space counts, not just this ship's crew.
            var players = ClientGame.Current?.Players;
            if (players == null)
            {
                return false;
            }
            foreach (var player in players)
            {
                if (player != null && player.IsInSpace)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The area worth staying in: mission markers and nearby objects, weighted
        /// towards the mission and enemies.</summary>
        private void RefreshArea(PlayerControlledShip ship)
        {
            // Weights: mission markers 3, enemies 2, other objects 1, within the configured range.
            // Drones, loot, projectiles, mines and players are excluded.
            var sector = ship.Sector;
            Vector3 position = ship.transform.position;
            float range = Plugin.AutopilotAreaRange.Value;
            if (sector == null || range <= 0f)
            {
                _areaCentre = null;
                return;
            }
            var points = new List<(Vector3 point, float weight)>();
            foreach (var marker in _missionTargets)
            {
                if (marker != null)
                {
                    points.Add((marker.position, 3f));
                }
            }
            foreach (var orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || orbit == ship
                    || orbit is CarryableObject || orbit is IProjectile || orbit is IProximityMine
                    || DroneController.IsDrone(orbit) || orbit is CG.Game.Player.Player
                    || Vector3.Distance(orbit.WorldPosition, position) > range)
                {
                    continue;
                }
                points.Add((orbit.WorldPosition, IsEnemy(ship, orbit) ? 2f : 1f));
            }
            if (points.Count == 0)
            {
                _areaCentre = null;
                return;
            }
            Vector3 sum = Vector3.zero;
            float totalWeight = 0f;
            foreach (var (point, weight) in points)
            {
                sum += point * weight;
                totalWeight += weight;
            }
            // Weighted centre of all points.
            Vector3 centre = sum / totalWeight;
            float spread = 0f;
            foreach (var (point, weight) in points)
            {
                spread += Vector3.Distance(point, centre) * weight;
            }
            // Radius is 1.3 times the weighted mean distance, clamped. Example: mean 500 gives
            // 650, raised to 800.
            _areaRadius = Mathf.Clamp(spread / totalWeight * 1.3f, 800f, 3000f);
            // A centre shift of more than 300 m discards the roam point so wandering follows the
            // new area.
            if (!_areaCentre.HasValue || Vector3.Distance(_areaCentre.Value, centre) > 300f)
            {
                _roamPoint = null;
            }
            _areaCentre = centre;
        }

        /// <summary>Vertical speed towards a height difference, capped below the ship's climb rate.</summary>
        private float Vertical(float dy)
        {
            // Under 2 m: half the difference. Beyond: sqrt(3*height), capped at 95% of max climb.
            // Example: 50 m gives 12.2, cut to 9.5 if the climb limit is 10.
            float height = Mathf.Abs(dy);
            if (height < 2f)
            {
                return dy * 0.5f;
            }
            return Mathf.Sign(dy) * Mathf.Min(_maxClimb * 0.95f, Mathf.Sqrt(3f * height));
        }

        /// <summary>Wanders between random points inside the area at half the cruise speed.</summary>
        private Vector3 Roam(Vector3 position, float topSpeed)
        {
            // Without an area the ship holds still.
            if (!_areaCentre.HasValue)
            {
                return Vector3.zero;
            }
            // New point when none, within 200 m, or after 90 s on the same one.
            if (!_roamPoint.HasValue || Vector3.Distance(position, _roamPoint.Value) < 200f
                || Time.time - _roamSince > 90f)
            {
                // Within 60% of the area radius and 100 m above or below the centre.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * _areaRadius * 0.6f;
                _roamPoint = _areaCentre.Value + new Vector3(offset.x, UnityEngine.Random.Range(-100f, 100f), offset.y);
                _roamSince = Time.time;
            }
            Vector3 towards = _roamPoint.Value - position;
            Vector3 flat = Vector3.ProjectOnPlane(towards, Vector3.up);
            // Half cruise speed, slowing near the point.
            float speed = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value) * 0.5f,
                flat.magnitude * 0.2f + 5f);
            return (flat.sqrMagnitude > 1f ? flat.normalized * speed : Vector3.zero)
                + Vector3.up * Vertical(towards.y);
        }

        /// <summary>Flies away from nearby enemies and their projectiles, boosting when one is
        /// close and the nose already points away.</summary>
        private Vector3 Retreat(PlayerControlledShip ship, Vector3 position, float topSpeed, out bool threatened)
        {
            // Sums repulsion from enemies and projectiles nearby and flies directly away at top
            // speed.
            threatened = false;
            var sector = ship.Sector;
            if (sector == null)
            {
                return Vector3.zero;
            }
            float range = Plugin.AutopilotRetreatRange.Value;
            float safe = Plugin.AutopilotSafeDistance.Value;
            Vector3 push = Vector3.zero;
            _retreatNearest = float.MaxValue;
            foreach (var orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || DroneController.IsDrone(orbit))
                {
                    continue;
                }
                if (!(orbit is ISpaceCraft craft) || !craft.IsObjectFromEnemyFaction(ship)
                    || orbit is IProximityMine)
                {
                    continue;
                }
                Vector3 away = position - orbit.WorldPosition;
                float distance = Mathf.Max(1f, away.magnitude);
                bool projectile = orbit is IProjectile;
                // Projectiles count within 1500 m whatever the retreat range.
                if (distance > (projectile ? 1500f : range))
                {
                    continue;
                }
                // Threatened by any enemy inside the safe distance or any projectile in range.
                if (distance < safe || projectile)
                {
                    threatened = true;
                }
                if (!projectile)
                {
                    _retreatNearest = Mathf.Min(_retreatNearest, distance);
                }
                // Projectiles weigh 3. Craft weigh 1 plus max hit points over 2500, capped at 3.
                // Push falls off with distance. Example: 5000 HP at 500 m gives 3*2 = 6.
                float weight = projectile
                    ? 3f
                    : 1f + (orbit is SpaceCraft spaceCraft ? Mathf.Min(spaceCraft.MaxHitPoints.Value, 5000f) / 2500f : 0f);
                push += away / distance * weight * (1000f / distance);
            }
            // No threat means zero velocity, which Steer reports as SafeHold.
            if (!threatened || push.sqrMagnitude < 1e-06f)
            {
                return Vector3.zero;
            }
            // Vertical push halved to keep the retreat mostly level.
            push.y *= 0.5f;
            Vector3 direction = push.normalized;
            // Boosts when an enemy is inside the boost distance and the nose is within 40 degrees
            // of the escape direction, at most every two seconds.
            if (_retreatNearest < Plugin.AutopilotEscapeBoostDistance.Value && Time.time >= _nextEscapeBoost
                && Vector3.Angle(ship.transform.forward, direction) < 40f)
            {
                _nextEscapeBoost = Time.time + 2f;
                TryBoost(ship, $"escaping an enemy {_retreatNearest:0} m away");
            }
            return direction * topSpeed;
        }

        /// <summary>Fires a readied thruster booster when the helm is powered.</summary>
        private bool TryBoost(PlayerControlledShip ship, string reason)
        {
            // Off when boosting is disabled or the ship has no transform.
            if (!Plugin.AutopilotUseBoost.Value || ship.Transform == null)
            {
                return false;
            }
            var boosters = ship.Transform.GetComponent<ThrusterBoosterController>();
            var helm = ship.GetModule<Helm>();
            // Needs a powered helm, boosters fitted and one readied.
            if (boosters == null || helm == null || !helm.IsPowered || boosters.ThrusterBoosters.Count == 0
                || boosters.GetReadiedBooster(out int _) == null)
            {
                return false;
            }
            // Raises the controller's local trigger with the first booster's duration; true
            // reports the attempt.
            boosters.OnBoosterTriggeredLocal?.Invoke(boosters.ThrusterBoosters[0].Duration.Value);
            Plugin.Log.LogInfo("Autopilot: thruster boost (" + reason + ")");
            Chat("Void Hive Mind: boosting (" + reason + ")");
            return true;
        }

        /// <summary>Sidesteps a sniper lock or a bombing run for four seconds, boosting once the
        /// nose points along the dodge.</summary>
        private bool BigAttackDodge(PlayerControlledShip ship, Vector3 position, float topSpeed, out Vector3 velocity)
        {
            // Threat checks every 0.3 s. A new dodge starts only after the last ends; the side
            // chosen is the one the nose already leans towards.
            velocity = Vector3.zero;
            if (Time.time >= _bigThreatCheck)
            {
                _bigThreatCheck = Time.time + 0.3f;
                if (FindBigThreat(ship, position, out Vector3 line, out string what) && Time.time >= _dodgeUntil)
                {
                    _bigThreatLine = line;
                    _bigThreatName = what;
                    Vector3 side = Vector3.Cross(Vector3.up, line);
                    side = side.sqrMagnitude < 0.01f ? Vector3.right : side.normalized;
                    _dodgeSide = Vector3.Dot(ship.transform.forward, side) >= 0f ? side : -side;
                    _dodgeUntil = Time.time + 4f;
                    _boostedThisDodge = false;
                    Plugin.Log.LogInfo("Autopilot: dodging a big attack (" + what + ")");
                }
            }
            // Four seconds of full-speed sidestep per threat.
            if (Time.time >= _dodgeUntil)
            {
                return false;
            }
            velocity = _dodgeSide * topSpeed;
            // Boosts once per dodge, when the flattened nose is within 35 degrees of the dodge
            // side.
            if (!_boostedThisDodge
                && Vector3.Angle(Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up), _dodgeSide) < 35f)
            {
                _boostedThisDodge = TryBoost(ship, "dodging " + _bigThreatName) || _boostedThisDodge;
            }
            return true;
        }

        /// <summary>
        /// Returns the first threat in sector order, not the nearest.
        /// </summary>
        private bool FindBigThreat(PlayerControlledShip ship, Vector3 position, out Vector3 line, out string what)
        {
            line = Vector3.zero;
            what = "";
            var sector = ship.Sector;
            if (sector == null)
            {
                return false;
            }
            Transform shipRoot = ship.transform.root;
            foreach (var orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || !IsEnemy(ship, orbit))
                {
                    continue;
                }
                Vector3 fromEnemy = position - orbit.WorldPosition;
                float distance = fromEnemy.magnitude;
                if (distance < 1f || distance > 4000f)
                {
                    continue;
                }
                if (!_aiCache.TryGetValue(orbit, out var npc))
                {
                    npc = orbit.GetComponentInChildren<NpcAI>();
                    _aiCache[orbit] = npc;
                }
                bool sniping = false;
                // Sniper threat: an enemy AI in its aim or shoot step whose target is part of this
                // ship.
                if (npc != null && npc.ActiveBehaviour is BehSniperAttack sniper
                    && (sniper.ActiveBehaviourStep == BehSniperAttack.SniperAttackStep.Aim
                        || sniper.ActiveBehaviourStep == BehSniperAttack.SniperAttackStep.Shoot)
                    && sniper.Target != null)
                {
                    sniping = sniper.Target.transform.root == shipRoot;
                }
                // Bomber threat: name contains Bomber, within 1500 m, nose within about 32 degrees
                // of the ship.
                bool bombing = !sniping && distance < 1500f
                    && orbit.name.IndexOf("Bomber", StringComparison.OrdinalIgnoreCase) >= 0
                    && Vector3.Dot(orbit.transform.forward, fromEnemy / distance) > 0.85f;
                if (sniping || bombing)
                {
                    line = fromEnemy / distance;
                    what = orbit.name.Replace("(Clone)", "").Trim() + " " + (sniping ? "sniper lock" : "bombing run");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Boosts towards drones that are far off, straight ahead and with a clear way.</summary>
        private void CatchUpBoost(PlayerControlledShip ship, Vector3 position, Vector3 drones)
        {
            // Skipped while avoiding obstacles; checked once a second.
            if (Time.time < _nextCatchUpCheck || _avoiding)
            {
                return;
            }
            _nextCatchUpCheck = Time.time + 1f;
            Vector3 towards = drones - position;
            float distance = towards.magnitude;
            // Twice the restart distance. Example: follow 200 and restart 1.5 give 600 m.
            float farOff = Mathf.Max(50f, Plugin.AutopilotFollowDistance.Value)
                * Mathf.Max(1.1f, Plugin.AutopilotFollowRestart.Value) * 2f;
            // The nose must be within 20 degrees of the drones.
            if (distance < farOff || Vector3.Angle(ship.transform.forward, towards) > 20f)
            {
                return;
            }
            float radius = Plugin.AutopilotAvoidRadius.Value * 1.5f;
            // Clear path at 1.5x avoid radius (at least 30 m) up to 1500 m or the drone distance.
            if (Blocked(position, towards / distance, Mathf.Max(30f, radius), Mathf.Min(1500f, distance),
                ship.transform.root, out _))
            {
                return;
            }
            TryBoost(ship, "catching up with the drones");
        }

        /// <summary>The boss of the sector: an enemy named as one, or the toughest enemy when the
        /// sector objective is a boss fight. Checked every two seconds.</summary>
        private OrbitObject? FindBoss(PlayerControlledShip ship, Vector3 position)
        {
            // A non-positive max orbit turns boss handling off.
            if (Plugin.AutopilotBossOrbitMax.Value <= 0f)
            {
                return null;
            }
            // Between checks the cached boss is reused unless it became invalid, which forces a
            // recheck.
            if (Time.time < _nextBossCheck && (_boss == null || _boss.Valid()))
            {
                return _boss != null && _boss.Valid() ? _boss : null;
            }
            _nextBossCheck = Time.time + 2f;
            OrbitObject? found = null;
            var sector = ship.Sector;
            if (sector != null)
            {
                // Boss sector when the sector objective's asset name contains Boss.
                bool bossSector = (sector.SectorObjective?.Objective?.Asset != null
                    ? sector.SectorObjective.Objective.Asset.name : "")
                    .IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;
                float namedHitPoints = -1f;
                float toughestHitPoints = -1f;
                OrbitObject? named = null;
                OrbitObject? toughest = null;
                foreach (var orbit in sector.OrbitObjects)
                {
                    if (orbit == null || !orbit.Valid() || !IsEnemy(ship, orbit))
                    {
                        continue;
                    }
                    if (!(orbit is SpaceCraft craft) || craft.IsBeingDestroyed
                        || Vector3.Distance(orbit.WorldPosition, position) > MaxObjectiveDistance)
                    {
                        continue;
                    }
                    float hitPoints = craft.MaxHitPoints.Value;
                    if (orbit.name.IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0 && hitPoints > namedHitPoints)
                    {
                        namedHitPoints = hitPoints;
                        named = orbit;
                    }
                    if (hitPoints > toughestHitPoints)
                    {
                        toughestHitPoints = hitPoints;
                        toughest = orbit;
                    }
                }
                // A named boss wins; otherwise the toughest enemy is taken only in a boss sector.
                found = named != null ? named : bossSector ? toughest : null;
            }
            // Logged only when the boss changes.
            if (found != _boss)
            {
                if (found != null)
                {
                    _bossName = found.name.Replace("(Clone)", "").Trim();
                    Plugin.Log.LogInfo($"Autopilot: boss {_bossName} found, orbiting at {Plugin.AutopilotBossOrbitMin.Value:0}-{Plugin.AutopilotBossOrbitMax.Value:0} m");
                }
                else if (_boss != null)
                {
                    Plugin.Log.LogInfo("Autopilot: boss " + _bossName + " gone");
                }
                _boss = found;
            }
            return _boss;
        }

        /// <summary>Circles the boss inside the configured band, correcting harder when outside it.</summary>
        private static Vector3 BossOrbit(Vector3 position, Vector3 centre, float topSpeed)
        {
            // Band midpoint target. Example: 400..800 gives 600; at 300 m the outside gain 0.6
            // gives 180, capped at 1.2x cruise speed.
            float inner = Plugin.AutopilotBossOrbitMin.Value;
            // Band at least 10 m wide.
            float outer = Mathf.Max(inner + 10f, Plugin.AutopilotBossOrbitMax.Value);
            float middle = (inner + outer) * 0.5f;
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
            float gap = middle - distance;
            float gain = distance < inner || distance > outer ? 0.6f : 0.25f;
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp(gap * gain, -speed * 1.2f, speed * 1.2f)
                + Vector3.up * Mathf.Clamp(-offset.y * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>
        /// Obstacle avoidance: probes the wanted course and the current motion, and when either
        /// is blocked picks the best clear direction and turns towards it gradually. Blocked
        /// spots are remembered for a few seconds.
        /// </summary>
        private Vector3 Avoid(PlayerControlledShip ship, Vector3 position, Vector3 desired, Vector3 velocity,
            float goalDistance, Vector3 maxVelocity, float radiusScale = 1f)
        {
            // Radius 0 or less disables avoidance.
            float radius = Plugin.AutopilotAvoidRadius.Value * radiusScale;
            // Lookahead: the larger of speed times configured seconds and v²/6 (stopping at 3
            // m/s²), plus two radii, clamped to 150..2500. Example: 60 m/s, 3 s and radius 20 give
            // 640.
            float LookAhead(float speed)
            {
                return Mathf.Clamp(Mathf.Max(speed * Plugin.AutopilotAvoidLookahead.Value, speed * speed / 6f)
                    + radius * 2f, InsideShipRadius, 2500f);
            }
            if (radius <= 0f)
            {
                _avoiding = false;
                return desired;
            }
            float wanted = desired.magnitude;
            float moving = velocity.magnitude;
            // Climb rate at 85% of max, at least 3, limits steep escapes.
            float climb = Mathf.Max(3f, maxVelocity.y * 0.85f);
            if (Time.time >= _nextAvoidCheck)
            {
                _nextAvoidCheck = Time.time + 0.15f;
                Transform shipRoot = ship.transform.root;
                // Expired memories are dropped before probing.
                Forget();
                // Probe stops short of the goal so the target is not an obstacle, but reaches at
                // least one radius.
                float look = Mathf.Min(LookAhead(wanted), Mathf.Max(radius, goalDistance - radius));
                string aheadWhat = "";
                string motionWhat = "";
                float aheadDistance = float.MaxValue;
                float motionDistance = float.MaxValue;
                // Probes both the wanted course and the current motion, each only above a minimum
                // speed.
                bool ahead = wanted >= 2f && Blocked(position, desired / wanted, radius, look, shipRoot,
                    out aheadWhat, out aheadDistance);
                bool inMotion = moving >= 3f && Blocked(position, velocity / moving, radius, LookAhead(moving), shipRoot,
                    out motionWhat, out motionDistance);
                if (ahead)
                {
                    // Remembers a point two radii beyond the hit to mark the obstacle's far side.
                    Remember(position + desired / wanted * (aheadDistance + radius * 2f));
                }
                if (inMotion)
                {
                    Remember(position + velocity / moving * (motionDistance + radius * 2f));
                }
                // A course through remembered points counts as blocked even when the probe misses.
                bool fromMemory = wanted >= 2f && !ahead
                    && RememberedOnCourse(position, desired / wanted, look, radius * 1.2f);
                if (ahead || inMotion || fromMemory)
                {
                    // The obstacle named is the nearer of the two hits.
                    if (!ahead || (inMotion && motionDistance < aheadDistance))
                    {
                        aheadWhat = inMotion ? motionWhat : aheadWhat;
                    }
                    _avoidHitDistance = Mathf.Min(ahead ? aheadDistance : float.MaxValue,
                        inMotion ? motionDistance : float.MaxValue);
                    // Plan aims along the wanted course, else current motion, else the nose.
                    Vector3 goal = wanted >= 2f ? desired / wanted
                        : moving >= 3f ? velocity / moving : ship.transform.forward;
                    float planLook = LookAhead(Mathf.Max(wanted, moving, 10f));
                    Plan(position, goal, radius, planLook, climb, Mathf.Max(wanted, 10f), shipRoot,
                        out Vector3 best, out float bestClear, out string bestWhat);
                    // Zero means no clear way; the ship backs off.
                    if (best == Vector3.zero)
                    {
                        _avoidDirection = Vector3.zero;
                    }
                    else
                    {
                        _avoidDirection = best;
                        float room = Mathf.Max(0f, bestClear - radius);
                        // Pace allows stopping in the clear room beyond the radius, capped by
                        // wanted speed (at least 6). Example: 24 m of room gives 16 m/s.
                        float pace = Mathf.Min(Mathf.Max(wanted, 6f), Mathf.Sqrt(6f * room) + 4f);
                        if (Mathf.Abs(best.y) > 0.05f)
                        {
                            // Steep directions slow so the vertical part stays within the climb
                            // rate.
                            pace = Mathf.Min(pace, climb / Mathf.Abs(best.y));
                        }
                        _avoidPace = Mathf.Max(4f, pace);
                    }
                    string what = string.IsNullOrEmpty(aheadWhat) ? bestWhat : aheadWhat;
                    // Logged on starting or changing obstacle, verbose only, at most every 10 s
                    // per name.
                    if ((!_avoiding || (aheadWhat ?? "") != _avoidingWhat) && Plugin.VerboseAutopilotLog.Value
                        && (!_steerLogged.TryGetValue(what ?? "", out float loggedAt) || Time.time - loggedAt > 10f))
                    {
                        _steerLogged[what ?? ""] = Time.time;
                        string way = _avoidDirection == Vector3.zero ? "no way past, backing off"
                            : _avoidDirection.y > 0.3f ? "over"
                            : _avoidDirection.y < -0.3f ? "under"
                            : Vector3.Angle(Vector3.ProjectOnPlane(goal, Vector3.up),
                                Vector3.ProjectOnPlane(_avoidDirection, Vector3.up)) > 100f ? "back"
                            : "round";
                        string memory = fromMemory && !ahead && !inMotion ? "remembered " : "";
                        string hitAt = _avoidHitDistance < float.MaxValue ? _avoidHitDistance.ToString("0") + " m" : "ahead";
                        Plugin.Log.LogInfo("Autopilot: steering around " + memory + what + " "
                            + $"({hitAt}, {way}, at {moving:0} m/s; "
                            + $"clear {Mathf.Min(bestClear, 9999f):0} m that way)");
                    }
                    if (!_avoiding)
                    {
                        // Avoidance starts from the current motion so the ship bends rather than
                        // jumps.
                        _plannedDirection = moving >= 3f ? velocity / moving : goal;
                    }
                    _avoiding = true;
                    _avoidingWhat = aheadWhat ?? "";
                }
                else
                {
                    _avoiding = false;
                    _avoidHitDistance = float.MaxValue;
                }
            }
            if (!_avoiding)
            {
                return desired;
            }
            // No way past: reverse along current motion at 8 m/s.
            if (_avoidDirection == Vector3.zero)
            {
                return (moving >= 1f ? -velocity / moving : -ship.transform.forward) * 8f;
            }
            // Turns at most 1.75 rad/s towards the chosen direction.
            _plannedDirection = Vector3.RotateTowards(
                _plannedDirection == Vector3.zero ? _avoidDirection : _plannedDirection,
                _avoidDirection, 1.75f * Time.deltaTime, 0f).normalized;
            return _plannedDirection * _avoidPace;
        }

        /// <summary>Scores a fan of yaw and pitch directions by how clear they are, how close to
        /// the goal and the current plan, and how level; the widest one is the fallback.</summary>
        private void Plan(Vector3 position, Vector3 goal, float radius, float look, float climb, float speed,
            Transform shipRoot, out Vector3 best, out float bestClear, out string bestWhat)
        {
            // Tries every pitch and yaw step around the goal heading; directions needing more than
            // their clear distance to stop are rejected.
            best = Vector3.zero;
            bestClear = 0f;
            bestWhat = "";
            float bestScore = float.MinValue;
            Vector3 widest = Vector3.zero;
            float widestClear = 0f;
            Vector3 flatGoal = Vector3.ProjectOnPlane(goal, Vector3.up);
            Vector3 heading = flatGoal.sqrMagnitude > 0.01f ? flatGoal.normalized : Vector3.forward;
            // Goal pitch in degrees, from its vertical component.
            float goalPitch = Mathf.Asin(Mathf.Clamp(goal.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Current plan or goal, used to favour keeping direction.
            Vector3 current = _plannedDirection != Vector3.zero ? _plannedDirection : goal;
            float levelRadius = radius * 1.15f;
            foreach (float pitchStep in PitchSteps)
            {
                foreach (float yawStep in YawSteps)
                {
                    // Pitch relative to goal pitch, clamped to 75 degrees either way.
                    float pitch = Mathf.Clamp(goalPitch + pitchStep, -75f, 75f);
                    Vector3 direction = Quaternion.AngleAxis(yawStep, Vector3.up) * heading;
                    direction = Quaternion.AngleAxis(-pitch, Vector3.Cross(Vector3.up, direction).normalized) * direction;
                    direction.Normalize();
                    // Steep probes are 1.5x wider, level ones 1.15x.
                    float probeRadius = Mathf.Abs(direction.y) > 0.2f ? radius * 1.5f : levelRadius;
                    float clear = Blocked(position, direction, probeRadius, look, shipRoot,
                        out string what, out float hit) ? hit : look;
                    float pace = Mathf.Abs(direction.y) > 0.05f
                        ? Mathf.Min(speed, climb / Mathf.Abs(direction.y)) : speed;
                    // Needed clearance: stopping distance at 3 m/s² plus one radius.
                    float needed = pace * pace / 6f + radius;
                    if (clear > widestClear)
                    {
                        widestClear = clear;
                        widest = direction;
                    }
                    if (clear < needed)
                    {
                        continue;
                    }
                    // Score favours the goal, clear room, the current plan and level flight, and
                    // penalises remembered obstacles.
                    float score = Vector3.Dot(direction, goal)
                        + 0.8f * Mathf.Clamp01(clear / look)
                        + 0.3f * Vector3.Dot(direction, current)
                        - 0.5f * Mathf.Abs(direction.y)
                        - (RememberedOnCourse(position, direction, Mathf.Min(clear, look), radius * 1.2f) ? 0.6f : 0f);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = direction;
                        bestClear = clear;
                        bestWhat = what;
                    }
                }
            }
            // Fallback: the widest probe, if clear beyond two radii.
            if (best == Vector3.zero && widestClear > radius * 2f)
            {
                best = widest;
                bestClear = widestClear;
            }
        }

        private void Remember(Vector3 point)
        {
            // Memory holds at most 64 points; the oldest goes first.
            if (_remembered.Count >= 64)
            {
                _remembered.RemoveAt(0);
            }
            _remembered.Add((point, Time.time));
        }

        private void Forget()
        {
            // Points older than MemorySeconds are dropped.
            _remembered.RemoveAll(r => Time.time - r.seen > MemorySeconds);
        }

        private bool RememberedOnCourse(Vector3 from, Vector3 direction, float length, float radius)
        {
            foreach (var (point, _) in _remembered)
            {
                Vector3 offset = point - from;
                // Only points ahead and within length count.
                float along = Vector3.Dot(offset, direction);
                if (along < 0f || along > length)
                {
                    continue;
                }
                // Hit when perpendicular distance is inside the radius.
                if ((offset - direction * along).sqrMagnitude < radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Blocked(Vector3 from, Vector3 direction, float radius, float distance,
            Transform shipRoot, out string what)
        {
            return Blocked(from, direction, radius, distance, shipRoot, out what, out _);
        }

        private static bool Blocked(Vector3 from, Vector3 direction, float radius, float distance,
            Transform shipRoot, out string what, out float hitDistance)
        {
            what = "";
            hitDistance = float.MaxValue;
            bool blocked = false;
            // The cast starts one radius ahead of the ship's centre.
            int hits = Physics.SphereCastNonAlloc(from + direction * radius, radius, direction, AvoidHits,
                distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var hit = AvoidHits[i];
                // Zero-distance hits, where colliders already overlap the start, and huge volumes
                // are skipped.
                if (hit.distance <= 0f || IsHugeVolume(hit.collider))
                {
                    continue;
                }
                // Hits near the ignore point are skipped.
                if (_avoidIgnorePoint.HasValue
                    && (hit.point - _avoidIgnorePoint.Value).sqrMagnitude < _avoidIgnoreRadius * _avoidIgnoreRadius)
                {
                    continue;
                }
                // Nearest hit that counts as an obstacle within its reach.
                if (hit.distance < hitDistance && IsObstacle(hit.collider, shipRoot, out string obstacle, out float reach)
                    && hit.distance <= reach)
                {
                    hitDistance = hit.distance;
                    what = obstacle;
                    blocked = true;
                }
            }
            return blocked;
        }

        /// <summary>True for enormous non-mesh colliders such as zone volumes.</summary>
        private static bool IsHugeVolume(Collider collider)
        {
            // Mesh colliders are kept however large; other colliders with extents over 3000 m are
            // not obstacles.
            return collider != null && !(collider is MeshCollider)
                && collider.bounds.extents.magnitude > 3000f;
        }

        private static bool IsObstacle(Collider hit, Transform shipRoot, out string what)
        {
            return IsObstacle(hit, shipRoot, out what, out _);
        }

        /// <summary>True for anything solid that is not this ship, a player, a camera, loot, a
        /// projectile, a drone or a player ship. Ships and small objects only count within
        /// their configured <paramref name="reach"/>.</summary>
        private static bool IsObstacle(Collider hit, Transform shipRoot, out string what, out float reach)
        {
            what = "";
            reach = float.MaxValue;
            // Colliders on this ship or on bodies of it never block.
            if (hit == null || hit.transform.root == shipRoot
                || (hit.attachedRigidbody != null && hit.attachedRigidbody.transform.root == shipRoot))
            {
                return false;
            }
            // Players and cameras never block.
            if (hit.GetComponentInParent<CG.Game.Player.Player>() != null || hit.GetComponentInParent<Camera>() != null
                || hit.GetComponentInParent<CinemachineVirtualCameraBase>() != null)
            {
                return false;
            }
            var orbit = hit.GetComponentInParent<OrbitObject>();
            // Loot, projectiles, drones and player ships are ignored.
            if (orbit is CarryableObject || orbit is IProjectile
                || (orbit != null && DroneController.IsDrone(orbit)) || orbit is PlayerControlledShip)
            {
                return false;
            }
            what = (orbit != null ? orbit.name : hit.transform.root.name).Replace("(Clone)", "").Trim();
            // Spacecraft count only within the enemy avoid range; mines and small objects within
            // the small range; others without limit.
            if (orbit is SpaceCraft)
            {
                reach = Plugin.AutopilotAvoidEnemyRange.Value;
            }
            else if (what.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0
                || hit.bounds.extents.magnitude < 12f)
            {
                reach = Plugin.AutopilotAvoidSmallRange.Value;
            }
            return true;
        }

        /// <summary>Tougher and nearer targets first; mission targets far ahead, small fighters last.</summary>
        private float LockPriority(OrbitObject orbit, Vector3 position)
        {
            // Hit points capped at 5000, minus 1 per 100 m. Mission items add 100000, fighters
            // lose 50000. Example: 3000 HP at 2000 m gives 2980.
            float priority = (orbit is SpaceCraft craft ? Mathf.Min(craft.MaxHitPoints.Value, 5000f) : 0f)
                - Vector3.Distance(orbit.transform.position, position) / 100f;
            if (IsMissionItem(orbit))
            {
                priority += 100000f;
            }
            if (IsSmallFighter(orbit))
            {
                priority -= 50000f;
            }
            return priority;
        }

        private static bool IsSmallFighter(OrbitObject orbit)
        {
            string type = orbit.GetType().Name;
            string name = orbit.name;
            // Small fighter: type name Drone or Swarm, name starting Drone_ or Swarm_, or name
            // containing Fighter.
            return type == "Drone" || type == "Swarm" || name.StartsWith("Drone_") || name.StartsWith("Swarm_")
                || name.IndexOf("Fighter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Keeps up to the configured number of target locks on visible enemies in range,
        /// replacing its own weakest lock when a much higher priority target shows up.</summary>
        private void AutoLock(PlayerControlledShip ship)
        {
            // Off when the wanted count is 0 or less, or no lock component or sector.
            int wanted = Plugin.AutopilotLockCount.Value;
            var locks = ship.GetComponent<TargetLockComponent>();
            var sector = ship.Sector;
            if (wanted <= 0 || locks == null || sector == null)
            {
                return;
            }
            // Forgets slots whose lock was released.
            _ourLocks.RemoveWhere(index => !locks.HasTargetLockForIndex(index));
            var scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            Vector3 position = ship.transform.position;
            float range = Plugin.AutopilotPingRange.Value;
            // Candidates: visible enemies in ping range, not already locked, sorted by priority,
            // highest first.
            var targets = sector.OrbitObjects
                .Where(o => o != null && o.Valid() && IsEnemy(ship, o) && !DroneController.IsDrone(o)
                    && !locks.IsTargetLocked(o)
                    && Vector3.Distance(o.transform.position, position) <= range
                    && (scan == null || scan.IsVisible(o)))
                .OrderByDescending(o => LockPriority(o, position))
                .ToList();
            foreach (var orbit in targets)
            {
                int slot = -1;
                if (_ourLocks.Count < wanted)
                {
                    // Free slot among indices 0..6 not held by this pilot.
                    for (int i = 0; i < 7; i++)
                    {
                        if (!locks.HasTargetLockForIndex(i) && !_ourLocks.Contains(i))
                        {
                            slot = i;
                            break;
                        }
                    }
                }
                else
                {
                    // At capacity, the weakest own lock is replaced only by a target at least
                    // 20000 higher; failure ends the pass since later targets rank lower.
                    float priority = LockPriority(orbit, position);
                    float weakest = float.MaxValue;
                    foreach (int index in _ourLocks)
                    {
                        var held = locks.GetTargetLockForIndex(index)?.TargetObject;
                        float heldPriority = held != null ? LockPriority(held, position) : float.MinValue;
                        if (heldPriority < weakest)
                        {
                            weakest = heldPriority;
                            slot = index;
                        }
                    }
                    if (slot < 0 || priority < weakest + 20000f)
                    {
                        return;
                    }
                }
                // No free slot found ends the pass.
                if (slot < 0)
                {
                    return;
                }
                // Unscanned targets are scanned before locking.
                if (scan != null && !scan.IsScanned(orbit))
                {
                    scan.ScanObject(orbit);
                }
                locks.TrySetTargetLock(orbit, slot);
                _ourLocks.Add(slot);
                Plugin.Log.LogInfo("Void Hive Mind: target lock " + TargetLockComponent.TargetLockIdentifier[slot]
                    + " on " + orbit.name.Replace("(Clone)", "").Trim()
                    + (IsMissionItem(orbit) ? " (mission target)" : ""));
            }
        }

        /// <summary>Shares a ping on the best visible mission item in range, once per object.</summary>
        private void AutoPing(PlayerControlledShip ship)
        {
            // Picks one visible mission item per call; objects within InsideShipRadius, on the
            // ship or already handled are skipped.
            var sector = ship.Sector;
            if (sector == null || PingComponent.Instance == null)
            {
                return;
            }
            var scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            Vector3 position = ship.transform.position;
            Transform shipRoot = ship.transform.root;
            float range = Plugin.AutopilotPingRange.Value;
            OrbitObject? best = null;
            bool bestIsEnemy = false;
            float bestScore = float.MinValue;
            foreach (var orbit in sector.OrbitObjects)
            {
                if (orbit == null || orbit == ship || DroneController.IsDrone(orbit)
                    || orbit.transform.IsChildOf(shipRoot) || _handled.Contains(orbit.GetInstanceID()))
                {
                    continue;
                }
                float distance = Vector3.Distance(orbit.transform.position, position);
                if (distance > range || distance < InsideShipRadius)
                {
                    continue;
                }
                bool enemy = IsEnemy(ship, orbit);
                // Only non-enemy mission items pass, and only while an objective centre exists.
                bool missionItem = !enemy && _objectiveCentre.HasValue && IsMissionItem(orbit);
                if (!missionItem)
                {
                    continue;
                }
                if (!(scan != null ? scan.IsVisible(orbit) : orbit.IsVisible))
                {
                    continue;
                }
                // Score is mission weight minus 1 per 100 m.
                float score = (missionItem
                    ? 3000f
                    : 1000f + Mathf.Min(orbit is SpaceCraft craft ? craft.MaxHitPoints.Value : 0f, 1500f))
                    - distance / 100f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = orbit;
                    bestIsEnemy = enemy;
                }
            }
            if (best == null)
            {
                return;
            }
            // Marked handled before pinging, so a failed ping is not retried.
            _handled.Add(best.GetInstanceID());
            string result = "";
            if (bestIsEnemy && scan != null && !scan.IsScanned(best))
            {
                scan.ScanObject(best);
                result = "scanned, ";
            }
            // Uses the object's pingable item only when it has a pingable collection.
            var item = best.GetComponent<PingableItemCollection>() != null
                ? best.GetComponentInChildren<PingableItem>() : null;
            // No item or parent means no definition is looked up.
            int definition = item != null && item.Parent != null ? PingDefinitionFor(best) : -1;
            if (definition >= 0)
            {
                try
                {
                    // Position zero pings the item itself.
                    PingComponent.Instance.SharePing(new PingComponent.PingTargetInfo
                    {
                        Item = item,
                        PingDefinitionIndex = definition,
                        Position = Vector3.zero,
                    });
                    result += $"pinged (type {definition})";
                }
                catch (Exception e)
                {
                    result += "ping failed: " + e.Message;
                }
            }
            else
            {
                result += "not pingable";
            }
            Plugin.Log.LogInfo($"Void Hive Mind: {(bestIsEnemy ? "enemy" : "mission item")} {best.name} {result} (score {bestScore:0})");
        }

        private static bool IsEnemy(PlayerControlledShip ship, OrbitObject orbit)
        {
            // Enemy craft, excluding projectiles, mines and stealthed craft.
            return orbit is ISpaceCraft craft && craft.IsObjectFromEnemyFaction(ship)
                && !(orbit is IProjectile) && !(orbit is IProximityMine) && !craft.IsStealth;
        }

        private bool IsMissionItem(OrbitObject orbit)
        {
            foreach (var marker in _missionTargets)
            {
                // Matches when the marker is the object's transform or a child of it.
                if (marker != null && (marker == orbit.transform || marker.IsChildOf(orbit.transform)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The ping definition to use for an object: the faction-matching spacecraft
        /// ping, the carryable ping for loot, else the default marker; -1 when none fits.</summary>
        internal static int PingDefinitionFor(OrbitObject orbit)
        {
            // Definition list logged once per session with index, name and finder types.
            var definitions = ResourceAssetContainer<PingDefinitionContainer, PingDefinition, PingDefinitionDef>.Instance.AssetDescriptions;
            if (!_loggedPings)
            {
                _loggedPings = true;
                Plugin.Log.LogInfo("Ping definitions: " + string.Join("; ", definitions.Select((def, i) =>
                    string.Format("{0} {1} [{2}]", i, def?.Asset?.name,
                        string.Join(", ", def?.Asset?.TargetFinders?.Where(f => f != null).Select(f => f.GetType().Name)
                            ?? new string[0])))));
            }
            bool carryable = orbit.GetComponent<CarryableObject>() != null;
            // Faction bit mask: faction 0 maps to 16, others to bit faction minus 1. Example:
            // faction 3 gives 4.
            int factionMask = orbit.faction == 0 ? 16 : 1 << (orbit.faction - 1);
            int fallback = -1;
            // First spacecraft finder with a matching faction bit (non-carryables) or first
            // carryable finder (carryables) wins; otherwise the first default marker, or -1.
            for (int index = 0; index < definitions.Count; index++)
            {
                var definition = definitions[index]?.Asset;
                if (definition?.TargetFinders == null)
                {
                    continue;
                }
                foreach (var finder in definition.TargetFinders)
                {
                    if (finder is SpaceCraftPingTarget craftTarget)
                    {
                        if (((int)Traverse.Create(craftTarget).Field("faction").GetValue<SpaceCraftPingTarget.EFactions>() & factionMask) == 0
                            || carryable)
                        {
                            continue;
                        }
                        return index;
                    }
                    if (finder is CarryablePingTarget && carryable)
                    {
                        return index;
                    }
                    if (finder is DefaultMarkerPingTarget && fallback < 0)
                    {
                        fallback = index;
                    }
                }
            }
            return fallback;
        }

        /// <summary>
        /// Lever values 0..2 in this order.
        /// </summary>
        private enum Focus
        {
            Objectives = 0,
            Drones = 1,
            Evasive = 2,
        }

        /// <summary>
        /// Mode values; Hold has no text of its own and reads "holding position".
        /// </summary>
        private enum Mode
        {
            Off = 0,
            Hold = 1,
            FollowDrones = 2,
            CircleObjective = 3,
            CollectLoot = 4,
            Explore = 5,
            FlyToObjective = 6,
            BossOrbit = 7,
            Roam = 8,
            ReturnToArea = 9,
            CrewOutside = 10,
            ParkForEva = 11,
            Defend = 12,
            Attack = 13,
            Retreat = 14,
            SafeHold = 15,
            ComeToDrone = 16,
        }
    }
}
