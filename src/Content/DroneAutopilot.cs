/*
 * Flies the player's ship from a powered module whenever cruise control is locked and this client
 * owns the engine. Each physics tick it picks a goal and turns it into a wanted velocity. It then
 * bends that velocity for incoming fire, jinking and obstacles, and writes thrust and yaw torque
 * into the engine under one shared input key. Goals come from the focus lever, the active main
 * missions (refreshed once a second), live drones, loose loot, unscanned objects, bosses, threats
 * and drone calls, and later choices in Steer override earlier ones. EVA parking is planned here
 * and flown by the parking core. Pinging and target locking run on their own timer, and
 * disengaging removes the input key so the pilot's controls act alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CG;
using CG.Game;
using CG.Game.Missions;
using CG.Game.Player;
using CG.Game.SpaceObjects;
using CG.Objects;
using CG.Ship.Scanning;
using CG.Ship.Modules;
using CG.Ship.Modules.AutoMechanic;
using CG.Ship.Hull;
using CG.Ship.TargetLocking;
using CG.Space;
using CG.Space.SpaceObjects;
using CG.Space.SpaceObjects.Weapons;
using CG.SpaceObjects;
using Gameplay.NPC.AI;
using Gameplay.SpacePlatforms;
using Gameplay.Ship;
using Gameplay.Carryables;
using HarmonyLib;
using Photon.Pun;
using ResourceAssets;
using UI.Ping;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>Hive-mind autopilot: follows the drone controller while no pilot is driving
    /// and the ship is in cruise mode, steers around incoming fire, and circles missions'
    /// objectives when there is no drone activity.</summary>
    public class DroneAutopilot : MonoBehaviour
    {
        /// <summary>
        /// Key under which thrust and torque go into the engine's input dictionaries. Every
        /// instance writes under this same key, which is why Disengage removes it only once no
        /// instance is engaged.
        /// </summary>
        private const string InputKey = "Autopilot";
        /// <summary>How far out from the parking spot the ship stages before its final run in.</summary>
        private const float StageDistance = 100f;
        /// <summary>
        /// Seconds between the mission, plan and area refreshes in FixedUpdate, so the scans of
        /// missions and sector objects are kept off the per-tick path.
        /// </summary>
        private const float ObjectiveRefresh = 1f;
        /// <summary>
        /// Distance in metres inside which markers, scannables and ping targets count as being at
        /// the ship and are skipped. It is also the floor of the avoidance look-ahead, the overlap
        /// radius for structure searches and the cramped check, and the step by which loot rarity
        /// lowers a score.
        /// </summary>
        private const float InsideShipRadius = 150f;
        /// <summary>
        /// Furthest a mission marker, fly-to point, EVA spot, boss or mission enemy may be and
        /// still be taken into account. It is also the floor for the explore range while hunting
        /// for an objective.
        /// </summary>
        private const float MaxObjectiveDistance = 8000f;
        /// <summary>
        /// Seconds of smoothed acceleration added to the current velocity when forecasting the loot
        /// approach, so the ship starts easing off before it overshoots the item.
        /// </summary>
        private const float ResponseLag = 2f;
        /// <summary>
        /// Seconds an obstacle point stays in the avoidance memory before Forget drops it.
        /// </summary>
        private const float MemorySeconds = 12f;

        /// <summary>
        /// Every enabled instance, added in OnEnable and removed in OnDisable, so AnyPoweredOn can
        /// ask all of them.
        /// </summary>
        private static readonly List<DroneAutopilot> All = new List<DroneAutopilot>();
        /// <summary>Set while this autopilot is driving the ship.</summary>
        public static DroneAutopilot Engaged { get; private set; }

        /// <summary>What the hive mind concentrates on, chosen on the tri-switch lever.</summary>
        private enum Focus { Objectives = 0, Drones = 1, Evasive = 2 }

        /// <summary>
        /// Lever found among the children, cached here and looked up again whenever it is null.
        /// </summary>
        private AutoMechanicAction lever;
        /// <summary>
        /// Read fresh on each access. A missing lever or switch reads as 0 (Objectives), and any
        /// switch value outside 0 to 2 is clamped, so 5 would read as Evasive and -1 as Objectives.
        /// </summary>
        private Focus CurrentFocus
        {
            get
            {
                if (lever == null) { lever = GetComponentInChildren<AutoMechanicAction>(true); }
                int position = lever != null && lever.TriSwitch != null ? lever.TriSwitch.Value : 0;
                return (Focus)Mathf.Clamp(position, 0, (int)Focus.Evasive);
            }
        }
        /// <summary>
        /// A value no Focus member has, so the first Steer after engaging always sees a change and
        /// announces the focus. Disengage resets it for the same reason.
        /// </summary>
        private Focus lastFocus = (Focus)255;
        /// <summary>
        /// Cell module on the same object. Its power and the ship it sits on decide whether this
        /// instance may drive.
        /// </summary>
        private CellModule module;
        /// <summary>True while a pilot is doing a void jump, so the hive mind doesn't fight
        /// the pilot for the controls; it goes back to routine the moment the jump is over.</summary>
        private bool jumpLockout;

        private void Awake()
        {
            module = GetComponent<CellModule>();
            // Our own visuals never take part in the ship's zone occlusion
            HiveMindOcclusion.RemoveOwnNodes(gameObject);
        }

        /// <summary>Renderers can be switched back on while the ship is still setting up,
        /// so take them out of the zone occlusion again a little later.</summary>
        private System.Collections.IEnumerator Start()
        {
            // The waits run one after another, so the renderers are exempted once a second after
            // start and again four seconds after that.
            foreach (float delay in new[] { 1f, 4f })
            {
                yield return new WaitForSeconds(delay);
                // This early the module may not know its ship yet, in which case a null root is
                // passed on.
                Transform shipRoot = module != null && module.Ship != null ? module.Ship.transform : null;
                int hidden = HiveMindOcclusion.Exempt(gameObject, shipRoot);
                if (hidden > 0)
                {
                    Plugin.Log.LogInfo("Void Hive Mind: " + hidden + " renderer(s) taken out of the ship's zone occlusion");
                }
            }
        }
        /// <summary>
        /// Mode last announced, with Off meaning not driving. Steer compares it with this tick's
        /// choice, so status, log and chat change only on a switch.
        /// </summary>
        private Mode mode;
        /// <summary>
        /// Whether the last announced state was dodging shots; a change refreshes the status line.
        /// </summary>
        private bool dodging;
        private bool jinking;
        /// <summary>
        /// Number of enemies the last Jink call found targeting or aiming at the ship, used only in
        /// the log line.
        /// </summary>
        private int jinkThreats;
        /// <summary>
        /// Mean position of the active main-mission markers in range, rebuilt each second. It is
        /// null when none qualify, and that turns the objectives focus into a search.
        /// </summary>
        private Vector3? objectiveCentre;
        private float nextObjectiveRefresh;
        /// <summary>
        /// Markers gathered by RefreshObjective. They also weigh heavily in the area centre and
        /// decide which objects count as mission items for pings and lock priority.
        /// </summary>
        private readonly HashSet<Transform> missionTargets = new HashSet<Transform>();
        private float nextPing;
        /// <summary>
        /// Lock slots this instance set itself, so it only ever replaces its own locks and leaves
        /// the crew's alone.
        /// </summary>
        private readonly HashSet<int> ourLocks = new HashSet<int>();
        /// <summary>
        /// Instance ids already pinged, so each object is pinged at most once.
        /// </summary>
        private readonly HashSet<int> handled = new HashSet<int>();
        private static bool loggedPings;
        /// <summary>
        /// Photon view id of the drone the ship was called to, with 0 meaning no call. These call
        /// fields are static, so a call reaches whichever instance is driving.
        /// </summary>
        private static int callDroneViewId;
        private static string callerName = "";
        private static float callUntil;

        /// <summary>
        /// Seconds spent slow while not wanting to move. PullAway uses it to tell a ship that has
        /// stood still from one only slowing through.
        /// </summary>
        private float stoppedFor;
        private float pullAwayUntil;
        private Vector3 pullAwayFrom;
        /// <summary>
        /// Shared buffer for overlap queries. Only the first 32 colliders are returned, and each
        /// caller reads the buffer before the next query overwrites it.
        /// </summary>
        private static readonly Collider[] NearColliders = new Collider[32];
        /// <summary>
        /// Phrases that make an ordinary step count as a fly-to step when its lower-cased objective
        /// text contains any of them.
        /// </summary>
        private static readonly string[] FlyToWords = { "approach", "fly to", "reach", "travel to", "go to", "head to", "move to" };
        private OrbitObject exploreTarget;
        private string exploreName = "";
        private float exploreSince;
        private float nextExploreSearch;
        /// <summary>
        /// Instance id mapped to the time until which that object is left out of the explore search
        /// after its attempt timed out.
        /// </summary>
        private readonly Dictionary<int, float> exploreIgnoredUntil = new Dictionary<int, float>();
        private GravityScoopModule scoop;
        private CarryableAttractor attractor;
        private CarryableObject lootTarget;
        private string lootName = "";
        private float lootSince;
        private float nextLootSearch;
        /// <summary>
        /// Instance id mapped to the time until which that loot is skipped. The wait depends on why
        /// it was dropped: 20, 60 or 120 seconds.
        /// </summary>
        private readonly Dictionary<int, float> lootIgnoredUntil = new Dictionary<int, float>();
        /// <summary>
        /// Last reason the scoop was not ready, or null when ready, so the log line appears only
        /// when the state changes.
        /// </summary>
        private string lastScoopState;
        private bool wasPulling;
        private float lootPullStart;
        /// <summary>Closest the loot has been to the scoop; moving well away from it means it
        /// was overshot, so give up on it.</summary>
        private float lootClosest = float.MaxValue;
        /// <summary>Distance at the last real progress towards the loot, and when that was.</summary>
        private float lootProgressDistance = float.MaxValue;
        private float lootProgressAt;
        /// <summary>
        /// Loot ids already logged as skipped, so each skip is printed once per item.
        /// </summary>
        private readonly HashSet<int> lootSkipLogged = new HashSet<int>();
        /// <summary>
        /// Reused list of loot and its score, cleared at the start of every search.
        /// </summary>
        private readonly List<(CarryableObject, float)> lootCandidates = new List<(CarryableObject, float)>();
        private float lootDistance;
        private bool lootPulling;
        private float nextLootTelemetry;
        private float nextCrampedCheck;
        private bool cramped;
        /// <summary>
        /// Loot hold and intake timing: until when the ship keeps backing along the nozzle after a
        /// pickup, that direction, and when the intake of a target that stopped counting as loot
        /// began.
        /// </summary>
        private float lootHoldUntil;
        private Vector3 lootHoldDirection;
        private float lootIntakeSince;
        /// <summary>
        /// Hysteresis flag set by Follow: true once the nearest drone is beyond the restart
        /// distance, false again once inside the follow distance.
        /// </summary>
        private bool following;
        private bool shownFollowing;
        private Vector3 jinkSide;
        private float nextJinkChange;
        /// <summary>
        /// NPC AI looked up per enemy, null results included, shared by Jink and FindBigThreat. It
        /// is cleared when it grows past 200 entries.
        /// </summary>
        private readonly Dictionary<OrbitObject, NpcAI> aiCache = new Dictionary<OrbitObject, NpcAI>();
        private Vector3? flyToPoint;
        private float flyToDistance;
        private string flyToText = "";
        private Vector3? evaPoint;
        private Vector3? defendPoint;
        private Vector3? attackPoint;
        private object evaSector;
        private MissionBehaviourState evaState;
        private string evaText = "";
        private string planText = "";
        /// <summary>
        /// Parking state: the phase mirrored from the parking core, the ship kind the spot was
        /// planned for, and whether a long reverse asked for a nose-in finish.
        /// </summary>
        private ParkPhase parkPhase;
        private float nextParkTelemetry;
        private ShipKind parkKind;
        private bool parkNoseIn;
        private float reversingFor;
        private float noseFirstUntil;
        private bool parked;
        /// <summary>
        /// Planned park spot, the staging point it is approached from, and the objective position
        /// they were planned for. A move of more than 5 m in that objective triggers a new plan.
        /// </summary>
        private Vector3? parkSpot;
        private Vector3 parkStage;
        private Vector3 parkOutward;
        private Vector3 parkSpotFor;
        /// <summary>
        /// Set by ParkForEva each tick: whether the core's own thrust may be used directly, that
        /// thrust, and the speed cap applied to the parking velocity in Steer.
        /// </summary>
        private bool parkDirect;
        private Vector3 parkThrust;
        private float parkSpeedLimit = 15f;
        private readonly ParkingCore parkCore = new ParkingCore();
        /// <summary>
        /// Detour waypoint on the way to the staging point and the time of its next check, so the
        /// costly casts run at most once a second.
        /// </summary>
        private Vector3? parkVia;
        private float nextViaCheck;
        /// <summary>
        /// Area of interest from RefreshArea. Roaming stays inside it, and drifting more than 600 m
        /// past its radius brings the ship back.
        /// </summary>
        private Vector3? areaCentre;
        private float areaRadius = 1500f;
        private Vector3? roamPoint;
        private float roamSince;
        /// <summary>
        /// Vertical speed limit for Vertical, refreshed every tick from the ship's maximum upward
        /// velocity with a floor of 2 m/s.
        /// </summary>
        private float maxClimb = 10f;
        /// <summary>
        /// Distance to the nearest non-projectile enemy found by the last Retreat call, used to
        /// decide on an escape boost.
        /// </summary>
        private float retreatNearest = float.MaxValue;
        private float nextEscapeBoost;
        /// <summary>
        /// Big-attack dodge state: when to look for a sniper or bomber again, the threat's line and
        /// name, the dodge's end time, the side it breaks to and whether a boost was already spent
        /// on it.
        /// </summary>
        private float bigThreatCheck;
        private Vector3 bigThreatLine;
        private string bigThreatName = "";
        private float dodgeUntil;
        private Vector3 dodgeSide;
        private bool boostedThisDodge;
        private float nextCatchUpCheck;
        /// <summary>
        /// Boss being orbited, its display name and when to look again. FindBoss keeps it for two
        /// seconds unless it becomes invalid.
        /// </summary>
        private OrbitObject boss;
        private string bossName = "";
        private float nextBossCheck;
        /// <summary>
        /// Avoidance state kept between ticks: when to cast again, the chosen clear direction, and
        /// the direction the ship is turned through on its way to it.
        /// </summary>
        private float nextAvoidCheck;
        private Vector3 avoidDirection;
        private Vector3 plannedDirection;
        /// <summary>
        /// Last tick's velocity and the low-pass filtered acceleration derived from it, used to
        /// forecast the loot approach.
        /// </summary>
        private Vector3 lastVelocity;
        private Vector3 smoothedAccel;
        /// <summary>
        /// True while Avoid is steering round something; it also suppresses the catch-up boost and
        /// changes how the heading is chosen.
        /// </summary>
        private bool avoiding;
        private string avoidingWhat = "";
        private float avoidHitDistance = float.MaxValue;
        /// <summary>
        /// Speed to fly along the avoidance direction, set from the room found that way.
        /// </summary>
        private float avoidPace;
        /// <summary>
        /// Obstacle name mapped to the time it was last logged, so verbose avoidance lines repeat
        /// at most every ten seconds per obstacle.
        /// </summary>
        private readonly Dictionary<string, float> steerLogged = new Dictionary<string, float>();
        /// <summary>
        /// Obstacle points seen recently, each with the time it was seen. At most 64 are kept, and
        /// the oldest is dropped first.
        /// </summary>
        private readonly List<(Vector3, float)> remembered = new List<(Vector3, float)>();
        /// <summary>
        /// Point around which sphere-cast hits are ignored, set by Steer near the EVA objective. It
        /// is static because Blocked is static, so it applies to every cast made during that tick.
        /// </summary>
        private static Vector3? avoidIgnorePoint;
        private static float avoidIgnoreRadius;
        private static readonly RaycastHit[] AvoidHits = new RaycastHit[32];
        /// <summary>
        /// Yaw offsets Plan tries, nearest to straight ahead first and alternating sides. With the
        /// five pitch steps that makes 70 sphere casts per plan.
        /// </summary>
        private static readonly float[] YawSteps = { 0f, 20f, -20f, 40f, -40f, 65f, -65f, 90f, -90f, 120f, -120f, 150f, -150f, 180f };
        private static readonly float[] PitchSteps = { 0f, 20f, -20f, 40f, -40f };
        /// <summary>
        /// Cached whole-object size by transform instance id, filled by WholeSize and cleared when
        /// it passes 2000 entries.
        /// </summary>
        private static readonly Dictionary<int, float> WholeSizes = new Dictionary<int, float>();

        /// <summary>True when any loaded autopilot is powered on the given ship.</summary>
        public static bool AnyPoweredOn(PlayerControlledShip ship)
        {
            foreach (DroneAutopilot autopilot in All)
            {
                if (autopilot != null && autopilot.IsPoweredOn(ship)) { return true; }
            }
            return false;
        }

        public bool IsPoweredOn(PlayerControlledShip ship)
        {
            // Needs a ship, the module present and powered, and the module mounted on exactly that
            // ship. A null ship gives false.
            return ship != null && module != null && module.IsPowered && module.Ship == ship;
        }

        private void OnEnable() { All.Add(this); }

        private void OnDisable()
        {
            // Perks are removed only when no remaining instance still powers the player's ship.
            // Disengage then drops this instance's hold on the engine, if it had one.
            All.Remove(this);
            PlayerControlledShip player = ClientGame.Current?.PlayerShip;
            if (!AnyPoweredOn(player)) { HiveMindPerks.Remove(); }
            Disengage(player != null ? player.GetModule<ShipEngine>() : null);
        }

        private void FixedUpdate()
        {
            // Ship, engine and cruise module are looked up again each tick because the player's
            // ship can change.
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            ShipEngine engine = ship != null ? ship.GetModule<ShipEngine>() : null;
            CruiseControlModule cruise = ship != null ? ship.GetModule<CruiseControlModule>() : null;
            // The jump tick runs whenever this module is powered, before any check on cruise,
            // ownership or lockout.
            if (IsPoweredOn(ship)) { HiveMindJump.HostTick(ship); }
            bool cruising = cruise != null && cruise.VelocityLocked.Value;

            // Void-jump takeover. The engine keeps ticking through a jump - the jump module
            // only modifies the route input - so without this the hive mind would countersteer
            // the pilot for the whole jump. Hand the controls back and stay handed back until
            // the jump has finished and the game itself hands the helm back (which drops the
            // cruise lock)
            if (HiveMindJump.JumpInProgress(ship) || (ship?.Sector == null))
            {
                // Announce only on the first tick of a lockout, and only if the autopilot was
                // actually driving.
                if (!jumpLockout && mode != Mode.Off)
                {
                    Plugin.Log.LogInfo("Autopilot: void jump started, handing the ship to the pilot");
                    VoidManager.Utilities.Messaging.Notification("Void Hive Mind: void jump, the pilot has the helm. Re-engage cruise mode afterwards to hand it back.", false);
                }
                jumpLockout = true;
            }
            else if (jumpLockout && !cruising)
            {
                jumpLockout = false;
            }

            // Crew perks- engaged control - one ship per crew, the player's
            if (IsPoweredOn(ship) || !AnyPoweredOn(ship))
            {
                HiveMindPerks.Tick(ship, engine != null && cruising && IsPoweredOn(ship) && !jumpLockout);
            }

            // Any one failing condition hands control back: no engine, cruise not locked, module
            // missing or unpowered or on another ship, another client owning the engine's Photon
            // view, or a jump lockout.
            if (engine == null || !cruising || module == null || !module.IsPowered || !engine.photonView.AmOwner || module.Ship != ship || jumpLockout)
            {
                Disengage(engine);
                return;
            }
            // Engaged is static, so one instance at a time is the driver; Disengage clears it only
            // when it is this one.
            Engaged = this;

            // Objective, fly-to, plan and area refresh once a second before Steer, so Steer works
            // from values at most about a second old.
            if (Time.time >= nextObjectiveRefresh)
            {
                nextObjectiveRefresh = Time.time + ObjectiveRefresh;
                RefreshObjective(ship);
                RefreshArea(ship);
            }
            Steer(ship, engine);

            // Pinging and locking share one timer, with a floor of one second whatever interval is
            // configured.
            if (Plugin.AutopilotPing.Value && Time.time >= nextPing)
            {
                nextPing = Time.time + Mathf.Max(1f, Plugin.AutopilotPingInterval.Value);
                AutoPing(ship);
                AutoLock(ship);
            }
        }

        /// <summary>Let go of the controls so the pilot takes over.</summary>
        private void Disengage(ShipEngine engine)
        {
            if (Engaged == this) { Engaged = null; }
            // The input stays while another instance is engaged, because every instance writes
            // under the same key and removing it would cut that instance's control.
            if (engine != null && Engaged == null && engine.ThrustInputs.ContainsKey(InputKey))
            {
                engine.ThrustInputs.Remove(InputKey);
                engine.TorqueInputs.Remove(InputKey);
            }
            // Status, log and chat happen only when leaving a driving mode, so calling this every
            // idle tick stays quiet.
            if (mode != Mode.Off)
            {
                Plugin.Log.LogInfo("Autopilot disengaged");
                HiveMindStatus.SetTask("Standby - engage cruise mode to hand over the helm");
                lastFocus = (Focus)255;
                Chat("Void Hive Mind: autopilot off");
                mode = Mode.Off;
            }
        }

        /// <summary>Tell the player what the hive mind is doing, in chat.</summary>
        private static void Chat(string text)
        {
            if (Plugin.HiveMindChat.Value)
            {
                VoidManager.Utilities.Messaging.Notification(text, false);
            }
        }

        /// <summary>Send the ship to a drone, for up to two minutes.</summary>
        internal static void CallTo(int droneViewId, string by)
        {
            // A new call replaces any earlier one and runs for 120 seconds; an empty caller name
            // is shown as a pilot.
            callDroneViewId = droneViewId;
            callUntil = Time.time + 120f;
            callerName = string.IsNullOrEmpty(by) ? "a pilot" : by;
            Plugin.Log.LogInfo("Void Hive Mind called to drone " + droneViewId + " by " + callerName);
        }

        /// <summary>The velocity that brings the ship to the called drone, holding a little
        /// off it so they don't collide, easing down as it gets close.</summary>
        private bool CallVelocity(Vector3 position, float topSpeed, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (callDroneViewId == 0) { return false; }
            if (Time.time > callUntil)
            {
                Plugin.Log.LogInfo("Void Hive Mind: gave up coming to " + callerName + "'s drone (2 min)");
                callDroneViewId = 0;
                return false;
            }
            // A drone whose Photon view can no longer be found ends the call.
            PhotonView view = PhotonView.Find(callDroneViewId);
            if (view == null)
            {
                Plugin.Log.LogInfo("Void Hive Mind: " + callerName + "'s drone is gone; call ended");
                callDroneViewId = 0;
                return false;
            }
            Vector3 toDrone = view.transform.position - position;
            float distance = toDrone.magnitude;
            // Within 250 m the call counts as done. The pace below aims to stop about 200 m off,
            // leaving a 50 m margin before the call ends.
            if (distance < 250f)
            {
                Plugin.Log.LogInfo("Void Hive Mind: reached " + callerName + "'s drone");
                callDroneViewId = 0;
                return false;
            }
            float remaining = distance - 200f;
            // Braking curve of about 1.2 m/s² over the distance left before the 200 m stand-off,
            // plus 2 m/s, capped by MissionSpeed. Example: 450 m away leaves 250 m, so sqrt(2.4 ×
            // 250) + 2 ≈ 26.5 m/s.
            float pace = Mathf.Min(MissionSpeed(topSpeed, remaining), Mathf.Sqrt(1.2f * 2f * Mathf.Max(0f, remaining)) + 2f);
            velocity = toDrone / distance * pace;
            return true;
        }

        /// <summary>When the ship has come to a stop wanting to go somewhere well off its nose,
        /// and the way ahead is clear, run straight out first instead of turning in place.</summary>
        private bool PullAway(PlayerControlledShip ship, Vector3 position, Vector3 velocity, Vector3 flatForward, bool dodgingNow, ref Vector3 desired)
        {
            float deltaTime = Time.deltaTime;
            // A wanted speed over 6 m/s counts as wanting to move.
            bool wantsMove = desired.magnitude > 6f;

            // No pulling out while dodging
            if (dodgingNow)
            {
                pullAwayUntil = 0f;
                stoppedFor = 0f;
                return false;
            }

            // A pull-away in progress lasts at most four seconds. It ends sooner once the ship is
            // 35 m from where it started or no longer wants to move.
            if (Time.time < pullAwayUntil)
            {
                if ((position - pullAwayFrom).magnitude > 35f || !wantsMove)
                {
                    pullAwayUntil = 0f;
                    return false;
                }
                // Keeps at least 12 m/s along the level nose, or the current forward speed if
                // higher, while still allowing the wanted climb.
                desired = flatForward.normalized * Mathf.Max(12f, Vector3.Dot(velocity, flatForward.normalized)) + Vector3.up * desired.y;
                return true;
            }

            // Stopped means moving slowly, not zero
            if (velocity.magnitude < 3f && !wantsMove) { stoppedFor += deltaTime; return false; }
            // Time only builds up while the ship is slow and wants nothing; the stored time is
            // judged once a move is wanted. Example: idle at 1 m/s for 3 s, then a goal appears:
            // actuallyStopped is true. A ship merely slowing through 3 m/s has no stored time and
            // does not qualify.
            bool actuallyStopped = stoppedFor > 2f;
            // Any speed of 3 m/s or more clears the count.
            stoppedFor = velocity.magnitude < 3f ? stoppedFor : 0f;
            if (!actuallyStopped || !wantsMove) { return false; }
            // The count is used up here, so one stop leads to at most one pull-away.
            stoppedFor = 0f;

            // Already pointing where it wants to go: nothing to pull out for
            Vector3 flatTarget = Vector3.ProjectOnPlane(desired, Vector3.up);
            // A goal less than 35 degrees off the nose needs no pull-out; the ship simply turns as
            // it moves.
            if (flatTarget.sqrMagnitude < 1f || Vector3.Angle(flatForward, flatTarget) < 35f) { return false; }

            // Only straight out if the way is clear far enough to cover the whole turn;
            // otherwise the ship turns in place
            if (Blocked(position, flatForward.normalized, 20f, 80f, ship.transform.root, out string what))
            {
                Plugin.Log.LogInfo("Autopilot: can't pull straight out (" + what + " ahead), turning in place");
                return false;
            }
            // Four seconds at most; the 35 m check above usually ends it sooner.
            pullAwayUntil = Time.time + 4f;
            pullAwayFrom = position;
            Plugin.Log.LogInfo("Autopilot: pulling straight out before turning");
            desired = flatForward.normalized * 12f + Vector3.up * desired.y;
            return true;
        }

        /// <summary>Fly towards the nearest scannable object in the area that the ship has not
        /// scanned yet, until it is scanned or the search times out.</summary>
        private bool Explore(PlayerControlledShip ship, Vector3 position, float topSpeed, bool searching, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            ScanComponent scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            // Exploring is off when the configured range is zero or less, or when the ship has no
            // scan component.
            if (Plugin.AutopilotExploreRange.Value <= 0f || scan == null) { return false; }

            if (exploreTarget != null)
            {
                // Drop the target once it is gone or scanned
                if (!exploreTarget.Valid() || scan.IsScanned(exploreTarget))
                {
                    if (exploreTarget.Valid()) { Plugin.Log.LogInfo("Autopilot explore: " + exploreName + " scanned"); }
                    exploreTarget = null;
                }
            }
            // A target chased longer than the timeout is put aside for 300 s, so the next search
            // picks something else.
            if (exploreTarget != null && Time.time - exploreSince > Plugin.AutopilotExploreTimeout.Value)
            {
                Plugin.Log.LogInfo("Autopilot explore: gave up on " + exploreName);
                exploreIgnoredUntil[exploreTarget.GetInstanceID()] = Time.time + 300f;
                exploreTarget = null;
            }
            // Searches at most every two seconds while there is no target.
            if (exploreTarget == null && Time.time >= nextExploreSearch)
            {
                nextExploreSearch = Time.time + 2f;
                exploreTarget = FindUnexplored(ship, scan, position, searching);
                if (exploreTarget != null)
                {
                    exploreSince = Time.time;
                    exploreName = exploreTarget.name.Replace("(Clone)", "").Trim();
                }
            }
            if (exploreTarget == null) { return false; }

            Vector3 offset = exploreTarget.WorldPosition - position;
            // Inside the ship's own scanning circle there is nothing left to do
            float stopAt = Mathf.Max(100f, ship.passiveScanRadius.Value * 0.6f);
            // Speed eases down with the distance still to cover: a quarter of it plus 5 m/s,
            // capped at the configured fraction of top speed. Example: 200 m left gives 55 m/s and
            // 20 m left gives 10 m/s.
            float remaining = Mathf.Max(0f, offset.magnitude - stopAt);
            float pace = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value), remaining * 0.25f + 5f);
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            // Horizontal and vertical are set separately. The climb is scaled by the share of the
            // way still left, so height is matched gradually and is zero once inside the stop
            // circle.
            velocity = flat.sqrMagnitude > 1f ? flat.normalized * pace : Vector3.zero;
            velocity.y = remaining > 0f ? Vertical(offset.y * Mathf.Clamp01(remaining / Mathf.Max(1f, offset.magnitude))) : 0f;
            return true;
        }

        /// <summary>Nearest scannable object in range that the ship hasn't scanned. Enemy craft
        /// are left out, except that while searching the bigger enemy ships count too.</summary>
        private OrbitObject FindUnexplored(PlayerControlledShip ship, ScanComponent scan, Vector3 position, bool searching = false)
        {
            GameSessionSector sector = ship.Sector;
            if (sector == null) { return null; }
            // While searching the ship looks much further afield
            float range = searching ? Mathf.Max(Plugin.AutopilotExploreRange.Value, MaxObjectiveDistance) : Plugin.AutopilotExploreRange.Value;
            OrbitObject best = null;
            float bestDistance = float.MaxValue;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || !orbit.CanBeScanned) { continue; }
                if (orbit == ship || orbit is CarryableObject || orbit is IProjectile) { continue; }
                if (orbit is IProximityMine || DroneController.IsDrone(orbit)) { continue; }
                // Enemy craft are skipped, except while searching, when only small fighters are
                // still skipped and bigger enemy ships can be hunted.
                if (orbit is ISpaceCraft craftTarget && craftTarget.IsObjectFromEnemyFaction(ship) && !(searching && !IsSmallFighter(orbit))) { continue; }
                if (scan.IsScanned(orbit)) { continue; }
                // Objects given up on recently stay out until their ignore time passes.
                if (exploreIgnoredUntil.TryGetValue(orbit.GetInstanceID(), out float clearAt) && Time.time < clearAt) { continue; }
                float distance = Vector3.Distance(orbit.WorldPosition, position);
                // Skipped when within the ship's own radius, out of range, or not nearer than the
                // best so far, so the nearest remaining object wins.
                if (distance < InsideShipRadius || distance > range || distance >= bestDistance) { continue; }
                best = orbit;
                bestDistance = distance;
            }
            return best;
        }

        /// <summary>Thrust for a speed error, with a small dead zone so that tiny errors
        /// don't keep the engines twitching.</summary>
        private static float SoftThrust(float error, float maxVelocity)
        {
            if (Mathf.Abs(error) < 0.5f) { return 0f; }
            return Mathf.Clamp((error - Mathf.Sign(error) * 0.5f) / Mathf.Max(20f, maxVelocity * 0.8f), -1f, 1f);
        }

        /// <summary>True when there is solid geometry (not a ship or its own bits) within the
        /// radius of the point.</summary>
        private static bool ObstacleNear(Vector3 point, float radius, Transform shipRoot, out string what)
        {
            what = "";
            // A zero or negative radius never reports an obstacle.
            if (radius <= 0f) { return false; }
            // Triggers are ignored, and only the first 32 overlapping colliders are examined.
            int n = Physics.OverlapSphereNonAlloc(point, radius, NearColliders, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                // Huge non-mesh volumes such as zones would otherwise make every point look
                // blocked.
                if (IsHugeVolume(NearColliders[i])) { continue; }
                if (IsObstacle(NearColliders[i], shipRoot, out what)) { return true; }
            }
            return false;
        }

        /// <summary>True while there is a gravity scoop powered and able to take a carryable
        /// that is not already inside it.</summary>
        private bool ScoopReady(PlayerControlledShip ship)
        {
            // The scoop and its attractor are cached and looked up again only when either is
            // missing.
            if (scoop == null || attractor == null)
            {
                scoop = ship.GetModules<GravityScoopModule>().FirstOrDefault();
                attractor = scoop != null ? scoop.GetComponentInChildren<CarryableAttractor>(true) : null;
            }
            // The first failing check gives the reason, and null means ready. The scoop's sockets
            // being full stops looting.
            string reason = scoop == null || attractor == null ? "no gravity scoop"
                : !scoop.IsPowered ? "gravity scoop unpowered"
                : scoop.AreSocketsFull() ? "gravity scoop full"
                : null;
            if (reason != lastScoopState)
            {
                lastScoopState = reason;
                Plugin.Log.LogInfo("Autopilot loot: " + (reason ?? "gravity scoop ready"));
            }
            return reason == null;
        }

        /// <summary>Fly into nearby loot so the scoop's own stream takes it, then stop on the
        /// spot once it is being pulled in. "goal" is where the next mission objective is,
        /// when there is one; "drones" is where the drones are - loot too far from them is
        /// not worth taking. "facing" carries the wanted turn in its x.</summary>
        private bool Loot(PlayerControlledShip ship, Vector3 position, Vector3? drones, Vector3? goal, float topSpeed, out Vector3 velocity, out Vector3 facing)
        {
            velocity = Vector3.zero;
            facing = Vector3.zero;

            // Still backing clear after taking something: no creeping back at it on the
            // same tick, which just re-pulled the same leftover
            if (Time.time < lootHoldUntil && attractor != null)
            {
                // The hold needs the attractor, whose forward was saved as the hold direction; the
                // ship keeps drifting that way at creep speed.
                velocity = lootHoldDirection * Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value);
                return true;
            }

            // Looting is off at a range of zero or less or without a ready scoop, and any current
            // target is dropped then.
            if (Plugin.AutopilotLootRange.Value <= 0f || !ScoopReady(ship)) { lootTarget = null; return false; }

            // A target that stops counting as loot is either secured or on its way in;
            // give the intake a few seconds before calling it collected
            bool intaking = false;
            if (lootTarget != null && !IsLoot(lootTarget))
            {
                // Collected once secured, or once six seconds have passed since intake started.
                // Either way the ship backs along the nozzle's forward for two seconds, so it does
                // not creep straight back at leftovers.
                if (Secured(lootTarget) || (lootIntakeSince > 0f && Time.time - lootIntakeSince > 6f))
                {
                    Plugin.Log.LogInfo("Autopilot loot: " + lootName + " collected");
                    SectorSummary.AddLoot();
                    lootTarget = null;
                    lootIntakeSince = 0f;
                    lootHoldUntil = Time.time + 2f;
                    lootHoldDirection = attractor.transform.forward;
                    velocity = lootHoldDirection * Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value);
                    return true;
                }
                intaking = true;
                // Intake start is stamped once and kept until the item is counted as collected.
                if (lootIntakeSince <= 0f) { lootIntakeSince = Time.time; }
            }
            // Pulling covers an item in the attractor's list as well as one already past counting
            // as loot.
            bool pulling = lootTarget != null && (intaking || attractor.AttractObjectList.Contains(lootTarget));
            if (pulling)
            {
                lootSince = Time.time;
                // The pull timer starts on the first tick of a pull, not again on each tick.
                if (!wasPulling)
                {
                    lootPullStart = Time.time;
                    Plugin.Log.LogInfo("Autopilot loot: " + lootName + " caught by the scoop, easing in");
                }
                // Held in the pull without coming in means it is wedged on something, so let it go
                if (Time.time - lootPullStart > 15f)
                {
                    Plugin.Log.LogInfo("Autopilot loot: " + lootName + " held in the scoop's pull for 15 s without coming in, giving up");
                    lootIgnoredUntil[lootTarget.GetInstanceID()] = Time.time + 120f;
                    lootTarget = null;
                    pulling = false;
                }
            }
            wasPulling = pulling;
            // lootSince is refreshed on every pulling tick, so this timeout only runs while the
            // scoop has not caught the item.
            if (lootTarget != null && Time.time - lootSince > Plugin.AutopilotLootTimeout.Value)
            {
                Plugin.Log.LogInfo("Autopilot loot: gave up on " + lootName);
                lootIgnoredUntil[lootTarget.GetInstanceID()] = Time.time + 120f;
                lootTarget = null;
            }
            // A new target is searched for once a second. Finding one resets the closest-distance
            // and progress trackers, so its overshoot and stuck checks start fresh.
            if (lootTarget == null && Time.time >= nextLootSearch)
            {
                nextLootSearch = Time.time + 1f;
                lootTarget = FindLoot(position, drones, goal);
                if (lootTarget != null)
                {
                    lootSince = Time.time;
                    lootName = lootTarget.name.Replace("(Clone)", "").Trim();
                    lootClosest = float.MaxValue;
                    lootProgressDistance = float.MaxValue;
                    lootProgressAt = Time.time;
                }
            }
            if (lootTarget == null) { return false; }

            // Where the item is, relative to the scoop's nozzle
            Vector3 target = lootTarget.transform.position;
            Vector3 nozzle = attractor.transform.position;
            Vector3 offset = target - nozzle;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            // Half the attractor's reach, at least 10 m; the approach is meant to be down to creep
            // speed by there.
            float captureRange = Mathf.Max(10f, attractor.MaxRange.Value * 0.5f);

            float distance = offset.magnitude;

            // Moving well away from the closest it has been means it was overshot
            lootClosest = Mathf.Min(lootClosest, distance);
            // Not applied while pulling. Example: the item's closest was 40 m and it is now 125 m
            // away, more than 80 m past its best, so it is ignored for a minute.
            if (!pulling && distance > lootClosest + 80f)
            {
                Plugin.Log.LogInfo("Autopilot loot: overshot " + lootName + " (" + distance.ToString("0") + " m away, was " + lootClosest.ToString("0") + " m), giving up on it");
                lootIgnoredUntil[lootTarget.GetInstanceID()] = Time.time + 60f;
                lootTarget = null;
                return false;
            }
            // Progress counts only in steps of 5 m, so small drift does not keep resetting the
            // clock.
            if (distance < lootProgressDistance - 5f)
            {
                lootProgressDistance = distance;
                lootProgressAt = Time.time;
            }
            // No progress for a while with the ship moving, or caught on the hull: give up on it
            bool stuck = !pulling && Time.time - lootProgressAt > 6f &&
                         ship.Platform != null && ship.Platform.Velocity.magnitude > 2f;
            bool onHull = !pulling && TouchingShip(target, ship.transform.root);
            if (stuck || onHull)
            {
                Plugin.Log.LogInfo("Autopilot loot: " + lootName + " " + (onHull ? "is caught on the ship's hull" : "isn't getting any closer (" + distance.ToString("0") + " m)") + ", giving up on it");
                lootIgnoredUntil[lootTarget.GetInstanceID()] = Time.time + 20f;
                lootTarget = null;
                return false;
            }
            lootDistance = distance;
            lootPulling = pulling;
            // Creep in once close; further out, come in no faster than can be braked down
            // to the capture range
            float creep = distance > 8f ? Mathf.Max(0.5f, Plugin.AutopilotLootCreepSpeed.Value) : 0f;
            float speedTarget = creep;
            if (!pulling)
            {
                float braking = Mathf.Max(0f, distance - captureRange);
                // A speed the configured braking can take down to the capture range, sqrt(2 ×
                // braking × distance), on top of the creep and capped at the cruise fraction.
                // Example: braking 1 m/s², 50 m beyond capture range and creep 2 gives 2 + 10 = 12
                // m/s.
                speedTarget = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value), creep + Mathf.Sqrt(2f * Mathf.Max(0.2f, Plugin.AutopilotLootBraking.Value) * braking));
            }
            // Travel along the nozzle's forward when the item is in the pull, or close and
            // ahead of it; otherwise head straight at the item
            Vector3 forward = attractor.transform.forward;
            // Close means within twice the attractor's reach or 60 m, whichever is larger.
            bool reachingOut = pulling || distance < Mathf.Max(60f, attractor.MaxRange.Value * 2f);
            // A dot product above 0.7 of the distance means the item lies within about 45 degrees
            // of the nozzle's forward.
            bool carries = Vector3.Dot(forward, offset) > 0.7f * distance;
            // Driving along the nozzle's forward keeps the item lined up with it, instead of
            // swinging the ship round on its way in.
            Vector3 drive = pulling || (reachingOut && carries) ? forward
                          : offset.sqrMagnitude > 0.01f ? offset.normalized : Vector3.zero;
            velocity = drive * speedTarget;
            // The height matched is the item's against the nozzle's, not against the ship's
            // centre.
            velocity.y = Vertical(target.y - nozzle.y);

            // Being pulled in close: no turning
            if (pulling && distance < 40f)
            {
                facing.x = 0f;
            }
            else if (offset.magnitude < Mathf.Max(InsideShipRadius, attractor.MaxRange.Value * 4f))
            {
                // Near: turn the nozzle towards the item
                Vector3 heading = Vector3.ProjectOnPlane(attractor.transform.forward, Vector3.up);
                // Facing carries the wanted yaw in degrees in its x, which Steer uses as the turn
                // unless a dodge is under way.
                facing.x = Vector3.SignedAngle(heading, flat, Vector3.up);
            }
            else
            {
                // Far: face the way the ship is travelling
                Vector3 nose = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
                facing.x = Vector3.SignedAngle(nose, Vector3.ProjectOnPlane(velocity, Vector3.up), Vector3.up);
            }
            return true;
        }

        /// <summary>True when something that belongs to the ship is within a few metres
        /// of the point.</summary>
        private static bool TouchingShip(Vector3 point, Transform shipRoot)
        {
            if (shipRoot == null) { return false; }
            // Looks 5 m around the point. Any collider rooted in the ship, or with a rigidbody
            // rooted in it, counts as touching.
            int n = Physics.OverlapSphereNonAlloc(point, 5f, NearColliders, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider col = NearColliders[i];
                if (col == null) { continue; }
                if (col.transform.root == shipRoot || (col.attachedRigidbody != null && col.attachedRigidbody.transform.root == shipRoot))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Nearest loose carryable in the sector, within range and not already
        /// ignored. Ones the scoop will not accept anyway are skipped. When there is a mission
        /// objective or drones nearby, only loot along that way counts.</summary>
        private CarryableObject FindLoot(Vector3 position, Vector3? drones, Vector3? goal)
        {
            // Uses the active sector and the player's ship as the own hull, not the ship passed to
            // Steer.
            GameSessionSector sector = GameSessionManager.ActiveSector;
            if (sector == null) { return null; }
            float range = Plugin.AutopilotLootRange.Value;
            // While drones are out, loot more than 60% of the drones' relic range from their
            // centre is left out.
            float droneRange = DroneRelics.MaxRange * 0.6f;
            // Whose hull counts as ours: the player's ship
            Transform playerRoot = ClientGame.Current?.PlayerShip != null ? ClientGame.Current.PlayerShip.transform.root : null;
            float goalDistance = goal.HasValue ? Vector3.Distance(position, goal.Value) : 0f;

            // Everything loose and in range, nearest first; at most 12 are tried
            lootCandidates.Clear();
            foreach (CarryableObject item in sector.GetSectorObjectCategory<CarryableObjectsCategory>().SectorObjects)
            {
                // Items already in the attractor's pull are not candidates; Loot keeps such an
                // item through its own target.
                if (item == null || !IsLoot(item) || attractor.AttractObjectList.Contains(item)) { continue; }
                if (lootIgnoredUntil.TryGetValue(item.GetInstanceID(), out float ignoredUntil) && Time.time < ignoredUntil) { continue; }
                Vector3 worldPosition = item.transform.position;
                float distance = Vector3.Distance(worldPosition, position);
                if (distance > range) { continue; }
                // Off the way to the objective by more than 250 m
                if (goal.HasValue && distance > 250f && distance + Vector3.Distance(worldPosition, goal.Value) - goalDistance > 250f) { continue; }
                if (drones.HasValue && Vector3.Distance(worldPosition, drones.Value) > droneRange) { continue; }
                // A rarer thing is worth more than an equally close scrap
                lootCandidates.Add((item, distance - InsideShipRadius * RarityOf(item)));
            }
            // Ascending score, so the best candidate is tried first.
            lootCandidates.Sort((a, b) => a.Item2.CompareTo(b.Item2));
            int tried = 0;
            foreach ((CarryableObject item, _) in lootCandidates)
            {
                // Only items the scoop accepts use up one of the 12 tries; refused ones are passed
                // over without counting.
                if (tried >= 12) { break; }
                if (!ScoopAccepts(item)) { continue; }
                tried++;
                // One touching the ship is caught on the hull; say so only the first time
                if (TouchingShip(item.transform.position, playerRoot))
                {
                    if (lootSkipLogged.Add(item.GetInstanceID())) { Plugin.Log.LogInfo("Autopilot loot: skipping " + item.name.Replace("(Clone)", "").Trim() + " (caught on the ship's hull)"); }
                    continue;
                }
                // One close to an obstacle would drag the ship into it
                if (ObstacleNear(item.transform.position, Plugin.AutopilotLootClearance.Value, playerRoot, out string obstacle))
                {
                    if (lootSkipLogged.Add(item.GetInstanceID())) { Plugin.Log.LogInfo("Autopilot loot: skipping " + item.name.Replace("(Clone)", "").Trim() + " (within " + Plugin.AutopilotLootClearance.Value.ToString("0") + " m of " + obstacle + ")"); }
                    continue;
                }
                return item;
            }
            return null;
        }

        /// <summary>How hard a carryable is to come by, from the game's unlock catalogue:
        /// 0 for common up to 4; 0 when it can't be looked up.</summary>
        private static int RarityOf(CarryableObject item)
        {
            // The rarity is clamped to 0 to 4 and any lookup failure gives 0, so such items rank
            // as common.
            try { return Mathf.Clamp((int)ResourceAssetContainer<UnlockContainer, UnityEngine.Object, UnlockItemDef>.Instance.GetRarity(item.assetGuid), 0, 4); }
            catch { return 0; }
        }

        /// <summary>Whether any of the scoop's sockets would take the item, by the attractor's
        /// own check; assume yes when that can't be asked.</summary>
        private bool ScoopAccepts(CarryableObject item)
        {
            // The attractor's AnySocketAccepts is called by reflection; if the call cannot be made
            // it throws, and that counts as accepted.
            try { return Traverse.Create(attractor).Method("AnySocketAccepts", new object[] { item }).GetValue<bool>(); }
            catch { return true; }
        }

        /// <summary>True while the item is loose in space: active, with nobody carrying it and
        /// not parented under a platform.</summary>
        private static bool IsLoose(CarryableObject item)
        {
            return item != null && item.gameObject.activeInHierarchy && item.ParentPlatform == null && item.Carrier == null;
        }

        /// <summary>True once there is nothing left to fetch: it is gone or no longer loose,
        /// under this ship's own structure, or sitting in one of the scoop's sockets.</summary>
        private bool Secured(CarryableObject item)
        {
            if (item == null || !IsLoose(item)) { return true; }
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            // IsChildOf also holds for the root itself, so an item parented anywhere under the
            // ship counts as secured.
            if (ship != null && item.transform.IsChildOf(ship.transform.root)) { return true; }
            if (scoop != null && scoop.CarryablesSockets != null)
            {
                foreach (CarryablesSocket socket in scoop.CarryablesSockets)
                {
                    if (socket != null && socket.Payload == item) { return true; }
                }
            }
            return false;
        }

        /// <summary>Whether this carryable counts as loot: loose, in space, not right at the
        /// scoop's nozzle and not inside the scoop or under this ship's own structure.</summary>
        private bool IsLoot(CarryableObject item)
        {
            // Unlike Secured, this also rejects items near the nozzle, so an item can stop being
            // loot before it is secured; Loot uses that gap as the intake window.
            if (!IsLoose(item)) { return false; }
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            if (ship != null && item.transform.IsChildOf(ship.transform.root)) { return false; }
            if (attractor != null)
            {
                // Settled right at the nozzle: a leftover, not something to fetch
                Vector3 offsetFromNozzle = item.transform.position - attractor.transform.position;
                // Within 30 m of the nozzle, compared squared.
                if (offsetFromNozzle.sqrMagnitude < 30f * 30f) { return false; }
            }
            if (scoop != null && scoop.CarryablesSockets != null)
            {
                foreach (CarryablesSocket socket in scoop.CarryablesSockets)
                {
                    if (socket != null && socket.Payload == item) { return false; }
                }
            }
            return true;
        }

        /// <summary>While cruising, steer the ship according to the focus lever: drones,
        /// objectives, loot, exploring or roaming, then dodge, avoid obstacles and turn.</summary>
        private void Steer(PlayerControlledShip ship, ShipEngine engine)
        {
            MovingSpacePlatform movement = engine.ShipMovementController;
            Vector3 position = ship.transform.position;
            Vector3 velocity = movement.Velocity;
            Vector3 maxVelocity = ShipPilotHelper.MaxVelocity(movement, engine);
            // Forward top speed drives most of the speeds below, with a floor of 1 so ratios never
            // divide by zero.
            float topSpeed = Mathf.Max(1f, maxVelocity.z);
            maxClimb = Mathf.Max(2f, maxVelocity.y);
            Focus focus = CurrentFocus;
            // The focus is announced once per change, using the enum value as the index into
            // FocusNames.
            if (focus != lastFocus)
            {
                lastFocus = focus;
                Plugin.Log.LogInfo("Void Hive Mind focus: " + AutopilotAssets.FocusNames[(int)focus]);
                Chat("Void Hive Mind focus: " + AutopilotAssets.FocusNames[(int)focus]);
            }

            bool hasDrones = TryGetDroneCentre(out Vector3 droneCentre);
            // The drones focus follows only when there are live drones.
            bool followingDrones = focus == Focus.Drones && hasDrones;
            // On the objectives switch with no objective in sight, go looking further afield
            bool searching = focus == Focus.Objectives && !objectiveCentre.HasValue;
            Mode next;
            Vector3 desired;
            // Base choice in priority order: drones focus with drones, objective centre, search
            // for an objective, any live drones, exploring unless evasive, then roaming. The
            // blocks below override it in turn.
            if (followingDrones)
            {
                next = Mode.FollowDrones;
                desired = Follow(position, droneCentre, topSpeed);
            }
            else if (objectiveCentre.HasValue)
            {
                next = Mode.CircleObjective;
                desired = Orbit(position, objectiveCentre.Value, topSpeed);
            }
            else if (searching && Explore(ship, position, topSpeed, true, out Vector3 huntVelocity))
            {
                next = Mode.Explore;
                desired = huntVelocity;
            }
            else if (hasDrones)
            {
                next = Mode.FollowDrones;
                desired = Follow(position, droneCentre, topSpeed);
            }
            else if (focus != Focus.Evasive && Explore(ship, position, topSpeed, false, out Vector3 exploreVelocity))
            {
                next = Mode.Explore;
                desired = exploreVelocity;
            }
            else
            {
                next = Mode.Roam;
                desired = Roam(position, topSpeed);
            }

            Vector3? facing = null;
            // Where the next mission step is, on the objectives switch
            Vector3? desiredGoal = focus != Focus.Objectives ? null : (flyToPoint ?? evaPoint ?? attackPoint ?? (defendPoint ?? objectiveCentre));

            // Loot overrides the base choice except on the evasive focus; mission steps below can
            // still override loot.
            if (focus != Focus.Evasive && Loot(ship, position, hasDrones ? (Vector3?)droneCentre : null, desiredGoal, topSpeed, out Vector3 lootVelocity, out Vector3 lootFacing))
            {
                next = Mode.CollectLoot;
                desired = lootVelocity;
                facing = lootFacing;
            }

            float? turn = null;
            // On the objectives focus a mission step beats loot: fly-to first, then EVA parking,
            // defending, attacking.
            if (focus == Focus.Objectives)
            {
                if (flyToPoint.HasValue)
                {
                    next = Mode.FlyToObjective;
                    desired = FlyTo(position, topSpeed);
                    facing = null;
                }
                else if (evaPoint.HasValue)
                {
                    next = Mode.ParkForEva;
                    desired = ParkForEva(ship, position, velocity, movement.SyncedTransform.forward, maxVelocity, topSpeed, out float parkTurn);
                    // A NaN from parking means there is no turn request, so the heading from the
                    // wanted velocity is used instead.
                    turn = float.IsNaN(parkTurn) ? null : parkTurn;
                    facing = null;
                }
                else if (defendPoint.HasValue)
                {
                    next = Mode.Defend;
                    desired = OrbitAt(position, defendPoint.Value, topSpeed, Plugin.AutopilotDefendRadius.Value);
                    facing = null;
                }
                else if (attackPoint.HasValue)
                {
                    next = Mode.Attack;
                    desired = OrbitAt(position, attackPoint.Value, topSpeed, Plugin.AutopilotAttackRadius.Value);
                    facing = null;
                }
            }
            else if (focus == Focus.Drones && !hasDrones && attackPoint.HasValue)
            {
                // No drones out: the mission's fight is the thing to go to
                next = Mode.Attack;
                desired = OrbitAt(position, attackPoint.Value, topSpeed, Plugin.AutopilotAttackRadius.Value);
                facing = null;
            }

            // Drifted too far from the area: come back
            if (areaCentre.HasValue && (next == Mode.Roam || next == Mode.Explore || next == Mode.CollectLoot || next == Mode.CircleObjective || next == Mode.Hold) && Vector3.Distance(position, areaCentre.Value) > areaRadius + 600f)
            {
                next = Mode.ReturnToArea;
                desired = (areaCentre.Value - position).normalized * topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
                facing = null;
            }

            // Boss orbit overrides every choice so far, including mission steps.
            OrbitObject foundBoss = FindBoss(ship, position);
            if (foundBoss != null)
            {
                next = Mode.BossOrbit;
                desired = BossOrbit(position, foundBoss.WorldPosition, topSpeed);
                facing = null;
                turn = null;
            }

            // The evasive focus overrides boss and mission choices with a retreat, or holds still
            // when no threat is near.
            if (focus == Focus.Evasive)
            {
                desired = Retreat(ship, position, topSpeed, out bool threatened);
                next = threatened ? Mode.Retreat : Mode.SafeHold;
                facing = null;
                turn = null;
            }

            // A drone call beats every focus.
            if (CallVelocity(position, topSpeed, out Vector3 calledVelocity))
            {
                next = Mode.ComeToDrone;
                desired = calledVelocity;
                facing = null;
                turn = null;
            }

            // A parking test beats everything except crew outside, and feeds its own target in as
            // the EVA point.
            if (ParkTest.Active)
            {
                evaPoint = ParkTest.Target;
                evaText = string.Format("park test {0}", ParkTest.Trial);
                next = Mode.ParkForEva;
                desired = ParkForEva(ship, position, velocity, movement.SyncedTransform.forward, maxVelocity, topSpeed, out float testTurn);
                turn = float.IsNaN(testTurn) ? null : testTurn;
                facing = null;
            }

            // Crew outside is the last override: the ship holds still, with no dodging, jinking or
            // turning.
            bool crewOutside = CrewOutside(ship);
            if (crewOutside)
            {
                next = Mode.CrewOutside;
                desired = Vector3.zero;
                facing = null;
                turn = null;
            }

            // Fire dodging works on every focus; the evasive focus reaches further
            bool evasive = focus == Focus.Evasive;
            Vector3 baseDesired = desired;
            // On the evasive focus the dodge range widens by 1.5 and the miss margin doubles.
            Vector3 evade = crewOutside ? Vector3.zero : Evade(ship, position, velocity, evasive ? 1.5f : 1f, evasive ? 2f : 1f);
            // Cramped is rechecked every half second and means something solid within 150 m.
            if (Time.time >= nextCrampedCheck)
            {
                nextCrampedCheck = Time.time + 0.5f;
                cramped = ObstacleNear(position, InsideShipRadius, ship.transform.root, out _);
            }
            // Jinking only when no dodge is under way, nobody is outside, the ship is not parking
            // and not cramped.
            Vector3 jink = evade == Vector3.zero && !crewOutside && next != Mode.ParkForEva && !cramped ? Jink(ship, position, evasive ? 1.5f : 1f) : Vector3.zero;
            bool dodgingNow = evade != Vector3.zero;
            if (dodgingNow)
            {
                // Dodge at full top speed, or half when cramped or parking, mixed with 30% of the
                // original wish (10% on evasive). Example: top speed 60 and an evade of length 1
                // give 60 m/s sideways plus 30% of the goal velocity.
                float pace = topSpeed * (cramped || next == Mode.ParkForEva ? 0.5f : 1f);
                desired = evade * pace + desired * (evasive ? 0.1f : 0.3f);
            }
            else if (jink != Vector3.zero)
            {
                // The jink uses the configured strength, scaled to 60% off the evasive focus, and
                // keeps 70% of the wish (40% on evasive).
                float strength = Mathf.Clamp01(Plugin.AutopilotJinkStrength.Value) * (evasive ? 1f : 0.6f);
                desired = jink * topSpeed * strength + desired * (evasive ? 0.4f : 0.7f);
            }
            // A big attack replaces the whole wish with a sideways break and cancels jinking. It
            // is not tried while already dodging shots, parking, cramped or with crew outside.
            if (!crewOutside && !dodgingNow && next != Mode.ParkForEva && !cramped && BigAttackDodge(ship, position, topSpeed, out Vector3 bigDodge))
            {
                desired = bigDodge;
                jink = Vector3.zero;
            }
            else if (!crewOutside && next == Mode.FollowDrones && hasDrones)
            {
                CatchUpBoost(ship, position, droneCentre);
            }
            bool jinkingNow = jink != Vector3.zero;
            if (jinkingNow && !jinking)
            {
                Plugin.Log.LogInfo("Autopilot: jinking (" + jinkThreats + " enemies on the ship)");
            }
            jinking = jinkingNow;

            // A change in following while in the follow mode switches the status between following
            // and staying near the drones.
            bool followChanged = next == Mode.FollowDrones && following != shownFollowing;
            shownFollowing = following;
            // The status line refreshes on a mode, dodge or follow change. Log and chat lines come
            // only on mode or follow changes, so dodges do not flood the chat.
            if (next != mode || dodgingNow != dodging || followChanged)
            {
                string task;
                switch (next)
                {
                    case Mode.CircleObjective: task = "circling the objective"; break;
                    case Mode.ComeToDrone: task = "coming to " + callerName + "'s drone"; break;
                    case Mode.SafeHold: task = "clear of enemies, holding for repairs"; break;
                    case Mode.Retreat: task = "retreating from enemies"; break;
                    case Mode.Attack: task = "attacking (" + planText + ")"; break;
                    case Mode.Defend: task = "defending (" + planText + ")"; break;
                    case Mode.ParkForEva: task = "parking for the EVA step (" + evaText + ")"; break;
                    case Mode.CrewOutside: task = "crew outside, holding still"; break;
                    case Mode.ReturnToArea: task = "heading back to the area"; break;
                    case Mode.Roam: task = "roaming the area"; break;
                    case Mode.BossOrbit: task = "orbiting the boss (" + bossName + ")"; break;
                    case Mode.FlyToObjective: task = "heading to the objective (" + flyToText + ")"; break;
                    case Mode.Explore: task = "exploring (" + exploreName + ")"; break;
                    case Mode.CollectLoot: task = "collecting loot (" + lootName + ")"; break;
                    case Mode.FollowDrones: task = following ? "following the drones" : "staying near the drones"; break;
                    default: task = "holding position"; break;
                }
                if (next != mode || followChanged)
                {
                    Plugin.Log.LogInfo("Autopilot: " + task);
                    Chat("Void Hive Mind: " + task);
                }
                // First letter capitalised for the status display; every task text is non-empty.
                HiveMindStatus.SetTask(char.ToUpperInvariant(task[0]) + task.Substring(1));
                if (dodgingNow && !dodging)
                {
                    Plugin.Log.LogInfo("Autopilot: evading incoming fire");
                }
                mode = next;
                dodging = dodgingNow;
            }

            // Yaw-only frame from the level nose, so the thrust axes stay level with the horizon
            // whatever the ship's pitch or roll.
            Vector3 flatForward = Vector3.ProjectOnPlane(movement.SyncedTransform.forward, Vector3.up);
            // A nose pointing straight up or down falls back to world forward.
            if (flatForward.sqrMagnitude < 0.0001f) { flatForward = Vector3.forward; }
            Quaternion frame = Quaternion.FromToRotation(Vector3.forward, flatForward);

            // Parking right up to the EVA objective: the objective itself is no obstacle
            avoidIgnorePoint = next == Mode.ParkForEva && evaPoint.HasValue && Vector3.Distance(position, evaPoint.Value) < 600f ? evaPoint : null;
            avoidIgnoreRadius = 25f;

            if (!crewOutside)
            {
                // Distance to the current goal limits the avoidance look-ahead, so obstacles
                // beyond the goal do not deflect the ship. Example: loot 120 m away keeps the
                // casts short of a rock 400 m behind it.
                float goalDistance = next == Mode.CollectLoot && lootTarget != null ? Vector3.Distance(lootTarget.transform.position, position)
                    : next == Mode.Explore && exploreTarget != null ? Vector3.Distance(exploreTarget.WorldPosition, position)
                    : next == Mode.FlyToObjective && flyToPoint.HasValue ? Vector3.Distance(flyToPoint.Value, position)
                    : next == Mode.ParkForEva && parkSpot.HasValue ? Vector3.Distance(ParkGoal(), position)
                    : float.MaxValue;
                // Within 150 m of the park spot the avoidance radius drops to 70%, so the
                // structure being parked at does not push the ship off.
                float radiusScale = next == Mode.ParkForEva && parkSpot.HasValue && Vector3.Distance(position, parkSpot.Value) < InsideShipRadius ? 0.7f : 1f;
                desired = Avoid(ship, position, desired, velocity, goalDistance, maxVelocity, radiusScale);
            }
            if (next == Mode.ParkForEva && !dodgingNow)
            {
                // The parking cap is the parking velocity plus 2 m/s with a 6 m/s floor, so
                // avoidance cannot ask for much more speed than parking does.
                desired = Vector3.ClampMagnitude(desired, Mathf.Max(6f, parkSpeedLimit));
            }
            // Pull-away runs after avoidance and may replace the wish; it is not used while
            // parking or with crew outside.
            bool pullingAway = !crewOutside && next != Mode.ParkForEva && PullAway(ship, position, velocity, flatForward, dodgingNow, ref desired);

            float deltaTime = Time.deltaTime;
            if (deltaTime > 0f)
            {
                // Finite difference per tick, smoothed with a 0.3 s time constant. At a 0.02 s
                // step each tick moves about 6% of the way to the new value.
                Vector3 accel = (velocity - lastVelocity) / deltaTime;
                smoothedAccel = Vector3.Lerp(smoothedAccel, accel, 1f - Mathf.Exp(-deltaTime / 0.3f));
            }
            lastVelocity = velocity;

            // Collecting loot steers on where the ship will be a moment from now
            bool looting = next == Mode.CollectLoot && !dodgingNow;
            // Looting compares the wish with the velocity expected ResponseLag seconds ahead,
            // using acceleration capped at 20 m/s². Example: 10 m/s now, accelerating at 2 m/s²,
            // wish 12: forecast 14, error −2, so it starts easing off already.
            Vector3 error = desired - (looting ? velocity + Vector3.ClampMagnitude(smoothedAccel, 20f) * ResponseLag : velocity);
            // While the scoop pulls and the ship is not faster than wanted, a braking error
            // (negative along the wish) is halved, so the forecast alone does not stop the ship
            // short of the item.
            if (next == Mode.CollectLoot && !dodgingNow && !avoiding && lootPulling && desired.sqrMagnitude > 0.01f && velocity.magnitude < desired.magnitude + 1f)
            {
                Vector3 along = desired.normalized;
                float braking = Vector3.Dot(error, along);
                if (braking < 0f) { error -= along * braking * 0.5f; }
            }
            if (next == Mode.CollectLoot && Time.time >= nextLootTelemetry)
            {
                nextLootTelemetry = Time.time + 2f;
                Vector3 shipVelocity = Quaternion.Inverse(ship.transform.rotation) * velocity;
                Plugin.Log.LogInfo(string.Format("Autopilot loot [{0}]: {1:0} m from the scoop{2}; moving {3:0.0} m/s ", lootName, lootDistance, lootPulling ? ", pulling" : "", velocity.magnitude)
                    + string.Format("(fwd {0:0.0}, side {1:0.0}, up {2:0.0}), wants {3:0.0} m/s{4}", shipVelocity.z, shipVelocity.x, shipVelocity.y, desired.magnitude, avoiding ? ", steering around " + avoidingWhat : ""));
            }

            // Error in the level frame: x sideways, y up, z forward.
            Vector3 local = Quaternion.Inverse(frame) * error;
            // An error of 30% of the side or vertical limit, or 20% of the forward limit, gives
            // full thrust, with at least 5 m/s. Example: max forward 50 m/s gives a divisor of 10,
            // so a 5 m/s shortfall asks for half thrust.
            Vector3 thrust = new Vector3(
                Mathf.Clamp(local.x / Mathf.Max(5f, maxVelocity.x * 0.3f), -1f, 1f),
                Mathf.Clamp(local.y / Mathf.Max(5f, maxVelocity.y * 0.3f), -1f, 1f),
                Mathf.Clamp(local.z / Mathf.Max(5f, maxVelocity.z * 0.2f), -1f, 1f));
            // Looting doubles these divisors, for gentler thrust near the scoop.
            if (looting)
            {
                thrust = new Vector3(
                    Mathf.Clamp(local.x / Mathf.Max(10f, maxVelocity.x * 0.6f), -1f, 1f),
                    Mathf.Clamp(local.y / Mathf.Max(10f, maxVelocity.y * 0.6f), -1f, 1f),
                    Mathf.Clamp(local.z / Mathf.Max(10f, maxVelocity.z * 0.4f), -1f, 1f));
            }

            // Flying backwards for long: turn round and go nose first for a while
            Vector3 localVelocity = Quaternion.Inverse(ship.transform.rotation) * velocity;
            // Reversing means backing faster than 2 m/s with over 70% of the speed going
            // backwards.
            bool reversing = localVelocity.z < -2f && -localVelocity.z > 0.7f * velocity.magnitude;
            reversingFor = reversing ? reversingFor + Time.deltaTime : 0f;
            // After 10 s of that the ship flies nose first for 5 s. A loot target is dropped for
            // 20 s, and parking switches to a nose-in finish.
            if (reversingFor > 10f && !crewOutside)
            {
                reversingFor = 0f;
                noseFirstUntil = Time.time + 5f;
                string dropping = next == Mode.CollectLoot && lootTarget != null ? ", dropping " + lootName + " for 20 s" : next == Mode.ParkForEva ? ", parking nose in" : "";
                Plugin.Log.LogInfo("Autopilot: reversing for 10 s, turning to fly nose first" + dropping);
                if (next == Mode.CollectLoot && lootTarget != null)
                {
                    lootIgnoredUntil[lootTarget.GetInstanceID()] = Time.time + 20f;
                    lootTarget = null;
                }
                if (next == Mode.ParkForEva) { parkNoseIn = true; }
            }
            if (Time.time < noseFirstUntil)
            {
                facing = null;
                turn = null;
            }

            float yaw = 0f;
            // While jinking and not avoiding, the heading follows the wish without the weave, so
            // the nose keeps pointing at the goal.
            Vector3 heading = Vector3.ProjectOnPlane(jinking && !avoiding && Time.time >= noseFirstUntil ? baseDesired : desired, Vector3.up);
            // When turning nose first with a wish of 5 m/s or less, the ship turns into its
            // velocity instead.
            if (Time.time < noseFirstUntil && heading.sqrMagnitude <= 25f)
            {
                heading = Vector3.ProjectOnPlane(velocity, Vector3.up);
            }
            float? turnBy = null;
            // Turn sources in order: none during pull-away or crew outside, loot facing, parking
            // turn, then the heading if the wish is over 5 m/s. Dodges skip loot facing and
            // parking turn.
            if (pullingAway || crewOutside) { turnBy = 0f; }
            else if (facing.HasValue && !dodgingNow) { turnBy = facing.Value.x; }
            else if (turn.HasValue && !dodgingNow) { turnBy = turn.Value; }
            else if (heading.sqrMagnitude > 25f) { turnBy = Vector3.SignedAngle(flatForward, heading, Vector3.up); }
            if (turnBy.HasValue)
            {
                float maxYawRate = Mathf.Max(0.0001f, Mathf.Abs(ShipPilotHelper.MaxAngularVelocity(movement, engine).y));
                // Proportional on the angle, damped by the yaw rate; 30 degrees gives full torque.
                // Example: 15 degrees to go while not turning gives 0.5, while turning at 80% of
                // the maximum rate the same way gives 0.5 − 0.64 = −0.14.
                yaw = Mathf.Clamp(turnBy.Value / 30f - movement.AngularVelocity.y / maxYawRate * 0.8f, -1f, 1f);
            }

            // The core's own thrust replaces the computed one only when parking is direct and
            // nothing else is steering.
            bool directPark = next == Mode.ParkForEva && parkDirect && !dodgingNow && !avoiding && !crewOutside;
            if (directPark) { thrust = parkThrust; }
            // The core is told the thrust actually sent, overrides included.
            if (next == Mode.ParkForEva) { parkCore.NoteApplied(ToV3(thrust)); }
            ParkLog.Row(ship, next == Mode.ParkForEva, parkCore, position, velocity, desired, thrust, flatForward, directPark, avoiding, dodgingNow, turnBy.GetValueOrDefault(), movement.AngularVelocity.y, maxVelocity);
            if (ParkTest.Active && next == Mode.ParkForEva)
            {
                ParkTest.Tick(ship, parkCore, position, velocity, flatForward);
            }
            // Both inputs are overwritten under the same key every tick.
            engine.ThrustInputs[InputKey] = thrust;
            engine.TorqueInputs[InputKey] = Vector3.up * yaw;
        }

        /// <summary>Circle the centre at the configured radius and height.</summary>
        private static Vector3 Orbit(Vector3 position, Vector3 centre, float topSpeed)
        {
            // Radius at least 50 m. The tangent, up crossed with outward, runs level round the
            // centre. The radial correction is a quarter of the radius error, capped at the cruise
            // speed. Example: radius 500 m and 700 m out gives −50 m/s inward, within the cap.
            float radius = Mathf.Max(50f, Plugin.AutopilotOrbitRadius.Value);
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
            // Height is held at the configured boss orbit height above the centre, at a quarter of
            // the difference capped to half the speed, and the whole result to top speed.
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp((radius - distance) * 0.25f, -speed, speed)
                + Vector3.up * Mathf.Clamp((Plugin.AutopilotBossOrbitHeight.Value - offset.y) * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>Keep near the drones: start following once the nearest is further than
        /// the restart distance, stop once within the follow distance.</summary>
        private Vector3 Follow(Vector3 position, Vector3 drones, float topSpeed)
        {
            Vector3 toDrones = drones - position;
            // Starting and stopping go by the nearest drone, while the heading is towards the
            // centre of all live drones.
            float nearest = NearestDroneDistance(position);
            float stopAt = Mathf.Max(50f, Plugin.AutopilotFollowDistance.Value);
            float restartAt = stopAt * Mathf.Max(1.1f, Plugin.AutopilotFollowRestart.Value);
            // Example: a follow distance of 200 and a restart factor of 1.5 start following beyond
            // 300 m and stop inside 200 m, so the ship does not flick on and off around one
            // distance.
            if (!following && nearest > restartAt)
            {
                following = true;
            }
            else if (following && nearest < stopAt)
            {
                following = false;
            }
            if (!following) { return Vector3.zero; }
            // Pace is a quarter of the distance past the stop distance plus 5 m/s, capped at
            // cruise. Example: nearest 280 m with stop 200 gives 25 m/s.
            float pace = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value), (nearest - stopAt) * 0.25f + 5f);
            if (toDrones.sqrMagnitude <= 1f) { return Vector3.zero; }
            return toDrones.normalized * pace;
        }

        private static float NearestDroneDistance(Vector3 position)
        {
            // float.MaxValue when there is no live drone.
            float nearest = float.MaxValue;
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                {
                    nearest = Mathf.Min(nearest, Vector3.Distance(drone.transform.position, position));
                }
            }
            return nearest;
        }

        /// <summary>The average position of the live drones.</summary>
        private static bool TryGetDroneCentre(out Vector3 centre)
        {
            centre = Vector3.zero;
            int count = 0;
            foreach (DroneController drone in DroneController.ByBay.Values)
            {
                if (drone != null && drone.Craft != null && !drone.Craft.IsBeingDestroyed)
                {
                    centre += drone.transform.position;
                    count++;
                }
            }
            // No live drones gives false with a zero centre.
            if (count == 0) { return false; }
            centre /= count;
            return true;
        }

        /// <summary>Sideways push away from enemy projectiles that will pass close to the ship
        /// within the next few seconds; zero when nothing is coming.</summary>
        private static Vector3 Evade(PlayerControlledShip ship, Vector3 position, Vector3 velocity, float rangeScale, float marginScale)
        {
            GameSessionSector sector = ship.Sector;
            if (sector == null || Plugin.AutopilotDodgeRange.Value <= 0f) { return Vector3.zero; }
            Vector3 push = Vector3.zero;
            float range = Plugin.AutopilotDodgeRange.Value * rangeScale;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                SpaceCraft craft = orbit as SpaceCraft;
                // Only enemy projectiles that are SpaceCraft are considered.
                if (craft == null || !(orbit is IProjectile) || !((IOrbitObject)craft).IsObjectFromEnemyFaction(ship)) { continue; }
                Vector3 offset = craft.transform.position - position;
                if (offset.sqrMagnitude > range * range) { continue; }
                Vector3 relative = craft.Velocity - velocity;
                float relativeSqr = relative.sqrMagnitude;
                if (relativeSqr < 1f) { continue; }
                // Time of closest approach for straight-line relative motion, t =
                // −(offset·relative)/|relative|². Example: a shell 400 m ahead closing head-on at
                // 100 m/s gives t = 4 s.
                float time = -Vector3.Dot(offset, relative) / relativeSqr;
                // Closest approach already past, or more than 8 s away, is ignored.
                if (time <= 0f || time > 8f) { continue; }
                // Miss vector at closest approach; within the margin scaled by ship size it is a
                // threat.
                Vector3 miss = offset + relative * time;
                float margin = Plugin.AutopilotDodgeMargin.Value * ShipShape.Of(ship).Scale * marginScale;
                if (miss.magnitude > margin) { continue; }
                // Pushes away from the miss point at right angles to the shell's path. A near
                // dead-centre shot falls back to a level side perpendicular to the path.
                Vector3 away = Vector3.ProjectOnPlane(-miss, relative.normalized);
                if (away.sqrMagnitude < 1f)
                {
                    away = Vector3.Cross(relative.normalized, Vector3.up);
                }
                // Each shell adds up to 1, at full strength within 2 s; at 4 s it adds 0.5. The
                // sum is capped at 1.
                push += away.normalized * Mathf.Clamp01(2f / time);
            }
            return Vector3.ClampMagnitude(push, 1f);
        }

        /// <summary>Weave from side to side while enemies are targeting or aiming at the ship.</summary>
        private Vector3 Jink(PlayerControlledShip ship, Vector3 position, float rangeScale)
        {
            GameSessionSector sector = ship.Sector;
            float range = Plugin.AutopilotJinkRange.Value * rangeScale;
            if (sector == null || range <= 0f) { return Vector3.zero; }
            // The aim cone's half-angle is clamped to 1 to 90 degrees. An enemy whose forward lies
            // within it of the line to the ship counts as aiming.
            float aimCos = Mathf.Cos(Mathf.Clamp(Plugin.AutopilotJinkAimAngle.Value, 1f, 90f) * Mathf.Deg2Rad);
            Transform shipRoot = ship.transform.root;
            Vector3 threat = Vector3.zero;
            int threats = 0;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null) { continue; }
                ISpaceCraft craft = orbit as ISpaceCraft;
                if (craft == null || !craft.IsObjectFromEnemyFaction(ship) || orbit is IProjectile || orbit is IProximityMine) { continue; }
                Vector3 fromEnemy = position - orbit.transform.position;
                float distance = fromEnemy.magnitude;
                if (distance > range || distance < 1f) { continue; }
                if (!aiCache.TryGetValue(orbit, out NpcAI ai))
                {
                    ai = orbit.GetComponentInChildren<NpcAI>();
                    aiCache[orbit] = ai;
                }
                OrbitObject aggro = ai != null ? ai.HighestAggroEnemy : null;
                // Targeting means the AI's highest-aggro target is on this ship's root.
                bool targetingUs = aggro != null && aggro.transform.root == shipRoot;
                bool aimingAtUs = Vector3.Dot(orbit.transform.forward, fromEnemy / distance) > aimCos;
                if (targetingUs || aimingAtUs)
                {
                    threats++;
                    // Each threat adds 1/distance with a 50 m floor, so nearer enemies set the
                    // weave axis.
                    threat += fromEnemy / distance / Mathf.Max(50f, distance);
                }
            }
            if (aiCache.Count > 200) { aiCache.Clear(); }
            jinkThreats = threats;
            if (threats == 0) { return Vector3.zero; }
            Vector3 line = threat.sqrMagnitude > 0f ? threat.normalized : Vector3.forward;
            // The side changes at random every 1 to 2.5 s, or at once when there is none yet.
            if (Time.time >= nextJinkChange || jinkSide == Vector3.zero)
            {
                nextJinkChange = Time.time + UnityEngine.Random.Range(1f, 2.5f);
                Vector3 side = Vector3.Cross(Vector3.up, line);
                if (side.sqrMagnitude < 0.01f) { side = Vector3.right; }
                side.Normalize();
                // The new side is opposite the last one, so changes alternate left and right, with
                // a random up or down part.
                float flip = Vector3.Dot(jinkSide, side) > 0f ? -1f : 1f;
                jinkSide = (side * flip + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.6f)).normalized;
            }
            // The weave is kept at right angles to the threat line, so it never moves towards or
            // away from the enemies.
            Vector3 weave = Vector3.ProjectOnPlane(jinkSide, line);
            if (weave.sqrMagnitude <= 0.01f) { return Vector3.zero; }
            return weave.normalized;
        }

        /// <summary>Collect the markers of the active main missions' steps and their centre.</summary>
        private void RefreshObjective(PlayerControlledShip ship)
        {
            missionTargets.Clear();
            objectiveCentre = null;
            // Fly-to and plan refresh first, on the same one-second beat as the objective centre.
            RefreshFlyTo(ship);
            RefreshPlan(ship);
            List<Mission> missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null) { return; }
            Vector3 position = ship.transform.position;
            Vector3 sum = Vector3.zero;
            int count = 0;
            List<Transform> markers = null;
            foreach (Mission mission in missions)
            {
                // Side missions never add markers or set the objective centre.
                if (ReconSweep.IsSideMission(mission)) { continue; }
                foreach (MissionBehaviourState state in mission.BehaviourStates)
                {
                    if (state.Phase != MissionPhase.Active || state.Behaviour == null || !state.Behaviour.TryGetTransformsForMarkers(ref markers)) { continue; }
                    foreach (Transform marker in markers)
                    {
                        // Markers on the ship itself are skipped.
                        if (marker == null || marker.IsChildOf(ship.transform.root)) { continue; }
                        float distance = Vector3.Distance(marker.position, position);
                        if (distance < InsideShipRadius || distance > MaxObjectiveDistance) { continue; }
                        missionTargets.Add(marker);
                        sum += marker.position;
                        count++;
                    }
                }
            }
            if (count > 0)
            {
                objectiveCentre = sum / count;
            }
        }

        /// <summary>The nearest point an active step asks the ship to fly to: a fly-to step's
        /// targets, or the markers of a step whose text says to go somewhere.</summary>
        private void RefreshFlyTo(PlayerControlledShip ship)
        {
            flyToPoint = null;
            List<Mission> missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null) { return; }
            Vector3 position = ship.transform.position;
            float best = float.MaxValue;
            List<Transform> markers = null;
            foreach (Mission mission in missions)
            {
                if (ReconSweep.IsSideMission(mission)) { continue; }
                foreach (MissionBehaviourState state in mission.BehaviourStates)
                {
                    if (state.Phase != MissionPhase.Active || state.Behaviour == null) { continue; }
                    List<Vector3> points = new List<Vector3>();
                    float required;
                    // For fly-to steps the required distance and targets are read from private
                    // fields by reflection; destroyed targets are left out.
                    if (state.Behaviour is FlyToPoint)
                    {
                        required = Traverse.Create(state.Behaviour).Field("distanceRequired").GetValue<float>();
                        List<IOrbitObject> targets = Traverse.Create(state.Behaviour).Field("_targetObjects").GetValue<List<IOrbitObject>>();
                        if (targets != null)
                        {
                            points.AddRange(targets.Where(o => o != null && !o.IsDestroyed).Select(o => o.WorldPosition));
                        }
                    }
                    else
                    {
                        string text = SafeObjectiveText(state.Behaviour).ToLowerInvariant();
                        // Other steps qualify only when their text contains one of FlyToWords and
                        // they have markers; they use the configured approach distance.
                        if (!FlyToWords.Any(word => text.Contains(word)) || !state.Behaviour.TryGetTransformsForMarkers(ref markers)) { continue; }
                        required = Plugin.AutopilotApproachDistance.Value;
                        points.AddRange(markers.Where(t => t != null && !t.IsChildOf(ship.transform.root)).Select(t => t.position));
                    }
                    foreach (Vector3 point in points)
                    {
                        float distance = Vector3.Distance(point, position);
                        // The nearest point across all steps wins, and its required distance, at
                        // least 20 m, sets the stop distance.
                        if (distance < best && distance < MaxObjectiveDistance)
                        {
                            best = distance;
                            flyToPoint = point;
                            flyToDistance = Mathf.Max(20f, required);
                            flyToText = StripTags(SafeObjectiveText(state.Behaviour));
                        }
                    }
                }
            }
        }

        private static string SafeObjectiveText(MissionBehaviour behaviour)
        {
            // Null text or a throwing getter both become empty, so text checks never throw.
            try { return behaviour.ObjectiveText ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static string StripTags(string text)
        {
            // Removes anything in angle brackets, such as rich-text tags, before the text is shown
            // in status and logs.
            return Regex.Replace(text ?? string.Empty, "<[^>]+>", string.Empty);
        }

        /// <summary>Head for the fly-to point, slowing down to stop inside its required distance.</summary>
        private Vector3 FlyTo(Vector3 position, float topSpeed)
        {
            Vector3 offset = flyToPoint.Value - position;
            // Stops at 60% of the required distance, inside it. sqrt(6 × remaining) is the speed
            // from which braking at 3 m/s² stops in time. Example: required 200 m and 520 m away:
            // stop at 120 m, 400 m left, sqrt(2400) ≈ 49 m/s, capped by MissionSpeed.
            float stopAt = flyToDistance * 0.6f;
            float remaining = Mathf.Max(0f, offset.magnitude - stopAt);
            float pace = Mathf.Min(MissionSpeed(topSpeed, offset.magnitude), Mathf.Sqrt(6f * remaining));
            // Within 1 m of the stop point it asks for zero.
            if (remaining <= 1f) { return Vector3.zero; }
            return offset.normalized * pace;
        }

        /// <summary>True when a marker sits on a structure rather than on a ship.</summary>
        private static bool MarkerOnStructure(List<Transform> markers, Transform shipRoot)
        {
            foreach (Transform marker in markers)
            {
                if (marker == null || marker.IsChildOf(shipRoot)) { continue; }
                OrbitObject orbit = marker.GetComponentInParent<OrbitObject>();
                // A marker counts as on a structure when it has no orbit object, the object is not
                // a spacecraft, or its type name contains Platform.
                if (orbit == null || !(orbit is ISpaceCraft) || orbit.GetType().Name.Contains("Platform"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Work out what the mission steps want: an EVA spot, something to defend or
        /// something to attack. An EVA step in progress keeps its spot.</summary>
        private void RefreshPlan(PlayerControlledShip ship)
        {
            Vector3? previousEva = evaPoint;
            MissionBehaviourState previousState = evaState;
            // All three points are rebuilt each refresh; only the EVA point can carry over.
            attackPoint = defendPoint = evaPoint = null;
            evaState = null;
            try
            {
                RefreshPlanSteps(ship);
                // Hooks supply an EVA point only when no step gave one.
                if (!evaPoint.HasValue && AutopilotHooks.TryEvaPoint(ship.transform.position, MaxObjectiveDistance, out Vector3 hookPoint, out string hookText))
                {
                    evaPoint = hookPoint;
                    evaText = hookText;
                }
                // An EVA point already in use keeps its spot while its step is active, in the same
                // sector and within range, even if another has appeared.
                if (previousEva.HasValue && previousState != null && previousState.Phase == MissionPhase.Active && ship.Sector == evaSector && Vector3.Distance(previousEva.Value, ship.transform.position) < MaxObjectiveDistance)
                {
                    evaPoint = previousEva;
                    evaState = previousState;
                }
                // The sector is recorded only when the point changes, so the same-sector check
                // compares with where that EVA started.
                if (evaPoint.HasValue && evaPoint != previousEva)
                {
                    evaSector = ship.Sector;
                }
            }
            finally
            {
                // Parking state is reset when the EVA point vanishes, even if the refresh throws,
                // except during a park test.
                if (previousEva.HasValue && !evaPoint.HasValue && !ParkTest.Active)
                {
                    parked = false;
                    parkSpot = null;
                    parkPhase = ParkPhase.Approach;
                }
            }
        }

        private void RefreshPlanSteps(PlayerControlledShip ship)
        {
            List<Mission> missions = MissionManager.Instance?.ActiveMissions;
            if (missions == null) { return; }
            Vector3 position = ship.transform.position;
            Transform shipRoot = ship.transform.root;
            List<Transform> markers = null;
            foreach (Mission mission in missions)
            {
                if (ReconSweep.IsSideMission(mission)) { continue; }
                foreach (MissionBehaviourState state in mission.BehaviourStates)
                {
                    MissionBehaviour behaviour = state.Behaviour;
                    // Hidden steps and steps without markers are skipped.
                    if (state.Phase != MissionPhase.Active || behaviour == null || behaviour.IsHidden || !behaviour.TryGetTransformsForMarkers(ref markers)) { continue; }
                    Vector3? nearest = null;
                    float nearestDistance = float.MaxValue;
                    foreach (Transform marker in markers)
                    {
                        if (marker == null || marker.IsChildOf(shipRoot)) { continue; }
                        float distance = Vector3.Distance(marker.position, position);
                        // The nearest marker between 150 m and 8000 m is taken.
                        if (distance < InsideShipRadius || distance > MaxObjectiveDistance || distance >= nearestDistance) { continue; }
                        nearestDistance = distance;
                        nearest = marker.position;
                    }
                    if (!nearest.HasValue) { continue; }
                    string text = StripTags(SafeObjectiveText(behaviour));

                    // An enemy among the markers makes it a fight, whatever the step says
                    OrbitObject enemy = null;
                    float enemyDistance = float.MaxValue;
                    foreach (Transform marker in markers)
                    {
                        OrbitObject orbit = marker != null ? marker.GetComponentInParent<OrbitObject>() : null;
                        if (orbit == null || !orbit.Valid() || !IsEnemy(ship, orbit)) { continue; }
                        float distance = Vector3.Distance(orbit.WorldPosition, position);
                        if (distance < enemyDistance && distance < MaxObjectiveDistance)
                        {
                            enemyDistance = distance;
                            enemy = orbit;
                        }
                    }
                    // An enemy replaces the attack point only when nearer than the current one;
                    // the step is then treated as a fight and goes no further.
                    if (enemy != null && (!attackPoint.HasValue || enemyDistance < Vector3.Distance(attackPoint.Value, position)))
                    {
                        attackPoint = enemy.WorldPosition;
                        planText = text + " - " + enemy.name.Replace("(Clone)", "").Trim();
                        continue;
                    }

                    // Steps that need someone on foot give an EVA point; the first one found
                    // stays.
                    if (behaviour is PickupCarryableObject || behaviour is InsertCarryable || behaviour is InteractionEventObjective || behaviour is OpenDoor || behaviour is PlayerZoneState || behaviour is PlayerCharacterState)
                    {
                        if (!evaPoint.HasValue)
                        {
                            evaPoint = nearest;
                            evaText = text;
                            evaState = state;
                        }
                    }
                    else if (behaviour is DefendOrbitObject)
                    {
                        if (!defendPoint.HasValue)
                        {
                            defendPoint = nearest;
                            planText = text;
                        }
                    }
                    else if (behaviour is DestroyOrbitObject || behaviour is DestroyAllOrbitObject || behaviour is DestroyAllFactionOrbitObjects)
                    {
                        if (!attackPoint.HasValue)
                        {
                            attackPoint = nearest;
                            // Defend text keeps priority in planText over attack text.
                            if (!defendPoint.HasValue) { planText = text; }
                        }
                    }
                    else if (!(behaviour is FlyToPoint) && !evaPoint.HasValue && MarkerOnStructure(markers, shipRoot))
                    {
                        evaPoint = nearest;
                        evaText = text;
                        evaState = state;
                    }
                }
            }
        }

        /// <summary>The heading the ship should have when parked: nose in from the staging
        /// point, or tail in for ships that reverse into place.</summary>
        private Vector3 ParkHeading(Vector3 spot)
        {
            Vector3 inward = Vector3.ProjectOnPlane(spot - parkStage, Vector3.up).normalized;
            // Known ship kinds and nose-in requests face inward; an unknown kind faces outward so
            // it reverses in.
            if (parkKind != ShipKind.Unknown || parkNoseIn) { return inward; }
            return -inward;
        }

        private static float StageFor(ShipKind kind)
        {
            // Known ship kinds stage 100 m out and unknown kinds 60 m.
            if (kind != ShipKind.Unknown) { return StageDistance; }
            return 60f;
        }

        private static V3 ToV3(Vector3 v)
        {
            return new V3(v.x, v.y, v.z);
        }

        private static Vector3 ToVector3(V3 v)
        {
            return new Vector3(v.X, v.Y, v.Z);
        }

        /// <summary>Park beside the EVA objective: plan a spot, then let the parking core fly
        /// there, detouring round anything between the ship and the staging point.</summary>
        private Vector3 ParkForEva(PlayerControlledShip ship, Vector3 position, Vector3 velocity, Vector3 forward, Vector3 maxVelocity, float topSpeed, out float turn)
        {
            Vector3 target = evaPoint.Value;
            // Replans when there is no spot yet or the objective has moved more than 5 m (25
            // squared).
            if (!parkSpot.HasValue || (parkSpotFor - target).sqrMagnitude > 25f)
            {
                PlanParking(ship, position, target);
                parkSpotFor = target;
            }
            Vector3 spot = parkSpot.Value;
            float speed = velocity.magnitude;
            ParkPhase before = parkPhase;
            // The core's inputs are refreshed every tick before it updates.
            parkCore.Spot = ToV3(spot);
            parkCore.Stage = ToV3(parkStage);
            parkCore.FinalNose = ToV3(ParkHeading(spot));
            parkCore.Objective = ToV3(target);
            // Approach speed capped at 45 m/s or 90% of top speed.
            parkCore.ApproachCap = Mathf.Min(45f, topSpeed * 0.9f);
            parkCore.Update(ToV3(position), ToV3(velocity), ToV3(forward), ToV3(maxVelocity), Time.fixedDeltaTime);
            // Core steps map onto phases; Final shows as Reverse.
            parkPhase = parkCore.Step == ParkStep.Approach ? ParkPhase.Approach
                : parkCore.Step == ParkStep.Turn ? ParkPhase.Turn
                : parkCore.Step == ParkStep.Final ? ParkPhase.Reverse
                : ParkPhase.Parked;
            Vector3 wanted = ToVector3(parkCore.DesiredVelocity);
            Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            turn = Vector3.SignedAngle(flatForward, ToVector3(parkCore.Nose), Vector3.up);
            parkThrust = ToVector3(parkCore.Thrust);
            parkDirect = true;
            // Detours are only considered during approach. A detour flies straight for the
            // waypoint at up to 30 m/s and drops the core's turn and thrust.
            Vector3? detour = parkPhase == ParkPhase.Approach ? ParkDetour(ship, position) : null;
            if (detour.HasValue)
            {
                wanted = (detour.Value - position).normalized * Mathf.Min(topSpeed, 30f);
                turn = float.NaN;
                parkDirect = false;
            }
            // Steer caps the final wish at this, so avoidance can add little speed to parking.
            parkSpeedLimit = Mathf.Max(6f, wanted.magnitude + 2f);
            if (Time.time >= nextParkTelemetry)
            {
                nextParkTelemetry = Time.time + 2f;
                Vector3 level = ParkingCoreLevel(velocity, forward);
                Plugin.Log.LogInfo(string.Format("Autopilot parking [{0}{1}{2}{3}]: ", parkPhase, parkCore.Killing ? ", stopping" : "", parkCore.Climbing ? ", climbing" : "", parkCore.Coasting ? ", engines off" : "")
                    + string.Format("{0:0} m from staging, {1:0} m from the spot, ", Vector3.Distance(position, parkStage), Vector3.Distance(position, spot))
                    + string.Format("{0:0} m above it; moving {1:0.0} m/s (fwd {2:0.0}, side {3:0.0}, up {4:0.0}), ", position.y - spot.y, speed, level.z, level.x, level.y)
                    + string.Format("wants {0:0.0} m/s, turn {1:0} deg; engine {2:0.0} m/s^2, drag {3:0.0000}", wanted.magnitude, turn, parkCore.ForwardAccel, parkCore.K));
            }
            if (parkPhase != before)
            {
                Plugin.Log.LogInfo(string.Format("Autopilot parking: {0} -> {1} ({2:0} m from the spot, {3:0.0} m/s)", before, parkPhase, Vector3.Distance(position, spot), speed));
            }
            bool nowParked = parkPhase == ParkPhase.Parked;
            // Parked is logged only when it changes.
            if (nowParked != parked)
            {
                parked = nowParked;
                Plugin.Log.LogInfo(nowParked ? string.Format("Autopilot: parked {0:0} m from the EVA objective", Vector3.Distance(position, target)) : "Autopilot: heading in to park for the EVA step");
            }
            return wanted;
        }

        private static Vector3 ParkingCoreLevel(Vector3 world, Vector3 forward)
        {
            return ToVector3(ParkingCore.ToLevel(ToV3(world), ToV3(Vector3.ProjectOnPlane(forward, Vector3.up).normalized)));
        }

        private bool PathClear(PlayerControlledShip ship, Vector3 from, Vector3 to)
        {
            return PathClear(ship, from, to, float.MaxValue, out _);
        }

        /// <summary>True when the ship's width can travel from one point to the other without
        /// meeting an obstacle.</summary>
        private bool PathClear(PlayerControlledShip ship, Vector3 from, Vector3 to, float maxRadius, out string what)
        {
            what = "";
            Vector3 path = to - from;
            // Cast radius is half the avoid radius or the ship's half width, at least 15 m, and no
            // more than maxRadius.
            float radius = Mathf.Min(maxRadius, Mathf.Max(15f, Mathf.Max(Plugin.AutopilotAvoidRadius.Value * 0.5f, ShipShape.Of(ship).HalfWidth)));
            int hits = Physics.SphereCastNonAlloc(from, radius, path.normalized, AvoidHits, path.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Transform shipRoot = ship.transform.root;
            for (int i = 0; i < hits; i++)
            {
                // Hits at distance 0 overlap at the start and are ignored.
                if (AvoidHits[i].distance > 0f && !IsHugeVolume(AvoidHits[i].collider) && IsObstacle(AvoidHits[i].collider, shipRoot, out what))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Choose where to park for an EVA step: beside the structure's nearest edge,
        /// turning round it and rising until the spot, the staging point and the way in
        /// between are all clear.</summary>
        private void PlanParking(PlayerControlledShip ship, Vector3 position, Vector3 target)
        {
            Transform shipRoot = ship.transform.root;
            // Outward starts as the level direction from the objective to the ship, or backwards
            // from the nose when they coincide.
            Vector3 outward = Vector3.ProjectOnPlane(position - target, Vector3.up);
            outward = outward.sqrMagnitude > 1f ? outward.normalized : -Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            Vector3 edge = target;
            string structure = "no structure";
            if (StructureBox(target, shipRoot, out Bounds box, out string boxWhat))
            {
                structure = boxWhat;
                Vector3 level = new Vector3(target.x, box.center.y, target.z);
                // With the objective inside the box at its centre height, the ship leaves through
                // the nearest of the four side faces. Example: 10 m from min x and at least 40 m
                // from the others gives outward left and an edge 10 m left of the target.
                if (box.Contains(level))
                {
                    float toMinX = target.x - box.min.x;
                    float toMaxX = box.max.x - target.x;
                    float toMinZ = target.z - box.min.z;
                    float toMaxZ = box.max.z - target.z;
                    float nearest = Mathf.Min(Mathf.Min(toMinX, toMaxX), Mathf.Min(toMinZ, toMaxZ));
                    outward = nearest == toMinX ? Vector3.left : nearest == toMaxX ? Vector3.right : nearest == toMinZ ? Vector3.back : Vector3.forward;
                    edge = target + outward * nearest;
                }
                else
                {
                    // Outside the box, outward runs from the closest box point to the objective.
                    Vector3 closest = box.ClosestPoint(level);
                    Vector3 away = Vector3.ProjectOnPlane(level - closest, Vector3.up);
                    outward = away.sqrMagnitude > 0.01f ? away.normalized : outward;
                    edge = new Vector3(closest.x, target.y, closest.z);
                }
            }
            ShipShape shape = ShipShape.Of(ship);
            // A destroyer is measured along its half width and other kinds along their half length
            // for the extra gap.
            float reach = shape.Kind == ShipKind.Destroyer ? shape.HalfWidth : shape.HalfLength;
            float gap = Mathf.Max(10f, Plugin.AutopilotEvaParkGap.Value + shape.ExtraGap(reach));
            float height = Mathf.Max(0f, Plugin.AutopilotEvaParkHeight.Value);
            parkKind = shape.Kind;
            bool hasBox = structure != "no structure";
            Vector3 flat = new Vector3(target.x, hasBox ? box.center.y : target.y, target.z);
            float[] angles = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 120f, -120f, 150f, -150f, 180f };
            float[] lifts = { 0f, 20f, 40f, 60f, 90f };
            float[] insets = { 0f, 0.5f, 0.75f };
            float spotClearance = Mathf.Max(8f, gap * 0.8f);
            float stageClearance = Mathf.Max(25f, Mathf.Max(shape.HalfLength, shape.HalfWidth));
            bool found = false;
            float foundAngle = 0f;
            float foundLift = 0f;
            float bestScore = float.MaxValue;
            string blocker = "";
            List<string> blocked = new List<string>();
            // Every lift, angle and inset is tried. Candidates are scored before any physics check
            // and skipped unless they beat the best, so casts are spent only on improvements.
            foreach (float lift in lifts)
            {
                foreach (float angle in angles)
                {
                    Vector3 direction = Quaternion.AngleAxis(angle, Vector3.up) * outward;
                    Vector3 side = angle == 0f ? edge : EdgeAlong(hasBox, box, flat, target, direction);
                    float depth = Vector3.Dot(Vector3.ProjectOnPlane(side - target, Vector3.up), direction);
                    foreach (float inset in insets)
                    {
                        // An inset pulls the spot back towards the structure by a share of the
                        // depth, only if that moves it at least 10 m.
                        if (inset > 0f && depth * inset < 10f) { continue; }
                        // Spot: side edge at objective height, inset back, then the gap outwards
                        // and raised by height plus lift.
                        Vector3 spot = new Vector3(side.x, target.y, side.z) - direction * (depth * inset) + direction * gap + Vector3.up * (height + lift);
                        // Score is distance to the objective plus 0.3 per metre of lift and 0.05
                        // per degree round. Example: 30 degrees round and 20 m up adds 1.5 + 6.
                        float score = Vector3.Distance(spot, target) + lift * 0.3f + Mathf.Abs(angle) * 0.05f;
                        if (score >= bestScore) { continue; }
                        Vector3 stage = StagePoint(shape.Kind, spot, direction, position);
                        // Checked in order: clear spot, clear staging point, clear way in between.
                        string problem = ObstacleNear(spot, spotClearance, shipRoot, out blocker) ? "spot"
                            : ObstacleNear(stage, stageClearance, shipRoot, out blocker) ? "staging point"
                            : !PathClear(ship, stage, spot, spotClearance, out blocker) ? "way in"
                            : null;
                        if (problem != null)
                        {
                            // Only straight-out, no-inset candidates are recorded as blocked, one
                            // line per lift.
                            if (angle == 0f && inset == 0f)
                            {
                                blocked.Add(string.Format("{0:0} m: {1} by {2}", height + lift, problem, blocker));
                            }
                        }
                        else
                        {
                            bestScore = score;
                            parkSpot = spot;
                            parkStage = stage;
                            parkOutward = direction;
                            foundAngle = angle;
                            foundLift = lift;
                            found = true;
                        }
                    }
                }
            }
            if (!found)
            {
                // Fallback: the nearest side, 60 m above the planned height, without a clearance
                // check.
                Vector3 fallback = new Vector3(edge.x, target.y, edge.z) + outward * gap + Vector3.up * (height + 60f);
                parkSpot = fallback;
                parkStage = StagePoint(shape.Kind, fallback, outward, position);
                parkOutward = outward;
                foundLift = 60f;
                Plugin.Log.LogInfo("Autopilot: no clear way in to park found (last blocked by " + blocker + "), using the nearest side 60 m higher");
            }
            // A new plan restarts the detour, nose-in request, phase and core.
            parkVia = null;
            nextViaCheck = 0f;
            parkNoseIn = false;
            parkPhase = ParkPhase.Approach;
            parkCore.Restart();
            parked = false;
            Plugin.Log.LogInfo(string.Format("Autopilot: EVA parking planned for the {0} beside {1}: spot {2:0} m from the objective ", shape.Kind, structure, Vector3.Distance(parkSpot.Value, target))
                + string.Format("({0:0} m from the edge), {1:0} m up", gap, height + foundLift)
                + (found && (foundAngle != 0f || foundLift != 0f) ? string.Format(" (moved {0:0} deg round and {1:0} m up to keep clear of obstacles)", foundAngle, foundLift) : "")
                + string.Format("; staging {0:0} m out, then ", StageFor(shape.Kind))
                + (shape.Kind == ShipKind.Unknown ? "a turn and a straight reverse in" : shape.Kind == ShipKind.Frigate ? "straight in, nose first" : "a run in alongside"));
            if (foundLift > 0f && blocked.Count > 0)
            {
                Plugin.Log.LogInfo("Autopilot: nearest side blocked at " + string.Join("; ", blocked));
            }
        }

        /// <summary>Where the final run in starts: straight out from the spot, or to the side
        /// of it (the side the ship is on) for a destroyer.</summary>
        private static Vector3 StagePoint(ShipKind kind, Vector3 spot, Vector3 outward, Vector3 position)
        {
            if (kind != ShipKind.Destroyer)
            {
                return spot + outward * StageFor(kind);
            }
            Vector3 side = Vector3.Cross(Vector3.up, outward).normalized;
            // A destroyer stages on the side the ship is on, so it does not cross the spot.
            if (Vector3.Dot(position - spot, side) < 0f) { side = -side; }
            return spot + side * StageFor(kind);
        }

        /// <summary>The point on the structure's box edge in the given direction from the target.</summary>
        private static Vector3 EdgeAlong(bool hasBox, Bounds box, Vector3 flat, Vector3 target, Vector3 dir)
        {
            if (!hasBox) { return target; }
            // A ray from 2000 m out towards the centre; the entry point, measured along dir from
            // flat and clamped at zero, gives the edge, laid at the target's height.
            Vector3 from = flat + dir * 2000f;
            if (box.IntersectRay(new Ray(from, -dir), out float hit))
            {
                float outAlong = Mathf.Max(0f, Vector3.Dot(from - dir * hit - flat, dir));
                return target + dir * outAlong;
            }
            return target;
        }

        private Vector3 ParkGoal()
        {
            // Approach aims at the detour or the staging point; later phases aim at the spot.
            if (parkPhase != ParkPhase.Approach)
            {
                return parkSpot ?? parkStage;
            }
            return parkVia ?? parkStage;
        }

        /// <summary>A waypoint round whatever is between the ship and the staging point, or
        /// none when the way is clear.</summary>
        private Vector3? ParkDetour(PlayerControlledShip ship, Vector3 position)
        {
            // A waypoint reached within 40 m is cleared and a new check forced.
            if (parkVia.HasValue && Vector3.Distance(position, parkVia.Value) < 40f)
            {
                parkVia = null;
                nextViaCheck = 0f;
            }
            if (Time.time < nextViaCheck) { return parkVia; }
            nextViaCheck = Time.time + 1f;
            Vector3 toStage = parkStage - position;
            // Within 60 m of the staging point, or with a clear path, no detour is needed.
            if (toStage.magnitude < 60f || PathClear(ship, position, parkStage))
            {
                if (parkVia.HasValue)
                {
                    Plugin.Log.LogInfo("Autopilot parking: the way to the staging point is clear now");
                }
                parkVia = null;
                return null;
            }
            // An existing waypoint is kept while the path to it stays clear.
            if (parkVia.HasValue && PathClear(ship, position, parkVia.Value)) { return parkVia; }
            Vector3 middle = (position + parkStage) * 0.5f;
            Vector3 side = Vector3.Cross(Vector3.up, toStage).normalized;
            Transform shipRoot = ship.transform.root;
            float clearance = Mathf.Max(25f, ShipShape.Of(ship).HalfLength);
            // Tries 25 waypoints round the midpoint, nearest rings first: up, each side, and
            // up-and-side at 0.7 of the distance.
            foreach (float distance in new[] { 60f, 120f, 180f, 250f, 350f })
            {
                foreach (Vector3 offset in new[] { Vector3.up * distance, side * distance, -side * distance, (Vector3.up + side) * distance * 0.7f, (Vector3.up - side) * distance * 0.7f })
                {
                    Vector3 via = middle + offset;
                    if (ObstacleNear(via, clearance, shipRoot, out _) || !PathClear(ship, position, via) || !PathClear(ship, via, parkStage)) { continue; }
                    parkVia = via;
                    // Over when purely up, up and round when also sideways, round when level.
                    string way = offset.y > 1f ? (Mathf.Abs(Vector3.Dot(offset, side)) > 1f ? "up and round" : "over") : "round";
                    Plugin.Log.LogInfo("Autopilot parking: something is between the ship and the staging point, going " + string.Format("{0} it ({1:0} m out)", way, distance));
                    return parkVia;
                }
            }
            parkVia = null;
            return null;
        }

        /// <summary>The combined bounds of the structures near the target.</summary>
        private static bool StructureBox(Vector3 target, Transform shipRoot, out Bounds box, out string what)
        {
            what = "nothing";
            box = default(Bounds);
            // Overlaps within 150 m find structures; every solid collider of each is then merged,
            // so the box covers whole structures, not just the parts near the target.
            int n = Physics.OverlapSphereNonAlloc(target, InsideShipRadius, NearColliders, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Transform> roots = new HashSet<Transform>();
            for (int i = 0; i < n; i++)
            {
                Collider col = NearColliders[i];
                if (col == null || IsHugeVolume(col) || !IsObstacle(col, shipRoot, out string name)) { continue; }
                OrbitObject orbit = col.GetComponentInParent<OrbitObject>();
                roots.Add(orbit != null ? orbit.transform : col.transform.root);
                what = name;
            }
            bool any = false;
            foreach (Transform root in roots)
            {
                foreach (Collider part in root.GetComponentsInChildren<Collider>())
                {
                    if (part.isTrigger || !part.enabled || IsHugeVolume(part)) { continue; }
                    if (any)
                    {
                        box.Encapsulate(part.bounds);
                    }
                    else
                    {
                        box = part.bounds;
                        any = true;
                    }
                }
            }
            return any;
        }

        /// <summary>How far the structures near the target reach out along the side direction.</summary>
        private static float StructureReach(Vector3 target, Vector3 level, Vector3 side, Transform shipRoot, out string what)
        {
            what = "nothing";
            int n = Physics.OverlapSphereNonAlloc(target, InsideShipRadius, NearColliders, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            HashSet<Transform> roots = new HashSet<Transform>();
            for (int i = 0; i < n; i++)
            {
                Collider col = NearColliders[i];
                if (col == null || IsHugeVolume(col) || !IsObstacle(col, shipRoot, out string name)) { continue; }
                OrbitObject orbit = col.GetComponentInParent<OrbitObject>();
                roots.Add(orbit != null ? orbit.transform : col.transform.root);
                what = name;
            }
            bool any = false;
            Bounds box = default(Bounds);
            foreach (Transform root in roots)
            {
                foreach (Collider part in root.GetComponentsInChildren<Collider>())
                {
                    if (part.isTrigger || !part.enabled || IsHugeVolume(part)) { continue; }
                    if (any)
                    {
                        box.Encapsulate(part.bounds);
                    }
                    else
                    {
                        box = part.bounds;
                        any = true;
                    }
                }
            }
            if (!any) { return 0f; }
            Vector3 start = new Vector3(target.x, level.y, target.z);
            float reach = 0f;
            for (float step = 0f; step <= 600f; step += 5f)
            {
                if (!box.Contains(start + side * step))
                {
                    reach = step;
                    break;
                }
                reach = step;
            }
            return reach;
        }

        /// <summary>A spot out on the ship's side of the target, clear of whatever reaches out
        /// from the structure there.</summary>
        private Vector3 ChooseParkSpot(PlayerControlledShip ship, Vector3 position, Vector3 target, float park)
        {
            Vector3 outward = Vector3.ProjectOnPlane(position - target, Vector3.up);
            outward = outward.sqrMagnitude > 1f ? outward.normalized : -Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up).normalized;
            Vector3 level = target + Vector3.up * Mathf.Max(0f, Plugin.AutopilotEvaParkHeight.Value);
            float reach = 0f;
            string what = "nothing";
            Transform shipRoot = ship.transform.root;
            int hits = Physics.SphereCastNonAlloc(level + outward * 600f, 15f, -outward, AvoidHits, 600f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = AvoidHits[i];
                if (hit.distance <= 0f || IsHugeVolume(hit.collider) || hit.distance >= nearest || !IsObstacle(hit.collider, shipRoot, out string name)) { continue; }
                nearest = hit.distance;
                what = name;
            }
            if (nearest < 600f) { reach = 600f - nearest; }
            float boxReach = StructureReach(target, level, outward, shipRoot, out string boxWhat);
            if (boxReach > reach)
            {
                reach = boxReach;
                what = boxWhat + " (box)";
            }
            float distance = Mathf.Clamp(Mathf.Max(park * 0.6f, reach + Plugin.AutopilotEvaClearance.Value), 30f, 600f);
            Plugin.Log.LogInfo(string.Format("Autopilot: EVA parking spot {0:0} m out on the ship's side ({1} reaches {2:0} m), {3:0} m up", distance, what, reach, Plugin.AutopilotEvaParkHeight.Value));
            return level + outward * distance;
        }

        /// <summary>Full thrust while far from a mission point, the configured cruise speed otherwise.</summary>
        private static float MissionSpeed(float topSpeed, float distance)
        {
            // Cruise fraction within the full-thrust distance, full top speed beyond it.
            if (distance <= Plugin.AutopilotFullThrustDistance.Value)
            {
                return topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
            }
            return topSpeed;
        }

        /// <summary>Close in at full thrust from afar, then circle the centre at the radius.</summary>
        private static Vector3 OrbitAt(Vector3 position, Vector3 centre, float topSpeed, float radius)
        {
            // Radius at least 100 m.
            radius = Mathf.Max(100f, radius);
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            // Beyond the radius plus the full-thrust distance: straight in at top speed, levelling
            // at a quarter of the height difference, capped at 30% of top speed.
            if (distance - radius > Plugin.AutopilotFullThrustDistance.Value)
            {
                return -outward * topSpeed + Vector3.up * Mathf.Clamp(-offset.y * 0.25f, -topSpeed * 0.3f, topSpeed * 0.3f);
            }
            // Inside, 80% of cruise along the tangent, with a stronger 0.4 radial gain capped at
            // 1.2 times that speed.
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value) * 0.8f;
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp((radius - distance) * 0.4f, -speed * 1.2f, speed * 1.2f)
                + Vector3.up * Mathf.Clamp((Plugin.AutopilotBossOrbitHeight.Value - offset.y) * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>True while any player is out in space.</summary>
        private static bool CrewOutside(PlayerControlledShip ship)
        {
            // Any player in the game counts, not only those aboard this ship.
            List<Player> players = ClientGame.Current?.Players;
            if (players == null) { return false; }
            foreach (Player player in players)
            {
                if (player != null && player.IsInSpace) { return true; }
            }
            return false;
        }

        /// <summary>The area of interest: a weighted centre of mission markers and nearby
        /// objects, enemies counting double, and a radius from their spread.</summary>
        private void RefreshArea(PlayerControlledShip ship)
        {
            GameSessionSector sector = ship.Sector;
            Vector3 position = ship.transform.position;
            float range = Plugin.AutopilotAreaRange.Value;
            if (sector == null || range <= 0f)
            {
                areaCentre = null;
                return;
            }
            List<(Vector3, float)> points = new List<(Vector3, float)>();
            foreach (Transform target in missionTargets)
            {
                // Mission markers weigh 3, enemies 2 and other objects in range 1.
                if (target != null) { points.Add((target.position, 3f)); }
            }
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || orbit == ship || orbit is CarryableObject || orbit is IProjectile || orbit is IProximityMine) { continue; }
                if (DroneController.IsDrone(orbit) || orbit is Player) { continue; }
                if (Vector3.Distance(orbit.WorldPosition, position) > range) { continue; }
                points.Add((orbit.WorldPosition, IsEnemy(ship, orbit) ? 2f : 1f));
            }
            if (points.Count == 0)
            {
                areaCentre = null;
                return;
            }
            Vector3 sum = Vector3.zero;
            float weights = 0f;
            foreach ((Vector3 point, float weight) in points)
            {
                sum += point * weight;
                weights += weight;
            }
            Vector3 centre = sum / weights;
            float spread = 0f;
            foreach ((Vector3 point, float weight) in points)
            {
                spread += Vector3.Distance(point, centre) * weight;
            }
            // Radius is 1.3 times the weighted mean distance from the centre, kept within 800 to
            // 3000 m. Example: a mean of 700 m gives 910 m, and a tight cluster gets the 800 m
            // floor.
            areaRadius = Mathf.Clamp(spread / weights * 1.3f, 800f, 3000f);
            // A centre moving more than 300 m drops the roam point so a new one is picked in the
            // new area.
            if (!areaCentre.HasValue || Vector3.Distance(areaCentre.Value, centre) > 300f)
            {
                roamPoint = null;
            }
            areaCentre = centre;
        }

        /// <summary>Vertical speed for a height difference, within what the ship can climb.</summary>
        private float Vertical(float dy)
        {
            float height = Mathf.Abs(dy);
            // Below 2 m, half the difference. Above, sqrt(3 × height), the speed from which
            // braking at 1.5 m/s² stops in time, capped at 95% of maxClimb. Example: 50 m gives
            // about 12.2 m/s.
            if (height < 2f) { return dy * 0.5f; }
            return Mathf.Sign(dy) * Mathf.Min(maxClimb * 0.95f, Mathf.Sqrt(3f * height));
        }

        /// <summary>Wander between random points in the area.</summary>
        private Vector3 Roam(Vector3 position, float topSpeed)
        {
            if (!areaCentre.HasValue) { return Vector3.zero; }
            // A new point when there is none, when within 200 m of it or after 90 s: random within
            // 60% of the area radius horizontally and ±100 m vertically.
            if (!roamPoint.HasValue || Vector3.Distance(position, roamPoint.Value) < 200f || Time.time - roamSince > 90f)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * areaRadius * 0.6f;
                roamPoint = areaCentre.Value + new Vector3(offset.x, UnityEngine.Random.Range(-100f, 100f), offset.y);
                roamSince = Time.time;
            }
            Vector3 toPoint = roamPoint.Value - position;
            Vector3 flat = Vector3.ProjectOnPlane(toPoint, Vector3.up);
            // Half the cruise speed, slowing as 0.2 × distance + 5.
            float pace = Mathf.Min(topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value) * 0.5f, flat.magnitude * 0.2f + 5f);
            return (flat.sqrMagnitude > 1f ? flat.normalized * pace : Vector3.zero) + Vector3.up * Vertical(toPoint.y);
        }

        /// <summary>Run away from nearby enemies and their projectiles, weighting the bigger and
        /// closer ones more; boost when an enemy is close and the ship already faces away.</summary>
        private Vector3 Retreat(PlayerControlledShip ship, Vector3 position, float topSpeed, out bool threatened)
        {
            threatened = false;
            GameSessionSector sector = ship.Sector;
            if (sector == null) { return Vector3.zero; }
            float threatRange = Plugin.AutopilotRetreatRange.Value;
            float safeDistance = Plugin.AutopilotSafeDistance.Value;
            Vector3 push = Vector3.zero;
            retreatNearest = float.MaxValue;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || DroneController.IsDrone(orbit)) { continue; }
                ISpaceCraft craft = orbit as ISpaceCraft;
                if (craft == null || !craft.IsObjectFromEnemyFaction(ship) || orbit is IProximityMine) { continue; }
                Vector3 away = position - orbit.WorldPosition;
                float distance = Mathf.Max(1f, away.magnitude);
                bool projectile = orbit is IProjectile;
                // Projectiles count within 1500 m and craft within the retreat range.
                if (distance > (projectile ? 1500f : threatRange)) { continue; }
                // Threatened means any projectile in range or an enemy inside the safe distance.
                if (distance < safeDistance || projectile) { threatened = true; }
                if (!projectile) { retreatNearest = Mathf.Min(retreatNearest, distance); }
                SpaceCraft enemyCraft = orbit as SpaceCraft;
                // Projectiles weigh 3, craft 1 plus up to 2 from hit points capped at 5000.
                // Example: a 2500 hit-point enemy at 500 m weighs 2 and pushes 2 × 2 = 4; a shell
                // at 300 m pushes 3 × 3.3 = 10.
                float weight = projectile ? 3f : 1f + (enemyCraft != null ? Mathf.Min(enemyCraft.MaxHitPoints.Value, 5000f) / 2500f : 0f);
                push += away / distance * weight * (1000f / distance);
            }
            if (!threatened || push.sqrMagnitude < 1e-06f) { return Vector3.zero; }
            // The vertical pull is halved, so the escape stays mostly level.
            push.y *= 0.5f;
            Vector3 escape = push.normalized;
            // Boost at most every 2 s when the nearest enemy is close and the nose is within 40
            // degrees of the escape line.
            if (retreatNearest < Plugin.AutopilotEscapeBoostDistance.Value && Time.time >= nextEscapeBoost && Vector3.Angle(ship.transform.forward, escape) < 40f)
            {
                nextEscapeBoost = Time.time + 2f;
                TryBoost(ship, string.Format("escaping an enemy {0:0} m away", retreatNearest));
            }
            return escape * topSpeed;
        }

        /// <summary>Fire a readied thruster booster, if boosting is allowed and the helm is powered.</summary>
        private bool TryBoost(PlayerControlledShip ship, string reason)
        {
            if (!Plugin.AutopilotUseBoost.Value || ship.Transform == null) { return false; }
            ThrusterBoosterController boosters = ship.Transform.GetComponent<ThrusterBoosterController>();
            Helm helm = ship.GetModule<Helm>();
            // Needs boosting allowed, a powered helm and a booster readied.
            if (boosters == null || helm == null || !helm.IsPowered || boosters.ThrusterBoosters.Count == 0 || boosters.GetReadiedBooster(out int _) == null)
            {
                return false;
            }
            // Fires the boost event with the first booster's duration.
            boosters.OnBoosterTriggeredLocal?.Invoke(boosters.ThrusterBoosters[0].Duration.Value);
            Plugin.Log.LogInfo("Autopilot: thruster boost (" + reason + ")");
            Chat("Void Hive Mind: boosting (" + reason + ")");
            return true;
        }

        /// <summary>Break sideways for a few seconds when a sniper locks on or a bomber starts
        /// its run at the ship.</summary>
        private bool BigAttackDodge(PlayerControlledShip ship, Vector3 position, float topSpeed, out Vector3 velocity)
        {
            velocity = Vector3.zero;
            if (Time.time >= bigThreatCheck)
            {
                bigThreatCheck = Time.time + 0.3f;
                // Checked every 0.3 s; a new dodge starts only after the last one ended.
                if (FindBigThreat(ship, position, out Vector3 line, out string what) && Time.time >= dodgeUntil)
                {
                    bigThreatLine = line;
                    bigThreatName = what;
                    Vector3 side = Vector3.Cross(Vector3.up, line);
                    side = side.sqrMagnitude < 0.01f ? Vector3.right : side.normalized;
                    // The side is the one the nose already points to, so the break needs less
                    // turning.
                    dodgeSide = Vector3.Dot(ship.transform.forward, side) >= 0f ? side : -side;
                    dodgeUntil = Time.time + 4f;
                    boostedThisDodge = false;
                    Plugin.Log.LogInfo("Autopilot: dodging a big attack (" + what + ")");
                }
            }
            if (Time.time >= dodgeUntil) { return false; }
            velocity = dodgeSide * topSpeed;
            // Boost once per dodge, when the level nose is within 35 degrees of the break.
            if (!boostedThisDodge && Vector3.Angle(Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up), dodgeSide) < 35f)
            {
                boostedThisDodge = TryBoost(ship, "dodging " + bigThreatName) || boostedThisDodge;
            }
            return true;
        }

        private bool FindBigThreat(PlayerControlledShip ship, Vector3 position, out Vector3 line, out string what)
        {
            line = Vector3.zero;
            what = "";
            GameSessionSector sector = ship.Sector;
            if (sector == null) { return false; }
            Transform shipRoot = ship.transform.root;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null || !orbit.Valid() || !IsEnemy(ship, orbit)) { continue; }
                Vector3 away = position - orbit.WorldPosition;
                float distance = away.magnitude;
                if (distance < 1f || distance > 4000f) { continue; }
                if (!aiCache.TryGetValue(orbit, out NpcAI ai))
                {
                    ai = orbit.GetComponentInChildren<NpcAI>();
                    aiCache[orbit] = ai;
                }
                bool sniping = false;
                BehSniperAttack sniper = ai != null ? ai.ActiveBehaviour as BehSniperAttack : null;
                if (sniper != null
                    && (sniper.ActiveBehaviourStep == BehSniperAttack.SniperAttackStep.Aiming || sniper.ActiveBehaviourStep == BehSniperAttack.SniperAttackStep.Shooting)
                    && sniper.Target != null)
                {
                    sniping = sniper.Target.transform.root == shipRoot;
                }
                // A bomber within 1500 m whose nose points within about 32 degrees of the ship
                // counts as starting a run.
                bool bombing = !sniping && distance < 1500f && orbit.name.IndexOf("Bomber", StringComparison.OrdinalIgnoreCase) >= 0 && Vector3.Dot(orbit.transform.forward, away / distance) > 0.85f;
                if (sniping || bombing)
                {
                    line = away / distance;
                    what = orbit.name.Replace("(Clone)", "").Trim() + " " + (sniping ? "sniper lock" : "bombing run");
                    return true;
                }
            }
            return false;
        }

        /// <summary>Boost to catch up with drones that are far ahead, when the way is clear.</summary>
        private void CatchUpBoost(PlayerControlledShip ship, Vector3 position, Vector3 drones)
        {
            // Checked once a second and not while avoiding.
            if (Time.time < nextCatchUpCheck || avoiding) { return; }
            nextCatchUpCheck = Time.time + 1f;
            Vector3 toDrones = drones - position;
            float distance = toDrones.magnitude;
            // Twice the restart distance. Example: follow 200 and restart 1.5 give 600 m.
            float farAway = Mathf.Max(50f, Plugin.AutopilotFollowDistance.Value) * Mathf.Max(1.1f, Plugin.AutopilotFollowRestart.Value) * 2f;
            if (distance < farAway || Vector3.Angle(ship.transform.forward, toDrones) > 20f) { return; }
            float clearance = Plugin.AutopilotAvoidRadius.Value * ShipShape.Of(ship).Scale * 1.5f;
            // Only when facing the drones within 20 degrees and the way is clear up to 1500 m.
            if (Blocked(position, toDrones / distance, Mathf.Max(30f, clearance), Mathf.Min(1500f, distance), ship.transform.root, out _)) { return; }
            TryBoost(ship, "catching up with the drones");
        }

        /// <summary>The boss to orbit: an enemy named as a boss, or the toughest enemy when the
        /// sector's objective is a boss fight.</summary>
        private OrbitObject FindBoss(PlayerControlledShip ship, Vector3 position)
        {
            if (Plugin.AutopilotBossOrbitMax.Value <= 0f) { return null; }
            // The cached boss is reused for two seconds unless it became invalid, which forces a
            // new search.
            if (Time.time < nextBossCheck && (boss == null || boss.Valid()))
            {
                return boss != null && boss.Valid() ? boss : null;
            }
            nextBossCheck = Time.time + 2f;
            OrbitObject found = null;
            GameSessionSector sector = ship.Sector;
            if (sector != null)
            {
                // A boss sector is one whose objective asset name contains Boss.
                bool bossSector = (sector.SectorObjective?.Objective?.Asset != null ? sector.SectorObjective.Objective.Asset.name : "").IndexOf("Boss", StringComparison.OrdinalIgnoreCase) >= 0;
                float namedHitPoints = -1f;
                float toughestHitPoints = -1f;
                OrbitObject named = null;
                OrbitObject toughest = null;
                foreach (OrbitObject orbit in sector.OrbitObjects)
                {
                    if (orbit == null || !orbit.Valid() || !IsEnemy(ship, orbit)) { continue; }
                    SpaceCraft craft = orbit as SpaceCraft;
                    if (craft == null || craft.IsBeingDestroyed || Vector3.Distance(orbit.WorldPosition, position) > MaxObjectiveDistance) { continue; }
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
                // A named boss with the most hit points wins; otherwise, in a boss sector, the
                // toughest enemy.
                found = named != null ? named : bossSector ? toughest : null;
            }
            if (found != boss)
            {
                if (found != null)
                {
                    bossName = found.name.Replace("(Clone)", "").Trim();
                    Plugin.Log.LogInfo(string.Format("Autopilot: boss {0} found, orbiting at {1:0}-{2:0} m", bossName, Plugin.AutopilotBossOrbitMin.Value, Plugin.AutopilotBossOrbitMax.Value));
                }
                else if (boss != null)
                {
                    Plugin.Log.LogInfo("Autopilot: boss " + bossName + " gone");
                }
                boss = found;
            }
            return boss;
        }

        /// <summary>Circle the boss between the minimum and maximum orbit distances.</summary>
        private static Vector3 BossOrbit(Vector3 position, Vector3 centre, float topSpeed)
        {
            float min = Plugin.AutopilotBossOrbitMin.Value;
            // The band is at least 10 m wide, with the radius at its middle.
            float max = Mathf.Max(min + 10f, Plugin.AutopilotBossOrbitMax.Value);
            float radius = (min + max) * 0.5f;
            Vector3 offset = position - centre;
            Vector3 flat = Vector3.ProjectOnPlane(offset, Vector3.up);
            float distance = flat.magnitude;
            Vector3 outward = distance > 1f ? flat / distance : Vector3.right;
            Vector3 tangent = Vector3.Cross(Vector3.up, outward);
            float speed = topSpeed * Mathf.Clamp01(Plugin.AutopilotSpeed.Value);
            float error = radius - distance;
            // Outside the band the radial gain rises from 0.25 to 0.6 to get back in.
            float gain = distance < min || distance > max ? 0.6f : 0.25f;
            return Vector3.ClampMagnitude(tangent * speed
                + outward * Mathf.Clamp(error * gain, -speed * 1.2f, speed * 1.2f)
                + Vector3.up * Mathf.Clamp((Plugin.AutopilotBossOrbitHeight.Value - offset.y) * 0.25f, -speed * 0.5f, speed * 0.5f), topSpeed);
        }

        /// <summary>Steer round obstacles on the wanted course or the current one: pick a clear
        /// direction, turn smoothly towards it and slow down for the room there is.</summary>
        private Vector3 Avoid(PlayerControlledShip ship, Vector3 position, Vector3 desired, Vector3 velocity, float goalDistance, Vector3 maxVelocity, float radiusScale = 1f)
        {
            float radius = Plugin.AutopilotAvoidRadius.Value * ShipShape.Of(ship).Scale * radiusScale;
            // Look-ahead covers the longer of the lookahead time and the stopping distance at 3
            // m/s², plus two seconds of travel and two radii, within 150 to 2500 m. Example: 30
            // m/s with radius 40 and a smaller lookahead term gives 150 + 60 + 80 = 290 m.
            float LookFor(float speed)
            {
                return Mathf.Clamp(Mathf.Max(speed * Plugin.AutopilotAvoidLookahead.Value, speed * speed / 6f) + speed * 2f + radius * 2f, InsideShipRadius, 2500f);
            }
            if (radius <= 0f)
            {
                avoiding = false;
                return desired;
            }
            float wantSpeed = desired.magnitude;
            float moving = velocity.magnitude;
            float climb = Mathf.Max(3f, maxVelocity.y * 0.85f);
            // Casts run every 0.15 s; between checks the last plan is flown.
            if (Time.time >= nextAvoidCheck)
            {
                nextAvoidCheck = Time.time + 0.15f;
                Transform shipRoot = ship.transform.root;
                Forget();
                // The look towards the wish stops one radius short of the goal.
                float look = Mathf.Min(LookFor(wantSpeed), Mathf.Max(radius, goalDistance - radius));
                string what = "";
                string movingWhat = "";
                float hit = float.MaxValue;
                float movingHit = float.MaxValue;
                bool blockedAhead = wantSpeed >= 2f && Blocked(position, desired / wantSpeed, radius, look, shipRoot, out what, out hit);
                // The velocity cast is shortened to the goal only when moving within about 37
                // degrees of the wish.
                float movingLook = moving >= 3f && wantSpeed >= 2f && Vector3.Dot(velocity / moving, desired / wantSpeed) > 0.8f
                    ? Mathf.Min(LookFor(moving), Mathf.Max(radius, goalDistance - radius))
                    : LookFor(moving);
                bool blockedMoving = moving >= 3f && Blocked(position, velocity / moving, radius, movingLook, shipRoot, out movingWhat, out movingHit);
                // The remembered point lies past the hit by two radii, inside the obstacle.
                if (blockedAhead) { Remember(position + desired / wantSpeed * (hit + radius * 2f)); }
                if (blockedMoving) { Remember(position + velocity / moving * (movingHit + radius * 2f)); }
                // A clear cast can still trigger avoidance when a remembered point lies on the
                // course, so the ship does not swing back into what it just passed.
                bool rememberedAhead = wantSpeed >= 2f && !blockedAhead && RememberedOnCourse(position, desired / wantSpeed, look, radius * 1.2f);
                if (blockedAhead || blockedMoving || rememberedAhead)
                {
                    // Names the nearer of the two hits.
                    if (!blockedAhead || (blockedMoving && movingHit < hit))
                    {
                        what = blockedMoving ? movingWhat : what;
                    }
                    avoidHitDistance = Mathf.Min(blockedAhead ? hit : float.MaxValue, blockedMoving ? movingHit : float.MaxValue);
                    Vector3 goal = wantSpeed >= 2f ? desired / wantSpeed : moving >= 3f ? velocity / moving : ship.transform.forward;
                    float planLook = LookFor(Mathf.Max(wantSpeed, moving, 10f));
                    Plan(position, goal, radius, planLook, climb, Mathf.Max(wantSpeed, 10f), moving, shipRoot, out Vector3 best, out float bestClear, out string bestWhat);
                    if (best == Vector3.zero)
                    {
                        avoidDirection = Vector3.zero;
                    }
                    else
                    {
                        avoidDirection = best;
                        float room = Mathf.Max(0f, bestClear - radius);
                        // Pace comes from the room past the radius, sqrt(6 × room) + 4, but no
                        // more than the wish, or 6 m/s. Example: 100 m clear with radius 40 gives
                        // sqrt(360) + 4 ≈ 23 m/s.
                        float pace = Mathf.Min(Mathf.Max(wantSpeed, 6f), Mathf.Sqrt(6f * room) + 4f);
                        if (Mathf.Abs(best.y) > 0.05f)
                        {
                            // Steep directions are slowed so the vertical part stays within climb.
                            pace = Mathf.Min(pace, climb / Mathf.Abs(best.y));
                        }
                        avoidPace = Mathf.Max(4f, pace);
                    }
                    string name = string.IsNullOrEmpty(what) ? bestWhat : what;
                    if ((!avoiding || (what ?? "") != avoidingWhat) && Plugin.VerboseAutopilotLog.Value
                        && (!steerLogged.TryGetValue(name ?? "", out float loggedAt) || Time.time - loggedAt > 10f))
                    {
                        steerLogged[name ?? ""] = Time.time;
                        string way = avoidDirection == Vector3.zero ? "no way past, backing off"
                            : avoidDirection.y > 0.3f ? "over"
                            : avoidDirection.y < -0.3f ? "under"
                            : Vector3.Angle(Vector3.ProjectOnPlane(goal, Vector3.up), Vector3.ProjectOnPlane(avoidDirection, Vector3.up)) > 100f ? "back"
                            : "round";
                        string memory = rememberedAhead && !blockedAhead && !blockedMoving ? "remembered " : "";
                        Plugin.Log.LogInfo("Autopilot: steering around " + memory + name + " "
                            + string.Format("({0}, {1}, at {2:0} m/s; ", avoidHitDistance < float.MaxValue ? avoidHitDistance.ToString("0") + " m" : "ahead", way, moving)
                            + string.Format("clear {0:0} m that way)", Mathf.Min(bestClear, 9999f)));
                    }
                    if (!avoiding)
                    {
                        // Turning starts from the current motion.
                        plannedDirection = moving >= 3f ? velocity / moving : goal;
                    }
                    avoiding = true;
                    avoidingWhat = what ?? "";
                }
                else
                {
                    avoiding = false;
                    avoidHitDistance = float.MaxValue;
                }
            }
            if (!avoiding) { return desired; }
            if (avoidDirection == Vector3.zero)
            {
                // No way past: back off at 8 m/s against the motion, or against the nose when
                // nearly still.
                return (moving >= 1f ? -velocity / moving : -ship.transform.forward) * 8f;
            }
            // Turns at most 1.75 rad (about 100 degrees) per second towards the chosen direction.
            plannedDirection = Vector3.RotateTowards(plannedDirection == Vector3.zero ? avoidDirection : plannedDirection, avoidDirection, 1.75f * Time.deltaTime, 0f).normalized;
            return plannedDirection * avoidPace;
        }

        /// <summary>Try directions round the goal and pick the best clear one: close to the
        /// goal and the current plan, with room to stop, not too steep and not through a
        /// remembered obstacle.</summary>
        private void Plan(Vector3 position, Vector3 goal, float radius, float look, float climb, float speed, float moving, Transform shipRoot, out Vector3 best, out float bestClear, out string bestWhat)
        {
            best = Vector3.zero;
            bestClear = 0f;
            bestWhat = "";
            float bestScore = float.MinValue;
            Vector3 clearest = Vector3.zero;
            float clearestDistance = 0f;
            Vector3 flatGoal = Vector3.ProjectOnPlane(goal, Vector3.up);
            Vector3 flatDirection = flatGoal.sqrMagnitude > 0.01f ? flatGoal.normalized : Vector3.forward;
            // goal is a unit vector, so the arcsine of its y gives its pitch.
            float goalPitch = Mathf.Asin(Mathf.Clamp(goal.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 previous = plannedDirection != Vector3.zero ? plannedDirection : goal;
            float flatRadius = radius * 1.15f;
            foreach (float pitch in PitchSteps)
            {
                foreach (float yaw in YawSteps)
                {
                    float elevation = Mathf.Clamp(goalPitch + pitch, -75f, 75f);
                    Vector3 direction = Quaternion.AngleAxis(yaw, Vector3.up) * flatDirection;
                    // Rotating by minus the elevation about the right axis lifts the direction for
                    // a positive elevation, clamped to ±75 degrees.
                    direction = Quaternion.AngleAxis(-elevation, Vector3.Cross(Vector3.up, direction).normalized) * direction;
                    direction.Normalize();
                    // Steep directions cast 1.5 times the radius, level ones 1.15 times.
                    float castRadius = Mathf.Abs(direction.y) > 0.2f ? radius * 1.5f : flatRadius;
                    float clear = Blocked(position, direction, castRadius, look, shipRoot, out string what, out float hitDistance) ? hitDistance : look;
                    float pace = Mathf.Abs(direction.y) > 0.05f ? Mathf.Min(speed, climb / Mathf.Abs(direction.y)) : speed;
                    // Needed room: stopping distance at 3 m/s², plus the radius, plus two seconds
                    // of travel. Example: pace 30, moving 30, radius 40 gives 150 + 40 + 60 = 250
                    // m.
                    float needed = pace * pace / 6f + radius + Mathf.Max(moving, pace) * 2f;
                    if (Mathf.Abs(direction.y) > 0.2f)
                    {
                        // Steep directions add the time to climb past the radius.
                        needed += Mathf.Max(moving, pace) * (radius * 1.5f / Mathf.Max(3f, climb));
                    }
                    if (clear > clearestDistance)
                    {
                        clearestDistance = clear;
                        clearest = direction;
                    }
                    if (clear < needed) { continue; }
                    // Score favours the goal, room, the last plan and level flight, and penalises
                    // remembered obstacles.
                    float score = Vector3.Dot(direction, goal)
                        + 0.8f * Mathf.Clamp01(clear / look)
                        + 0.3f * Vector3.Dot(direction, previous)
                        - 0.9f * Mathf.Abs(direction.y)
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
            // With nothing meeting its room, the clearest direction is used if it has over two
            // radii; otherwise zero, which Avoid turns into backing off.
            if (best == Vector3.zero && clearestDistance > radius * 2f)
            {
                best = clearest;
                bestClear = clearestDistance;
            }
        }

        /// <summary>Remember where an obstacle was seen, for a while.</summary>
        private void Remember(Vector3 point)
        {
            // Oldest first when full at 64.
            if (remembered.Count >= 64) { remembered.RemoveAt(0); }
            remembered.Add((point, Time.time));
        }

        private void Forget()
        {
            remembered.RemoveAll(r => Time.time - r.Item2 > MemorySeconds);
        }

        private bool RememberedOnCourse(Vector3 from, Vector3 direction, float length, float radius)
        {
            foreach ((Vector3 point, float _) in remembered)
            {
                Vector3 offset = point - from;
                float along = Vector3.Dot(offset, direction);
                if (along < 0f || along > length) { continue; }
                // A point counts when it lies along the course within the length and closer than
                // the radius to the line.
                if ((offset - direction * along).sqrMagnitude < radius * radius) { return true; }
            }
            return false;
        }

        private static bool Blocked(Vector3 from, Vector3 direction, float radius, float distance, Transform shipRoot, out string what)
        {
            return Blocked(from, direction, radius, distance, shipRoot, out what, out _);
        }

        /// <summary>Sweep a sphere along the direction and report the nearest obstacle within
        /// the distance, each kind of obstacle counting only within its own reach.</summary>
        private static bool Blocked(Vector3 from, Vector3 direction, float radius, float distance, Transform shipRoot, out string what, out float hitDistance)
        {
            what = "";
            hitDistance = float.MaxValue;
            bool blocked = false;
            // The cast starts one radius ahead of the ship's centre; hits at distance 0 still
            // overlap the start and are skipped.
            int hits = Physics.SphereCastNonAlloc(from + direction * radius, radius, direction, AvoidHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                if (AvoidHits[i].distance <= 0f || IsHugeVolume(AvoidHits[i].collider)) { continue; }
                // Hits near the EVA ignore point are skipped.
                if (avoidIgnorePoint.HasValue && (AvoidHits[i].point - avoidIgnorePoint.Value).sqrMagnitude < avoidIgnoreRadius * avoidIgnoreRadius) { continue; }
                // Each obstacle counts only inside its own reach; the nearest one wins.
                if (AvoidHits[i].distance < hitDistance && IsObstacle(AvoidHits[i].collider, shipRoot, out string name, out float reach) && AvoidHits[i].distance <= reach)
                {
                    hitDistance = AvoidHits[i].distance;
                    what = name;
                    blocked = true;
                }
            }
            return blocked;
        }

        /// <summary>True for huge non-mesh colliders such as zone volumes.</summary>
        private static bool IsHugeVolume(Collider collider)
        {
            // Only non-mesh colliders over 3000 m in extent count as huge volumes.
            if (collider != null && !(collider is MeshCollider))
            {
                return collider.bounds.extents.magnitude > 3000f;
            }
            return false;
        }

        private static bool IsObstacle(Collider hit, Transform shipRoot, out string what)
        {
            return IsObstacle(hit, shipRoot, out what, out _);
        }

        /// <summary>Whether a collider is something to steer round, what it is, and how close
        /// it must be to count: ships and small things or mines only count nearer.</summary>
        private static bool IsObstacle(Collider hit, Transform shipRoot, out string what, out float reach)
        {
            what = "";
            reach = float.MaxValue;
            // The ship's own colliders are never obstacles.
            if (hit == null || hit.transform.root == shipRoot || (hit.attachedRigidbody != null && hit.attachedRigidbody.transform.root == shipRoot))
            {
                return false;
            }
            // Players and cameras are never obstacles.
            if (hit.GetComponentInParent<Player>() != null || hit.GetComponentInParent<Camera>() != null || hit.GetComponentInParent<Cinemachine.CinemachineVirtualCameraBase>() != null)
            {
                return false;
            }
            OrbitObject orbit = hit.GetComponentInParent<OrbitObject>();
            // Carryables, projectiles, drones and player ships never count.
            if (orbit is CarryableObject || orbit is IProjectile || (orbit != null && DroneController.IsDrone(orbit)) || orbit is PlayerControlledShip)
            {
                return false;
            }
            what = (orbit != null ? orbit.name : hit.transform.root.name).Replace("(Clone)", "").Trim();
            // Other craft count only within the enemy avoidance range.
            if (orbit is SpaceCraft)
            {
                reach = Plugin.AutopilotAvoidEnemyRange.Value;
            }
            else if (what.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0
                || (hit.bounds.extents.magnitude < 12f && WholeSize(orbit != null ? orbit.transform : hit.transform.root) < 12f))
            {
                reach = Plugin.AutopilotAvoidSmallRange.Value;
            }
            return true;
        }

        /// <summary>The size of a whole object from all its solid colliders, cached.</summary>
        private static float WholeSize(Transform root)
        {
            if (root == null) { return 0f; }
            int id = root.GetInstanceID();
            if (WholeSizes.TryGetValue(id, out float size)) { return size; }
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (Collider part in root.GetComponentsInChildren<Collider>())
            {
                if (part.isTrigger || !part.enabled || IsHugeVolume(part)) { continue; }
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
            size = any ? bounds.extents.magnitude : 0f;
            // The cache is cleared past 2000 entries.
            if (WholeSizes.Count > 2000) { WholeSizes.Clear(); }
            WholeSizes[id] = size;
            return size;
        }

        /// <summary>How much a target deserves a lock: tougher and closer first, mission
        /// targets far ahead, small fighters far behind.</summary>
        private float LockPriority(OrbitObject orbit, Vector3 position)
        {
            SpaceCraft craft = orbit as SpaceCraft;
            // Hit points up to 5000, minus one per 100 m.
            float priority = (craft != null ? Mathf.Min(craft.MaxHitPoints.Value, 5000f) : 0f) - Vector3.Distance(orbit.transform.position, position) / 100f;
            // Mission items gain 100000 and small fighters lose 50000, so mission items rank above
            // every other craft and fighters below.
            if (IsMissionItem(orbit)) { priority += 100000f; }
            if (IsSmallFighter(orbit)) { priority -= 50000f; }
            return priority;
        }

        private static bool IsSmallFighter(OrbitObject orbit)
        {
            string typeName = orbit.GetType().Name;
            string name = orbit.name;
            return typeName == "Drone" || typeName == "Swarm" || name.StartsWith("Drone_") || name.StartsWith("Swarm_") || name.IndexOf("Fighter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Lock the highest-priority visible enemies in range, up to the configured
        /// count, replacing our weakest lock when something much more important turns up.</summary>
        private void AutoLock(PlayerControlledShip ship)
        {
            int maxLocks = Plugin.AutopilotLockCount.Value;
            TargetLockComponent locks = ship.GetComponent<TargetLockComponent>();
            GameSessionSector sector = ship.Sector;
            if (maxLocks <= 0 || locks == null || sector == null) { return; }
            // Forget our locks that have been cleared since
            ourLocks.RemoveWhere(index => !locks.HasTargetLockForIndex(index));
            ScanComponent scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            Vector3 position = ship.transform.position;
            float range = Plugin.AutopilotPingRange.Value;
            // Visible enemies in range not yet locked, best first.
            List<OrbitObject> candidates = sector.OrbitObjects
                .Where(o => o != null && o.Valid() && IsEnemy(ship, o) && !DroneController.IsDrone(o) && !locks.IsTargetLocked(o)
                    && Vector3.Distance(o.transform.position, position) <= range && (scan == null || scan.IsVisible(o)))
                .OrderByDescending(o => LockPriority(o, position))
                .ToList();
            foreach (OrbitObject target in candidates)
            {
                int slot = -1;
                if (ourLocks.Count < maxLocks)
                {
                    // Takes the first of slots 0 to 6 that is free and not ours.
                    for (int i = 0; i < 7; i++)
                    {
                        if (!locks.HasTargetLockForIndex(i) && !ourLocks.Contains(i))
                        {
                            slot = i;
                            break;
                        }
                    }
                }
                else
                {
                    float priority = LockPriority(target, position);
                    float weakest = float.MaxValue;
                    foreach (int index in ourLocks)
                    {
                        OrbitObject locked = locks.GetTargetLockForIndex(index)?.TargetObject;
                        float lockedPriority = locked != null ? LockPriority(locked, position) : float.MinValue;
                        if (lockedPriority < weakest)
                        {
                            weakest = lockedPriority;
                            slot = index;
                        }
                    }
                    // Replaces only a lock at least 20000 weaker. The list is sorted, so a failure
                    // ends the loop.
                    if (slot < 0 || priority < weakest + 20000f) { return; }
                }
                if (slot < 0) { return; }
                // The target is scanned before the lock is set.
                if (scan != null && !scan.IsScanned(target)) { scan.ScanObject(target); }
                locks.TrySetTargetLock(target, slot);
                ourLocks.Add(slot);
                Plugin.Log.LogInfo("Void Hive Mind: target lock " + TargetLockComponent.TargetLockIdentifier[slot] + " on " + target.name.Replace("(Clone)", "").Trim() + (IsMissionItem(target) ? " (mission target)" : ""));
            }
        }

        /// <summary>Ping the best visible mission item in range for the crew, once per item.</summary>
        private void AutoPing(PlayerControlledShip ship)
        {
            GameSessionSector sector = ship.Sector;
            if (sector == null || PingComponent.Instance == null) { return; }
            ScanComponent scan = ship.Transform != null ? ship.Transform.GetComponent<ScanComponent>() : null;
            Vector3 position = ship.transform.position;
            Transform shipRoot = ship.transform.root;
            float range = Plugin.AutopilotPingRange.Value;
            OrbitObject best = null;
            bool bestEnemy = false;
            float bestScore = float.MinValue;
            foreach (OrbitObject orbit in sector.OrbitObjects)
            {
                if (orbit == null || orbit == ship || DroneController.IsDrone(orbit) || orbit.transform.IsChildOf(shipRoot) || handled.Contains(orbit.GetInstanceID())) { continue; }
                float distance = Vector3.Distance(orbit.transform.position, position);
                if (distance > range || distance < InsideShipRadius) { continue; }
                bool enemy = IsEnemy(ship, orbit);
                bool missionItem = !enemy && objectiveCentre.HasValue && IsMissionItem(orbit);
                // Only mission items are pinged, and only while an objective centre exists.
                if (!missionItem) { continue; }
                if (!(scan != null ? scan.IsVisible(orbit) : orbit.IsVisible)) { continue; }
                SpaceCraft craft = orbit as SpaceCraft;
                float score = (missionItem ? 3000f : 1000f + Mathf.Min(craft != null ? craft.MaxHitPoints.Value : 0f, 1500f)) - distance / 100f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = orbit;
                    bestEnemy = enemy;
                }
            }
            if (best == null) { return; }
            handled.Add(best.GetInstanceID());
            string done = "";
            if (bestEnemy && scan != null && !scan.IsScanned(best))
            {
                scan.ScanObject(best);
                done = "scanned, ";
            }
            // Pingable only with a PingableItemCollection and a child PingableItem that has a
            // parent.
            PingableItem item = best.GetComponent<PingableItemCollection>() != null ? best.GetComponentInChildren<PingableItem>() : null;
            int definition = item != null && item.Parent != null ? PingDefinitionFor(best) : -1;
            if (definition >= 0)
            {
                try
                {
                    PingComponent.Instance.SharePing(new PingComponent.PingTargetInfo { Item = item, PingDefinitionIndex = definition, Position = Vector3.zero });
                    done += string.Format("pinged (type {0})", definition);
                }
                catch (Exception e)
                {
                    done = done + "ping failed: " + e.Message;
                }
            }
            else
            {
                done += "not pingable";
            }
            Plugin.Log.LogInfo(string.Format("Void Hive Mind: {0} {1} {2} (score {3:0})", bestEnemy ? "enemy" : "mission item", best.name, done, bestScore));
        }

        private static bool IsEnemy(PlayerControlledShip ship, OrbitObject orbit)
        {
            ISpaceCraft craft = orbit as ISpaceCraft;
            // Projectiles, mines and stealthed craft never count as enemies.
            return craft != null && craft.IsObjectFromEnemyFaction(ship) && !(orbit is IProjectile) && !(orbit is IProximityMine) && !craft.IsStealth;
        }

        /// <summary>True when one of the current mission markers is on this object.</summary>
        private bool IsMissionItem(OrbitObject orbit)
        {
            foreach (Transform target in missionTargets)
            {
                if (target == null) { continue; }
                // An object counts when a marker is the object itself or lies under it.
                if (target == orbit.transform || target.IsChildOf(orbit.transform)) { return true; }
            }
            return false;
        }

        /// <summary>The index of the ping definition that fits the object: a spacecraft ping
        /// for its faction, a carryable ping for carryables, else a default marker; -1 if none.</summary>
        internal static int PingDefinitionFor(OrbitObject orbit)
        {
            List<PingDefinitionDef> definitions = ResourceAssetContainer<PingDefinitionContainer, PingDefinition, PingDefinitionDef>.Instance.AssetDescriptions;
            // The definitions are logged once per session.
            if (!loggedPings)
            {
                loggedPings = true;
                Plugin.Log.LogInfo("Ping definitions: " + string.Join("; ", definitions.Select((def, index) => string.Format("{0} {1} [{2}]", index, def?.Asset?.name,
                    string.Join(", ", def?.Asset?.TargetFinders?.Where(f => f != null).Select(f => f.GetType().Name) ?? new string[0])))));
            }
            bool carryable = orbit.GetComponent<CarryableObject>() != null;
            // Faction as a bit: faction n gives 1 << (n − 1), faction 0 gives 16. Example: faction
            // 3 gives 4.
            int factionMask = orbit.faction == 0 ? 16 : 1 << orbit.faction - 1;
            int fallback = -1;
            for (int index = 0; index < definitions.Count; index++)
            {
                PingDefinition definition = definitions[index]?.Asset;
                if (definition == null || definition.TargetFinders == null) { continue; }
                foreach (PingTargetFinder finder in definition.TargetFinders)
                {
                    if (finder is SpaceCraftPingTarget craftTarget)
                    {
                        // A spacecraft finder lacking this faction's bit, or any spacecraft finder
                        // for a carryable, is skipped.
                        if (((int)Traverse.Create(craftTarget).Field("faction").GetValue<SpaceCraftPingTarget.EFactions>() & factionMask) == 0 || carryable) { continue; }
                        return index;
                    }
                    // The first matching spacecraft or carryable finder wins; a default marker is
                    // only a fallback.
                    if (finder is CarryablePingTarget && carryable) { return index; }
                    if (finder is DefaultMarkerPingTarget && fallback < 0) { fallback = index; }
                }
            }
            return fallback;
        }

        /// <summary>
        /// What Steer chose this tick; Off means not driving.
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
            ComeToDrone = 16
        }

        /// <summary>
        /// Parking phases mirrored from the core's steps.
        /// </summary>
        private enum ParkPhase
        {
            Approach = 0,
            Turn = 1,
            Reverse = 2,
            Parked = 3
        }
    }
}
