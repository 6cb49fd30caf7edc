/*
 * Registers a BepInEx plugin that binds every user setting of the drone mod to the config file,
 * rewrites settings that still hold a superseded default, applies the assembly's Harmony patches
 * and tracks whether the chat window is open. Awake keeps a fixed order: it binds all entries,
 * then runs MigrateConfig, which reads those bound entries, then runs ApplyPatches. The settings
 * live in static ConfigEntry fields, so other code reads them through Plugin without holding the
 * instance. Log and Instance are static too and are set first in Awake. Start later hooks the chat
 * events that drive ChatOpen and, through it, InputBlocked.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VoidDrones
{
    /// <summary>
    /// The first argument is the GUID BepInEx identifies this plugin by; the version here and the
    /// one in the load message at the end of Awake are separate literals. BepInDependency names
    /// VoidManager's GUID, so BepInEx loads that plugin first and, as a hard dependency by default,
    /// does not load this one without it.
    /// </summary>
    [BepInPlugin("VoidDrones", "Void Drones", "0.42.1")]
    [BepInDependency("VoidCrewModdingTeam.VoidManager")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the very start of Awake because the static helpers Migrate and ApplyPatches log
        /// through it; it is null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake and not read anywhere else in this file; as a static it gives static code a
        /// route to the live component.
        /// </summary>
        internal static Plugin Instance;

        // One-time tips
        internal static BepInEx.Configuration.ConfigEntry<bool> HintsEnabled;
        /// <summary>
        /// Stored as plain bools in the Hints section; the descriptions treat false as not yet
        /// shown, so setting an entry back to false in the file makes that tip count as unseen
        /// again.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> HintSeenController;
        internal static BepInEx.Configuration.ConfigEntry<bool> HintSeenFlight;
        internal static BepInEx.Configuration.ConfigEntry<bool> HintSeenHiveMind;

        // Drone Bay
        internal static BepInEx.Configuration.ConfigEntry<Key> LaunchKey;

        // Flight
        internal static BepInEx.Configuration.ConfigEntry<Key> KeyForward, KeyBack, KeyLeft, KeyRight, KeyUp, KeyDown, KeyRollLeft, KeyRollRight;
        /// <summary>
        /// Field declarations group entries by topic only; the section an entry is saved under
        /// comes from its Config.Bind call in Awake, e.g. MenuStatic is declared here but bound
        /// under DroneBay, and DroneScanRadius under Range.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> MouseSensitivity, RollSpeed, MinimumDroneSpeed, SpeedMultiplier, AccelerationTime, TurnSmoothing, MaxTurnRate, RespawnDelay, RespawnFreeDistance, DroneScanRadius, DroneHealthMultiplier, EnginePitch, MenuStatic;
        internal static BepInEx.Configuration.ConfigEntry<bool> InvertMouseY;
        internal static BepInEx.Configuration.ConfigEntry<float> BoostTrailBrightness, CrystalSize, CrystalDepth;
        /// <summary>
        /// One string; the description asks for comma-separated material names, and the bound
        /// default holds a single name.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> BackWallMaterials;
        internal static BepInEx.Configuration.ConfigEntry<bool> MenuPreview, ControllerMonitor;
        internal static BepInEx.Configuration.ConfigEntry<float> ControllerMonitorRange;
        internal static BepInEx.Configuration.ConfigEntry<bool> ControllerMonitorFlipX, ControllerMonitorFlipY;
        internal static BepInEx.Configuration.ConfigEntry<float> PreviewSpinSpeed, PreviewZoom, PreviewExposure, PreviewLight, CrosshairDistance, ShipClearance;

        // Autopilot
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotOrbitRadius, AutopilotSpeed, AutopilotFollowDistance, AutopilotFollowRestart, HiveMindTileSpacing;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotDodgeRange, AutopilotDodgeMargin, AutopilotJinkRange, AutopilotLootRange, AutopilotLootTimeout, AutopilotLootCreepSpeed, AutopilotLootBraking, AutopilotExploreRange;
        internal static BepInEx.Configuration.ConfigEntry<bool> AutopilotPrepareJump;
        /// <summary>
        /// An int entry among float distances; its description treats 0 as no locking.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> AutopilotLockCount;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotApproachDistance, AutopilotAvoidRadius, AutopilotAvoidLookahead;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotBossOrbitMin, AutopilotBossOrbitMax, AutopilotLootClearance, AutopilotDefendRadius, AutopilotAttackRadius, AutopilotEvaParkDistance;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotAvoidEnemyRange, AutopilotAvoidSmallRange;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotEvaParkHeight, AutopilotEvaClearance;
        internal static BepInEx.Configuration.ConfigEntry<bool> AutopilotVoiceLines;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotVoiceVolume;
        internal static BepInEx.Configuration.ConfigEntry<bool> HiveMindChat;
        internal static BepInEx.Configuration.ConfigEntry<bool> VerboseAutopilotLog;
        internal static BepInEx.Configuration.ConfigEntry<float> EffectsVolume;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotAreaRange;

        internal static BepInEx.Configuration.ConfigEntry<bool> AutopilotUseBoost;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotRetreatRange, AutopilotSafeDistance, AutopilotEscapeBoostDistance, AutopilotFullThrustDistance;
        /// <summary>
        /// Key entries can sit among float settings because each field's generic type, not its
        /// position, decides how Config.Bind stores it.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<Key> RemoteJumpKey;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotExploreTimeout;
        internal static BepInEx.Configuration.ConfigEntry<Key> RearViewKey;
        /// <summary>
        /// A fraction of hull (0.75 = 75%), bound under DroneBay next to RespawnDelay and
        /// RespawnFreeDistance, which describe the other parts of the same wait.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> RespawnHealthThreshold;

        // Drone upgrades
        internal static BepInEx.Configuration.ConfigEntry<float> SwarmDamageBonus, UpgradePlatingHealth;
        internal static BepInEx.Configuration.ConfigEntry<bool> DamageEffects;
        internal static BepInEx.Configuration.ConfigEntry<float> HiveMindScreenGap, HiveMindScreenDepth, HiveMindScreenWidth;
        internal static BepInEx.Configuration.ConfigEntry<float> UpgradeWingsSpeed, UpgradeWingsTurn, UpgradeWingsScale, UpgradeThrusterCooldown, UpgradeThrusterDuration, UpgradeThrusterLight;
        /// <summary>
        /// A bool bound in its own Unlocks section; its description says the host's value applies
        /// to the whole session.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<bool> UnlockAll;
        internal static BepInEx.Configuration.ConfigEntry<float> HiveMindDropChance;

        // Missions
        internal static BepInEx.Configuration.ConfigEntry<float> ReconChance, ReconDelay, ReconScanDistance, ReconScanTime, ReconShipSpookDistance, UpgradeThrusterInset;
        /// <summary>
        /// ReconReward is one of two entries MigrateConfig compares by exact value inline, since
        /// Migrate only accepts float entries; 150 is the older value it replaces.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> ReconSites, ReconReward;
        /// <summary>
        /// The other inline case: a string compared by exact text, so only the unchanged older
        /// value "Interceptor" is replaced.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<string> ReconEnemies;
        internal static BepInEx.Configuration.ConfigEntry<int> ReconWaveSize;

        // Relics
        internal static BepInEx.Configuration.ConfigEntry<float> SwarmBoostRecharge, SwarmRespawnDelay, AmplifierRange, AmplifierStatic, AmplifierShieldPenalty;

        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotJinkAimAngle, AutopilotJinkStrength;
        internal static BepInEx.Configuration.ConfigEntry<bool> AutopilotPing;
        internal static BepInEx.Configuration.ConfigEntry<float> AutopilotPingInterval, AutopilotPingRange;

        internal static BepInEx.Configuration.ConfigEntry<bool> CockpitHud;
        internal static BepInEx.Configuration.ConfigEntry<float> ReticleLag;
        internal static BepInEx.Configuration.ConfigEntry<bool> LaunchSequence;
        internal static BepInEx.Configuration.ConfigEntry<float> LaunchDelay, RecallDelay;
        internal static BepInEx.Configuration.ConfigEntry<bool> ControllerStyle;
        internal static BepInEx.Configuration.ConfigEntry<float> EngineVolume;
        internal static BepInEx.Configuration.ConfigEntry<Key> MineDropKey;
        internal static BepInEx.Configuration.ConfigEntry<float> MineCooldown, MineLifetime, MineDropDistance, MineHuntRange, MineChaseSpeed, MineChaseTime;
        internal static BepInEx.Configuration.ConfigEntry<float> MineBeamInterval, MineBeamDamage, MineBeamRange;
        /// <summary>
        /// An int, so it is bound with a whole-number default (5) and stored without decimals.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MineBurstCount;
        internal static BepInEx.Configuration.ConfigEntry<float> MineBurstDamage, MineBurstSpeed;
        /// <summary>
        /// Plain multipliers bound under Balance; their descriptions ask every player to use the
        /// same values, which nothing in this file enforces.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> AbsolverDamage, BestowerDamage, BestowerFireRate, ConfessorAccuracy, ConfessorFireRate, ConfessorDamage;
        internal static BepInEx.Configuration.ConfigEntry<float> RepairBoost, StaticNearShip;
        /// <summary>
        /// MaxRange sets the distance the other four scale against: with the bound defaults,
        /// WarningFraction 0.1 of 2000 m covers the last 200 m, and NoiseCapFraction 0.9 keeps
        /// noise at or below NoiseCap 0.2 until 1800 m, then it rises to NoiseMax 0.9 at 2000 m.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> MaxRange, WarningFraction, NoiseCap, NoiseCapFraction, NoiseMax;
        internal static BepInEx.Configuration.ConfigEntry<float> TierBonus;
        internal static BepInEx.Configuration.ConfigEntry<bool> ListenFromDrone;
        /// <summary>
        /// By its description, an enemy picks a drone when drone distance times DroneTargetBias is
        /// below its current target's distance: a drone 700 m away (inside the 800 m
        /// DroneTargetRange) against a target 500 m away gives 700 x 0.6 = 420 &lt; 500, so the
        /// drone is chosen.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> DroneTargetRange, DroneTargetBias;
        internal static BepInEx.Configuration.ConfigEntry<bool> HideHudWithoutDrone;

        /// <summary>
        /// Recomputed on every read: true while the chat window is open, as tracked by ChatOpen, or
        /// while MenuScreenController.IsOpen() reports an open menu. If Start could not subscribe
        /// to the chat events, ChatOpen stays false and only the menu check counts.
        /// </summary>
        internal static bool InputBlocked => ChatOpen || MenuScreenController.IsOpen();
        /// <summary>
        /// CameraHeight appears twice in MigrateConfig with older defaults, so a file holding
        /// either 9 or 8.1 is moved to the current 7.7.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> CameraHeight, CameraDistance;
        internal static BepInEx.Configuration.ConfigEntry<bool> FirstPersonDefault;
        internal static BepInEx.Configuration.ConfigEntry<float> FirstPersonBack, Fisheye, FirstPersonVignette;
        /// <summary>
        /// These fields use UnityEngine.InputSystem's Key enum, and BepInEx writes enum entries to
        /// the file by their names, so a user types a key name such as T or Tab.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<Key> CameraToggleKey, SpotKey, CallKey;

        internal static BepInEx.Configuration.ConfigEntry<Key> KeyBoost;
        /// <summary>
        /// StrafeSpeedMultiplier is also migrated: a stored 0.5 becomes the current 0.475 on the
        /// first run below version 20.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<float> StrafeSpeedMultiplier, CollisionRadius;
        /// <summary>
        /// Stored as a plain int; it is read as a physics layer bitmask, one bit per Unity layer.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> CollisionLayerMask;

        // Boost
        internal static BepInEx.Configuration.ConfigEntry<float> BoostSpeedMultiplier, BoostDuration, BoostCooldown, BoostSteering, BoostShake;

        /// <summary>
        /// Written only by the two chat-event handlers attached in Start; it starts false, so
        /// before Start runs, or without VoidManager's events, chat never blocks input.
        /// </summary>
        internal static bool ChatOpen;
        // Bump when a changed default should reach existing configs once.
        private const int CurrentConfigVersion = 20;

        /// <summary>
        /// Unity calls Awake once when the component is created, before Start. Every Config.Bind
        /// must finish before MigrateConfig, which reads and rewrites the bound entries, and before
        /// ApplyPatches, so any patched code that reads these static fields finds them bound rather
        /// than null.
        /// </summary>
        private void Awake()
        {
            // Logger is the ManualLogSource BepInEx creates for this plugin; copying it into the
            // static field lets static methods log.
            Log = Logger;
            Instance = this;

            // Config.Bind returns the stored value when the section and key already exist in the
            // file and otherwise adds them with the given default, so renaming a section or key
            // creates a fresh entry and the user's old setting is no longer read.
            HintsEnabled = Config.Bind("Hints", "Enabled", true, "Show one-time tips the first time you use a Void Drone Controller, fly a drone and meet the Void Hive Mind.");
            HintSeenController = Config.Bind("Hints", "SeenController", false, "Already shown (set to false to see it again).");
            HintSeenFlight = Config.Bind("Hints", "SeenFlight", false, "Already shown (set to false to see it again).");
            HintSeenHiveMind = Config.Bind("Hints", "SeenHiveMind", false, "Already shown (set to false to see it again).");

            // The default key only applies to new files; a key already saved under
            // Controls/LaunchDrone keeps the user's choice.
            LaunchKey = Config.Bind("Controls", "LaunchDrone", Key.L, "Launch or recall the drone while seated in a Drone Bay.");

            KeyForward = Config.Bind("Flight", "Forward", Key.W, "");
            KeyBack = Config.Bind("Flight", "Back", Key.S, "");
            KeyLeft = Config.Bind("Flight", "StrafeLeft", Key.A, "");
            KeyRight = Config.Bind("Flight", "StrafeRight", Key.D, "");
            KeyUp = Config.Bind("Flight", "Up", Key.Space, "Ascend (same as the ship's helm).");
            KeyDown = Config.Bind("Flight", "Down", Key.C, "Descend (same as the ship's helm).");
            KeyBoost = Config.Bind("Flight", "Boost", Key.LeftShift, "Boost (same as the ship's helm).");
            StrafeSpeedMultiplier = Config.Bind("Flight", "StrafeSpeedMultiplier", 0.475f, "Left/right strafe speed relative to forward speed.");
            // Float defaults carry an f suffix because Bind infers its type from the default: a
            // bare 4 would produce a ConfigEntry<int>, which cannot be assigned to this float
            // field.
            CollisionRadius = Config.Bind("Flight", "CollisionRadius", 4f, "Radius (m) of the drone's collision sphere. 0 = no collision.");
            CollisionLayerMask = Config.Bind("Flight", "CollisionLayerMask", 13312, "Physics layers the drone collides with (default = the layers the game's weapons hit: ships, asteroids, structures).");
            // These Boost entries are bound among the Flight calls but land in the Boost section;
            // the section name, not the order of the calls, groups them in the file.
            BoostSpeedMultiplier = Config.Bind("Boost", "SpeedMultiplier", 1.5f, "Top speed multiplier while boosting.");
            BoostDuration = Config.Bind("Boost", "Duration", 3f, "Seconds a boost lasts.");
            BoostCooldown = Config.Bind("Boost", "Cooldown", 10f, "Seconds after a boost ends before the next one is ready.");
            BoostSteering = Config.Bind("Boost", "SteeringMultiplier", 0.5f, "Mouse and roll sensitivity while boosting.");
            BoostShake = Config.Bind("Boost", "CameraShake", 0.35f, "Camera shake strength while boosting (m). 0 = off.");
            KeyRollLeft = Config.Bind("Flight", "RollLeft", Key.Q, "");
            KeyRollRight = Config.Bind("Flight", "RollRight", Key.E, "");
            // MouseSensitivity, MaxTurnRate, RollSpeed, AccelerationTime and TurnSmoothing also
            // appear in MigrateConfig with older defaults; changing one of these defaults again
            // reaches existing files only with a new Migrate line and a higher
            // CurrentConfigVersion.
            MouseSensitivity = Config.Bind("Flight", "MouseSensitivity", 0.0935f, "Degrees of turn per pixel of mouse movement.");
            MaxTurnRate = Config.Bind("Flight", "MaxTurnRate", 110f, "Fastest pitch/yaw turn (degrees per second), however fast the mouse moves. 0 = unlimited.");
            InvertMouseY = Config.Bind("Flight", "InvertMouseY", false, "");
            RollSpeed = Config.Bind("Flight", "RollSpeed", 99f, "Degrees per second.");
            MinimumDroneSpeed = Config.Bind("Flight", "MinimumSpeed", 80f, "Top speed floor (m/s) if the base ship's own top speed is lower.");
            SpeedMultiplier = Config.Bind("Flight", "SpeedMultiplier", 0.85f, "Multiplies the drone's top speed.");
            AccelerationTime = Config.Bind("Flight", "AccelerationTime", 1.21f, "Seconds to reach top speed from a standstill (and to stop again). Higher = more inertia.");
            TurnSmoothing = Config.Bind("Flight", "TurnSmoothing", 0.152f, "Turning inertia in seconds (time constant). 0 = instant. Try 0.2-0.4 for heavier handling.");

            HideHudWithoutDrone = Config.Bind("DroneBay", "HideHudWithoutDrone", true, "Hide the turret HUD while seated in a Drone Bay until a drone is launched.");
            // Per its description the bonus adds per upgrade step: 0.05 gives +5% at MkII and +10%
            // at MkIII, applied to both top speed and health.
            TierBonus = Config.Bind("DroneBay", "TierBonus", 0.05f, "Drone top speed and health bonus per controller upgrade (0.05 = +5% at MkII, +10% at MkIII).");
            RespawnFreeDistance = Config.Bind("DroneBay", "RespawnFreeDistance", 500f, "Distance part of the respawn delay: none within this distance (m) of the ship, rising to the full RespawnDelay at the control range limit. Added to the damage part (capped at the full delay). Host's setting applies.");
            RespawnDelay = Config.Bind("DroneBay", "RespawnDelay", 30f, "Longest wait (s) before a controller can launch again after its drone is lost or recalled. The actual wait is this times (damage part + distance part), capped here. Host's setting applies. 0 = off.");
            RespawnHealthThreshold = Config.Bind("DroneBay", "RespawnHealthThreshold", 0.75f, "Damage part of the respawn delay: none at or above this fraction of the drone's hull (0.75 = 75%), rising to the full RespawnDelay when it's destroyed.");

            MineDropKey = Config.Bind("Mine", "DropKey", Key.G, "Drop a friendly hunting mine behind the drone while flying: a Beam Mine from Energy drones, a Burst Mine from Kinetic drones.");
            MineCooldown = Config.Bind("Mine", "Cooldown", 60f, "Seconds between mine drops, per controller. Host's setting applies.");
            MineLifetime = Config.Bind("Mine", "Lifetime", 180f, "A mine that hasn't exploded is removed after this many seconds. 0 = never. Host's setting applies.");
            MineDropDistance = Config.Bind("Mine", "DropDistance", 15f, "How far behind the drone the mine appears (m).");
            MineHuntRange = Config.Bind("Mine", "HuntRange", 1200f, "The mine locks onto the nearest enemy within this distance (m). Host's setting applies.");
            MineChaseSpeed = Config.Bind("Mine", "ChaseSpeed", 140f, "Top chase speed (m/s); the mine reaches it 1.5 s after locking on. Host's setting applies.");
            MineChaseTime = Config.Bind("Mine", "ChaseTime", 20f, "Seconds the mine chases a target before it self-destructs. Host's setting applies.");
            MineBeamInterval = Config.Bind("Mine", "BeamInterval", 2.5f, "Seconds between the mine's shots at its target (Beam Mine: a Beamcaster ray; Burst Mine: a Litany burst). 0 = no shots. Host's setting applies.");
            MineBeamDamage = Config.Bind("Mine", "BeamDamage", 0.12f, "Damage of each Beamcaster ray (Beam Mines, from Energy drones), as a fraction of the mine's blast damage. Host's setting applies.");
            MineBeamRange = Config.Bind("Mine", "BeamRange", 700f, "The mine fires only at targets within this distance (m). Host's setting applies.");
            MineBurstCount = Config.Bind("Mine", "BurstCount", 5, "Litany Minigun rounds per burst (Burst Mines, from Kinetic drones).");
            MineBurstDamage = Config.Bind("Mine", "BurstDamage", 0.03f, "Damage of each Litany round (Burst Mines), as a fraction of the mine's blast damage. Host's setting applies.");
            MineBurstSpeed = Config.Bind("Mine", "BurstSpeed", 500f, "Speed (m/s) of the Burst Mine's Litany rounds; they're aimed ahead of moving targets.");

            AbsolverDamage = Config.Bind("Balance", "AbsolverLanceDamage", 0.75f, "Damage multiplier for the Absolver Lance on a drone. Every player should use the same balance values.");
            BestowerDamage = Config.Bind("Balance", "BestowerFlakDamage", 0.85f, "Damage multiplier for the Bestower Flak Cannon on a drone.");
            BestowerFireRate = Config.Bind("Balance", "BestowerFlakFireRate", 0.85f, "Fire rate multiplier for the Bestower Flak Cannon on a drone.");
            ConfessorAccuracy = Config.Bind("Balance", "ConfessorCarronadeAccuracy", 1.8f, "Base accuracy multiplier for the Confessor Carronade on a drone (2 = half the spread).");
            ConfessorFireRate = Config.Bind("Balance", "ConfessorCarronadeFireRate", 1.125f, "Fire rate multiplier for the Confessor Carronade on a drone.");
            ConfessorDamage = Config.Bind("Balance", "ConfessorCarronadeDamage", 1.1f, "Damage multiplier for the Confessor Carronade on a drone.");
            ControllerStyle = Config.Bind("DroneBay", "ControllerStyle", true, "Give installed controllers their own look: weapon machinery removed (seat and screen kept), silver panels, glow in the drone colour.");
            CrystalSize = Config.Bind("DroneBay", "CrystalSize", 1.2f, "Size (m) of the drone crystals on the controller's back wall.");
            CrystalDepth = Config.Bind("DroneBay", "CrystalDepth", 0.35f, "How far (m) in front of the back wall the crystals sit.");
            // Bound with a single material name as its default; the description points to a log
            // line that lists candidate names.
            BackWallMaterials = Config.Bind("DroneBay", "BackWallMaterials", "Metal_GreyDark_Mat", "Materials of the controller's back frame (behind the canisters) painted black, comma-separated. The log's 'MK2 frame' line lists them.");
            MenuPreview = Config.Bind("DroneBay", "MenuPreview", true, "Show a spinning model of the controller's drone at the top of the pre-launch weapon menu.");
            ControllerMonitor = Config.Bind("DroneBay", "ControllerMonitor", true, "Mirror the pre-launch menu on the controller's own monitor while the controller is switched on, so it can be read from outside the seat.");
            ControllerMonitorRange = Config.Bind("DroneBay", "ControllerMonitorRange", 25f, "The controller monitor is only drawn within this distance of the camera (metres).");
            ControllerMonitorFlipX = Config.Bind("DroneBay", "ControllerMonitorFlipX", false, "Mirror the controller monitor's menu left-right (if it shows mirrored).");
            ControllerMonitorFlipY = Config.Bind("DroneBay", "ControllerMonitorFlipY", false, "Flip the controller monitor's menu upside down (if it shows upside down).");

            PreviewZoom = Config.Bind("DroneBay", "PreviewZoom", 1.5f, "Zoom of the menu's drone model (1 = the whole model fits, 1.5 = 1.5x closer).");
            PreviewSpinSpeed = Config.Bind("DroneBay", "PreviewSpinSpeed", 30f, "Turntable speed of the menu's drone model (degrees per second).");
            PreviewExposure = Config.Bind("DroneBay", "PreviewExposure", 6f, "Exposure (EV100) of the menu's drone model: higher is darker.");
            PreviewLight = Config.Bind("DroneBay", "PreviewLight", 40000f, "Brightness of the lights on the menu's drone model.");
            LaunchSequence = Config.Bind("DroneBay", "LaunchSequence", true, "Launch and recall sequence: link-up and signal screens, the drone warping in and out, the controller's lights reacting. Off = instant launch and recall. The host's setting decides the timing.");
            LaunchDelay = Config.Bind("DroneBay", "LaunchDelay", 0.8f, "Seconds between pressing launch and the drone appearing (the link-up). Host's setting applies.");
            RecallDelay = Config.Bind("DroneBay", "RecallDelay", 0.5f, "Seconds the drone spins down before warping out when recalled (void jump and range recalls use at most 0.3). Host's setting applies.");
            BoostTrailBrightness = Config.Bind("Boost", "TrailBrightness", 4f, "How much brighter the drone's exhaust trail glows while boosting (1 = no change). It also gets 50% wider.");
            MenuStatic = Config.Bind("DroneBay", "MenuStatic", 0.0765f, "Strength of the TV static on the pre-launch screen (0 = off, 1 = solid noise).");
            EnginePitch = Config.Bind("Audio", "EnginePitch", 2f, "Pitch of the drone's engine, thrust and boost sounds (the ship's own sounds; 2 = one octave higher).");
            EngineVolume = Config.Bind("Audio", "EngineVolume", 1f, "Volume of the drone's engine, thrust and boost sounds (0-1+).");
            // A relative factor: 0.5 gives a drone half the max health of the Hollow Morph it is
            // built from, by the description.
            DroneHealthMultiplier = Config.Bind("DroneBay", "HealthMultiplier", 0.5f, "Drone max health relative to the Hollow Morph it's built from (0.5 = half). Every player should use the same value.");
            DroneScanRadius = Config.Bind("Range", "DroneScanRadius", 600f, "Drones passively scan objects within this distance (m), like the ship does around itself. 0 = off. Host's setting applies.");
            DroneTargetRange = Config.Bind("Enemies", "DroneTargetRange", 800f, "Enemies within this distance (m) of a drone may pick it as their target. Drones that shoot enemies also draw their aggro.");
            DroneTargetBias = Config.Bind("Enemies", "DroneTargetBias", 0.6f, "How strongly drones draw fire: an enemy targets a drone when its distance x this is closer than its current target. Lower = drones attract more fire.");
            ListenFromDrone = Config.Bind("Audio", "ListenFromDrone", true, "While flying, hear the game from the drone's camera instead of from the gunner seat on the ship.");
            ShipClearance = Config.Bind("Flight", "ShipClearance", 100f, "Drones can fly this close (m) to the ship's hull before its repulsion field pushes the ship away (and drops cruise mode / the Void Hive Mind).");

            CameraHeight = Config.Bind("Camera", "Height", 7.7f, "Chase camera height above the drone (m).");
            AutopilotOrbitRadius = Config.Bind("Autopilot", "OrbitRadius", 500f, "Radius (m) of the circle flown around the active mission objective. Host's setting applies.");
            AutopilotSpeed = Config.Bind("Autopilot", "Speed", 0.5f, "Cruising speed while circling or following, as a fraction of the ship's top speed (0-1). Host's setting applies.");
            AutopilotFollowDistance = Config.Bind("Autopilot", "FollowDistance", 300f, "Drones focus: the ship holds still while any deployed drone is within this distance (m) of it, and closes back in to it when they fly further off. Host's setting applies.");
            HiveMindTileSpacing = Config.Bind("Autopilot", "TileSpacing", 0.41f, "Distance between the Void Hive Mind's mode tile symbols, as a fraction of the tile panel's length (0.33 = even thirds). Raise it if the outer symbols sit too far in.");
            // With the bound defaults, FollowDistance 300 m and FollowRestart 1.6, the description
            // puts the restart point at 300 x 1.6 = 480 m, a dead zone between 300 m and 480 m
            // where the ship does not move.
            AutopilotFollowRestart = Config.Bind("Autopilot", "FollowRestart", 1.6f, "The ship only sets off again once the drones are this many times FollowDistance away (a dead zone, so it doesn't keep correcting). Host's setting applies.");
            AutopilotDodgeRange = Config.Bind("Autopilot", "DodgeRange", 1500f, "Incoming enemy missiles within this distance (m) are tracked for dodging. 0 = no dodging. Host's setting applies.");
            AutopilotDodgeMargin = Config.Bind("Autopilot", "DodgeMargin", 120f, "A missile that will pass closer than this (m) is dodged. Host's setting applies.");
            ReconChance = Config.Bind("Missions", "ReconChance", 0.4f, "Chance (0-1) that a Recon Sweep starts in a newly entered sector, if the ship has a drone controller. 0 = never. Host's setting applies.");
            ReconDelay = Config.Bind("Missions", "ReconDelay", 30f, "Seconds after arriving in a sector before a Recon Sweep starts.");
            ReconSites = Config.Bind("Missions", "ReconSites", 3, "Signal anomalies to scan per Recon Sweep (1-6).");
            ReconScanDistance = Config.Bind("Missions", "ReconScanDistance", 150f, "A drone must be within this distance (m) of an anomaly to scan it.");
            ReconScanTime = Config.Bind("Missions", "ReconScanTime", 4f, "Seconds a drone must stay near an anomaly to scan it.");
            ReconShipSpookDistance = Config.Bind("Missions", "ReconShipSpookDistance", 400f, "An unscanned anomaly jumps away if the ship comes this close (m). 0 = never.");
            ReconReward = Config.Bind("Missions", "ReconReward", 20, "Alloys awarded when a Recon Sweep is completed.");
            ReconEnemies = Config.Bind("Missions", "ReconEnemies", "Interceptor Wing", "Ships that jump in during a Recon Sweep: any spacecraft whose name or in-game name contains one of these (comma-separated). The matches are logged. Host's setting applies.");
            ReconWaveSize = Config.Bind("Missions", "ReconWaveSize", 2, "Ships per wave. A Recon Sweep has two waves: one guarding the anomalies from the start, one when the first anomaly is scanned (0 = none).");
            HiveMindScreenWidth = Config.Bind("Autopilot", "StatusScreenWidth", 1.45f, "Width of the Void Hive Mind's status screen, relative to its mode-tile panel.");
            HiveMindScreenGap = Config.Bind("Autopilot", "StatusScreenGap", 0.11f, "If the indicator lights above the Void Hive Mind's mode tiles aren't found: gap between the tiles and its status screen above them (in the tile panel's own units).");
            HiveMindScreenDepth = Config.Bind("Autopilot", "StatusScreenDepth", 0.03f, "If the indicator lights aren't found: how far behind the front of the mode tiles the status screen sits (in the tile panel's own units).");
            DamageEffects = Config.Bind("Drones", "DamageEffects", true, "Damaged drones throw sparks (below half hull) and smoke (below a quarter); the pilot gets a red warning edge and HULL CRITICAL below 30%.");
            UpgradePlatingHealth = Config.Bind("Upgrades", "PlatingHealth", 0.4f, "Drone Reinforced Plating: extra drone hull (0.4 = +40%).");
            UpgradeWingsSpeed = Config.Bind("Upgrades", "WingsSpeed", 0.12f, "Drone Extended Wings: extra drone top speed (0.12 = +12%).");
            UpgradeWingsTurn = Config.Bind("Upgrades", "WingsTurn", 0.15f, "Drone Extended Wings: faster drone turning (0.15 = +15%).");
            UpgradeWingsScale = Config.Bind("Upgrades", "WingsScale", 1.35f, "Drone Extended Wings: how much bigger the wings look.");
            UpgradeThrusterCooldown = Config.Bind("Upgrades", "ThrusterCooldown", 0.4f, "Drone Overcharged Thrusters: shorter boost cooldown (0.4 = 40% shorter).");
            UpgradeThrusterDuration = Config.Bind("Upgrades", "ThrusterDuration", 0.25f, "Drone Overcharged Thrusters: longer boost (0.25 = +25%).");
            UpgradeThrusterLight = Config.Bind("Upgrades", "ThrusterLight", 40000f, "Drone Overcharged Thrusters: brightness of the two engine lights.");
            UnlockAll = Config.Bind("Unlocks", "UnlockAll", false, "Every Void Drones item can be made at the Fabricator from the start of a run. The host's setting applies to everyone in the session. Off, they work like vanilla's locked items: recycle one found as loot to learn it; the upgrade mods and the Void Hive Mind also come with Fabricator upgrades. Also \"/drones unlock\" in chat.");
            HiveMindDropChance = Config.Bind("Unlocks", "HiveMindDropChance", 1.5f, "How often the Void Hive Mind drops as loot compared with the Auto-Mechanic (1.5 = 50% more often; 1 = the same).");
            UpgradeThrusterInset = Config.Bind("Upgrades", "ThrusterInset", 0.16f, "Drone Overcharged Thrusters: how far forward from the back of the wing's model box the nozzles end, as a share of the wing's length (the model box reaches past the visible wing). Raise it if the nozzles stick out behind the wings.");
            SwarmDamageBonus = Config.Bind("Relics", "SwarmDamageBonus", 0.15f, "Swarm Resonance: extra drone damage (0.15 = +15%). Host's and every client's values should match.");
            SwarmBoostRecharge = Config.Bind("Relics", "SwarmBoostRecharge", 1.5f, "Swarm Resonance: boost recharge speed (1.5 = cooldown 1.5x as fast).");
            SwarmRespawnDelay = Config.Bind("Relics", "SwarmRespawnDelay", 45f, "Swarm Resonance drawback: seconds before a lost drone's controller can launch again.");
            AmplifierRange = Config.Bind("Relics", "AmplifierRange", 3000f, "Signal Amplifier: drone control range (m).");
            AmplifierStatic = Config.Bind("Relics", "AmplifierStatic", 0.3f, "Signal Amplifier: how much weaker the signal static is (0.3 = 30% weaker).");
            AmplifierShieldPenalty = Config.Bind("Relics", "AmplifierShieldPenalty", 0.2f, "Signal Amplifier drawback: ship shield recharge slowdown (0.2 = 20% slower). Read when the game loads.");
            AutopilotLootRange = Config.Bind("Autopilot", "LootRange", 1500f, "Loose items within this distance (m) of the ship are collected with the gravity scoop (every focus but Evasive), but only while a gravity scoop is installed, powered and has a free slot. While drones are out, only items near them. 0 = no looting. Host's setting applies.");
            AutopilotLockCount = Config.Bind("Autopilot", "LockCount", 2, "The Void Hive Mind puts the ship's target locks on up to this many enemies in ping range: mission targets first, then the bigger ships, small fighters last. It uses only free lock slots or its own locks (never the crew's). 0 = no locking. Host's setting applies.");
            // With the default 300 m, the description's 60% rule puts the waiting point 180 m from
            // the marker.
            AutopilotApproachDistance = Config.Bind("Autopilot", "ApproachDistance", 300f, "For mission steps worded like \"Approach ...\" or \"Fly to ...\" (without a set distance), the Hive Mind flies within 60% of this distance (m) of the marker and waits there (Objectives focus).");
            AutopilotAvoidRadius = Config.Bind("Autopilot", "AvoidRadius", 60f, "Clearance (m) the autopilot keeps from asteroids, wrecks and other objects in its path. 0 = no avoidance.");
            AutopilotBossOrbitMin = Config.Bind("Autopilot", "BossOrbitMin", 800f, "In a boss fight the Hive Mind orbits the boss, keeping it between BossOrbitMin and BossOrbitMax (m) away (any focus).");
            AutopilotBossOrbitMax = Config.Bind("Autopilot", "BossOrbitMax", 1000f, "Outer edge of the boss orbit (m). 0 = no boss orbit.");
            AutopilotDefendRadius = Config.Bind("Autopilot", "DefendRadius", 600f, "Objectives focus, a defend step: the Hive Mind orbits the defended object at this distance (m).");
            AutopilotAttackRadius = Config.Bind("Autopilot", "AttackRadius", 900f, "Objectives focus, a destroy step: the Hive Mind orbits the target at this distance (m), in turret range.");
            AutopilotAvoidEnemyRange = Config.Bind("Autopilot", "AvoidEnemyRange", 60f, "Obstacle avoidance: enemy ships are only steered around when this close ahead (m); they move, and the Hive Mind fights them at range.");
            AutopilotAvoidSmallRange = Config.Bind("Autopilot", "AvoidSmallRange", 120f, "Obstacle avoidance: mines and small loose objects (chests, crates, debris) are only steered around when this close ahead (m).");
            // With the default 100 m, the description's lower bound is 60 m out; the entry is also
            // migrated, so a stored 200 becomes 100.
            AutopilotEvaParkDistance = Config.Bind("Autopilot", "EvaParkDistance", 100f, "Objectives focus, a step done on EVA: the Hive Mind parks beside it on the side it arrives from, rear turned to it, and waits; at least 60% of this distance (m) out, and EvaClearance beyond the structure.");
            AutopilotVoiceLines = Config.Bind("Audio", "AutopilotVoice", true, "Void Drones voice lines: Void Hive Mind and drone controller power on / off, and (with a powered Hive Mind aboard) \"autopilot on / off\" in place of the helm's cruise mode announcements.");
            AutopilotVoiceVolume = Config.Bind("Audio", "AutopilotVoiceVolume", 1f, "Volume of the Void Drones voice lines (0-1+).");
            HiveMindChat = Config.Bind("Autopilot", "ChatUpdates", false, "Post the Void Hive Mind's routine updates (what it's doing, focus changes, boosts) in chat. Off: its status screen and voice lines show them; important messages still post.");
            VerboseAutopilotLog = Config.Bind("Debug", "DetailedAutopilotLog", false, "Write the Void Hive Mind's detailed flight log (every obstacle it steers around, parking progress every 2 s) to BepInEx/LogOutput.log. For testers tuning the autopilot.");
            EffectsVolume = Config.Bind("Audio", "EffectsVolume", 1f, "Volume of the Void Drones sound effects: menu ticks and clicks, drone launch and recall, mine lock (0 = off).");
            // EvaClearance and EvaParkHeight below are both migrated: a stored 45 clearance
            // becomes 70 and a stored 70 height becomes 20.
            AutopilotEvaClearance = Config.Bind("Autopilot", "EvaClearance", 70f, "EVA parking: how far (m) beyond the edge of the objective's structure the ship parks, on the side it arrives from.");
            AutopilotEvaParkHeight = Config.Bind("Autopilot", "EvaParkHeight", 20f, "EVA parking: how far (m) above the objective's level the Hive Mind parks.");
            AutopilotRetreatRange = Config.Bind("Autopilot", "RetreatRange", 4000f, "Evasive focus (retreat and repair): enemies within this distance (m) push the ship away.");
            AutopilotSafeDistance = Config.Bind("Autopilot", "SafeDistance", 2500f, "Evasive focus: once no enemy is this close (m) and no fire is incoming, the ship holds still for repairs.");
            AutopilotFullThrustDistance = Config.Bind("Autopilot", "FullThrustDistance", 500f, "Heading for a mission target (fly-to, attack, defend, EVA parking) more than this far (m) away, the Hive Mind uses full thrust.");
            AutopilotEscapeBoostDistance = Config.Bind("Autopilot", "EscapeBoostDistance", 200f, "Evasive focus: with an enemy this close (m), the Hive Mind boosts away (needs a charged thruster booster and UseBoost).");
            AutopilotUseBoost = Config.Bind("Autopilot", "UseBoost", true, "The Void Hive Mind fires a charged thruster booster to catch up with drones far ahead in open space, and to dodge big attacks (a sniper locking on to the ship, a bomber run). Host's setting applies.");
            AutopilotAreaRange = Config.Bind("Autopilot", "AreaRange", 5000f, "The Hive Mind keeps to the area where the action is (mission markers, enemies and objects within this distance, m): it roams there when idle and comes back if it strays. 0 = off.");
            AutopilotLootClearance = Config.Bind("Autopilot", "LootClearance", 100f, "Loose items within this distance (m) of an asteroid, wreck or other object are left alone (the ship would scrape past it).");
            AutopilotAvoidLookahead = Config.Bind("Autopilot", "AvoidLookahead", 5f, "How many seconds of travel ahead the autopilot checks for obstacles.");
            AutopilotPrepareJump = Config.Bind("Autopilot", "PrepareJump", true, "Once the sector's main objective is complete, a powered Void Hive Mind charges the void drive and sets the escape vector. Host's setting applies.");
            RemoteJumpKey = Config.Bind("Autopilot", "RemoteJumpKey", Key.J, "In a Void Drone Controller seat, press twice to pull the void jump lever remotely (needs a powered Void Hive Mind and the escape vector set).");
            AutopilotExploreRange = Config.Bind("Autopilot", "ExploreRange", 4000f, "With nothing else to do (Objectives and Drones focus), the Hive Mind flies to unscanned, non-hostile objects within this distance (m) until the ship scans them. 0 = no exploring. Host's setting applies.");
            AutopilotExploreTimeout = Config.Bind("Autopilot", "ExploreTimeout", 90f, "Seconds to try to reach one object before skipping it for five minutes.");
            AutopilotLootBraking = Config.Bind("Autopilot", "LootBraking", 2f, "How hard (m/s per second) the ship eases off on its way in to an item. Lower = starts slowing earlier and smoother.");
            AutopilotLootCreepSpeed = Config.Bind("Autopilot", "LootCreepSpeed", 4f, "Speed (m/s) the ship eases forward at once an item is close or being pulled in by the scoop.");
            AutopilotLootTimeout = Config.Bind("Autopilot", "LootTimeout", 40f, "Seconds to try for one item before ignoring it for two minutes.");
            // Per the descriptions, the Evasive focus widens the default 800 m to 1200 m (1.5x),
            // and JinkStrength 0.8 drops to 0.48 of top speed in other focuses (60% of it).
            AutopilotJinkRange = Config.Bind("Autopilot", "JinkRange", 800f, "Enemies within this distance (m) that target the ship or point their nose at it make the autopilot jink (sidestep in changing directions) to throw off their aim. Evasive focus: 1.5x. 0 = no jinking. Host's setting applies.");
            AutopilotJinkAimAngle = Config.Bind("Autopilot", "JinkAimAngle", 20f, "An enemy whose nose points within this angle (degrees) of the ship counts as aiming at it.");
            AutopilotJinkStrength = Config.Bind("Autopilot", "JinkStrength", 0.8f, "Sidestep speed as a share of the ship's top speed (Evasive focus; other focuses use 60% of it).");
            AutopilotPing = Config.Bind("Autopilot", "AutoPing", true, "The Void Hive Mind pings each mission item out in space once, for the crew (enemies get target locks instead, see LockCount). Host's setting applies.");
            AutopilotPingInterval = Config.Bind("Autopilot", "PingInterval", 6f, "Seconds between automatic pings. Host's setting applies.");
            AutopilotPingRange = Config.Bind("Autopilot", "PingRange", 1500f, "Only targets within this distance (m) of the ship are pinged. Host's setting applies.");

            CockpitHud = Config.Bind("Camera", "CockpitHud", true, "First person: fighter-style HUD in the drone's colour (flight-path marker, horizon and pitch ladder relative to your ship, speed and hull beside the crosshair).");
            ReticleLag = Config.Bind("Camera", "ReticleLag", 1f, "How far the HUD lags behind turns before settling: the crosshair, the turret HUD and the info panel in both views, plus the first-person readouts (0 = fixed, 1 = default, 2 = double).");
            CrosshairDistance = Config.Bind("Camera", "CrosshairDistance", 500f, "Third person: the crosshair sits where the drone's shots are this far ahead (m), below the screen centre because the camera is above the drone. 0 = screen centre.");
            CameraDistance = Config.Bind("Camera", "Distance", 28f, "Chase camera distance behind the drone (m).");
            FirstPersonDefault = Config.Bind("Camera", "FirstPersonDefault", false, "Start in first-person view (camera at the drone's nose).");
            FirstPersonBack = Config.Bind("Camera", "FirstPersonBack", 6f, "First person: how far behind the muzzle the camera sits (m); about 6 puts it on the nose.");
            Fisheye = Config.Bind("Camera", "Fisheye", 0.12f, "First person: strength of the slight fish-eye lens (0 = off, 0.3 = strong).");
            FirstPersonVignette = Config.Bind("Camera", "Vignette", 0.25f, "First person: darkening towards the screen edges (0 = off, 0.5 = strong).");
            SpotKey = Config.Bind("Camera", "SpotKey", Key.T, "While flying: spot what the drone is looking at (an enemy gets one of the ship's target locks, anything else a ping).");
            CallKey = Config.Bind("Autopilot", "CallKey", Key.H, "While flying: ask a powered Void Hive Mind to bring the ship to your drone (needs cruise mode).");
            // Per the description, 0.5 makes the respawn delay count down 1.5x as fast, so a full
            // 30 s RespawnDelay takes 20 s on a powered controller.
            RepairBoost = Config.Bind("DroneBay", "RepairBoost", 0.5f, "While a controller is powered, its next drone is repaired this much faster (0.5 = the respawn delay counts down 1.5x as fast; 0 = off).");
            CameraToggleKey = Config.Bind("Camera", "ToggleViewKey", Key.V, "Switch between chase and first-person view while flying.");
            RearViewKey = Config.Bind("Camera", "RearViewKey", Key.Tab, "Hold to look straight back from the chase view (no HUD while held). Not in first person.");
            StaticNearShip = Config.Bind("Range", "StaticNearShip", 0.1f, "Film-grain static right next to the ship (0-1). It rises to full at MaxRange.");
            MaxRange = Config.Bind("Range", "MaxRange", 2000f, "Control range (m) from the ship. The view fills with static towards it; beyond it the drone is recalled.");
            WarningFraction = Config.Bind("Range", "WarningFraction", 0.1f, "The flashing turn-back warning shows in the last part of MaxRange (0.1 = last 10%, i.e. 200 m at 2 km).");
            NoiseCap = Config.Bind("Range", "NoiseCap", 0.2f, "Screen noise stays at or below this (0-1) until NoiseCapFraction of MaxRange.");
            NoiseCapFraction = Config.Bind("Range", "NoiseCapFraction", 0.9f, "Noise stays at or below NoiseCap until this fraction of MaxRange (0.9 = 1800 m at 2 km), then rises to NoiseMax at MaxRange.");
            NoiseMax = Config.Bind("Range", "NoiseMax", 0.9f, "Strongest screen noise (0-1), reached at MaxRange.");

            // Runs only after every entry above is bound, because it compares their current values
            // against older defaults and writes their DefaultValue.
            MigrateConfig();
            // Patches go on after the config is bound and migrated, so the values patched code can
            // read are already final.
            ApplyPatches();
            Log.LogInfo("Void Drones 0.42.1 loaded. Hello, Void!");
        }

        // Updates old default values in the config file when a default changes.
        private void MigrateConfig()
        {
            // Bound last, in its own Internal section; a file without this key, including a
            // brand-new one, reads as 0, so the block below runs there too. On a new file every
            // entry already holds its current default, and none of the listed older values equals
            // one, so only the version gets written.
            var version = Config.Bind("Internal", "ConfigVersion", 0, "Used to update old default settings. Don't edit.");
            // Once the stored version reaches CurrentConfigVersion the whole block is skipped, so
            // a value a user sets later that happens to equal an older default is left alone.
            if (version.Value >= CurrentConfigVersion)
                return;

            // Each call replaces the value only if it still equals that older default, so a value
            // the user chose survives. Example: a file holding AccelerationTime 1.05 gets 1.21
            // here, while 1.1 stays 1.1.
            Migrate(AccelerationTime, 1.05f);
            Migrate(TurnSmoothing, 0.132f);
            Migrate(MouseSensitivity, 0.1f);
            Migrate(CameraHeight, 9f);
            Migrate(StrafeSpeedMultiplier, 0.5f);
            // A second older default for the same entry: the line above turns 0.1 into 0.0935,
            // which is not 0.085, so the two checks never both fire, and a file holding 0.085 is
            // updated here instead. CameraHeight and MenuStatic follow the same pattern.
            Migrate(MouseSensitivity, 0.085f);
            Migrate(MaxTurnRate, 100f);
            Migrate(RollSpeed, 90f);
            Migrate(CameraHeight, 8.1f);
            Migrate(ConfessorAccuracy, 2f);
            Migrate(ConfessorFireRate, 1.25f);
            Migrate(MenuStatic, 0.12f);

            Migrate(MenuStatic, 0.09f);
            Migrate(HiveMindTileSpacing, 0.37f);

            // Older recon defaults (150 alloys; "Interceptor") revert to the new ones
            if (ReconReward.Value == 150)
                ReconReward.Value = (int)ReconReward.DefaultValue;
            // Exact text comparison, so only the unchanged older value is replaced; DefaultValue
            // is typed object and must be cast back to the entry's type, here and for ReconReward
            // above.
            if (ReconEnemies.Value == "Interceptor")
                ReconEnemies.Value = (string)ReconEnemies.DefaultValue;

            // Same rule for the remaining entries; each listed value differs from the entry's
            // current default, e.g. AutopilotAvoidRadius 45 becomes 60 and UpgradeThrusterLight
            // 4000 becomes 40000.
            Migrate(AutopilotAvoidRadius, 45f);
            Migrate(AutopilotEvaParkDistance, 200f);
            Migrate(UpgradeThrusterLight, 4000f);
            Migrate(HiveMindScreenGap, 0.05f);

            // Four older values for HiveMindScreenGap (0.05, 0.08, 0.13, 0.09); after any match
            // the value is the current 0.11, which none of the later checks equals, so at most one
            // of them changes it.
            Migrate(HiveMindScreenGap, 0.08f);
            Migrate(HiveMindScreenGap, 0.13f);
            Migrate(HiveMindScreenGap, 0.09f);
            Migrate(HiveMindScreenWidth, 1.1f);

            Migrate(AutopilotEvaParkHeight, 70f);
            Migrate(AutopilotEvaClearance, 45f);

            // The version is written only after all the migrations, so an exception part-way
            // leaves the stored version unchanged and the block runs again on the next launch;
            // Config.Save then writes the changed values and the new version to the file.
            version.Value = CurrentConfigVersion;
            Config.Save();
        }

        /// <summary>
        /// Only float entries go through here; int and string entries are compared inline in
        /// MigrateConfig. The test uses a 0.0001 tolerance rather than ==: a stored 0.085 matches
        /// oldDefault 0.085f, while 0.0852 differs by 0.0002 and is kept.
        /// </summary>
        private static void Migrate(BepInEx.Configuration.ConfigEntry<float> entry, float oldDefault)
        {
            if (Mathf.Abs(entry.Value - oldDefault) < 0.0001f)
            {
                // DefaultValue is the default passed to Config.Bind in Awake, boxed as object, so
                // it must be cast to float before assigning.
                var newDefault = (float)entry.DefaultValue;
                // Definition renders the section and key, so each log line names which setting was
                // reset and from what value.
                Log.LogInfo($"Config {entry.Definition}: {entry.Value} -> {newDefault} (new default)");
                entry.Value = newDefault;
            }
        }

        /// <summary>
        /// Patches each [HarmonyPatch] class separately instead of one PatchAll call, so a class
        /// that throws is logged and skipped while the others still apply.
        /// </summary>
        private static void ApplyPatches()
        {
            // All patches made here are registered under this one Harmony id.
            var harmony = new Harmony("VoidDrones");
            int failed = 0;
            // AccessTools.GetTypesFromAssembly returns the types it can load from this plugin's
            // own assembly, which is where the patch classes are looked for.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only an attribute on the class itself counts, read with inherit false; a class
                // whose patch attributes sit only on its methods is not picked up by this test.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length != 0)
                {
                    // CreateClassProcessor reads the class's patch attributes and Patch applies
                    // its patch methods; the try covers just this one class.
                    try { harmony.CreateClassProcessor(type).Patch(); }
                    catch (Exception e)
                    {
                        failed++;
                        // GetBaseException unwraps nested exceptions, such as a
                        // TargetInvocationException, to the innermost one, whose message names the
                        // underlying cause.
                        Log.LogError($"Patch {type.Name} failed and was skipped: {e.GetBaseException().Message}");
                    }
                }
            }
            // One summary warning, written only when at least one class failed; a full success
            // logs nothing here.
            if (failed > 0)
                Log.LogWarning($"{failed} patch(es) failed; related features won't work");
        }

        /// <summary>
        /// Unity calls Start after Awake, before this component's first Update. When VoidManager's
        /// event hub is missing the handlers are not attached, ChatOpen never changes, and a
        /// warning is logged instead.
        /// </summary>
        private void Start()
        {
            if (VoidManager.Events.Instance != null)
            {
                // The handlers ignore both event arguments and only set the flag: opening sets it
                // true, closing sets it false, so between the two events every InputBlocked read
                // returns true.
                VoidManager.Events.Instance.ChatWindowOpened += (_, __) => ChatOpen = true;
                VoidManager.Events.Instance.ChatWindowClosed += (_, __) => ChatOpen = false;
            }
            else
                Log.LogWarning("VoidManager events unavailable; drone keys will also fire while typing in chat");
        }
    }
}
