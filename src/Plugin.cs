/*
 * Sets up the BepInEx plugin. On load it binds every user setting to the BepInEx config file as a
 * static ConfigEntry field. It then moves any setting that still holds a retired default onto the
 * current default, and applies each Harmony patch class in the assembly on its own. The static
 * entries are shared state that any class in the mod can read, so Awake has to finish binding
 * before MigrateConfig reads them. Start runs after Awake and hooks VoidManager's chat window
 * events to keep ChatOpen current. InputBlocked combines that flag with the menu state into one
 * check.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace VoidDrones;

/// <summary>
/// BepInEx loads this class as the plugin with GUID "VoidDrones". The HardDependency flag makes
/// BepInEx refuse to load it unless the VoidManager plugin is present. Start still checks
/// VoidManager's Events.Instance for null before subscribing.
/// </summary>
[BepInPlugin("VoidDrones", "Void Drones", "0.48.6")]
[BepInDependency("VoidCrewModdingTeam.VoidManager", BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned from the component's own Logger at the top of Awake and null before that. Being
    /// static, any class can log under this plugin's source.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log;
    /// <summary>
    /// Set in Awake to the one plugin component BepInEx creates, giving static access to the
    /// MonoBehaviour and its Config.
    /// </summary>
    internal static Plugin Instance;

    // One-time tips shown the first time the player meets each feature.
    internal static ConfigEntry<bool> HintsEnabled;
    /// <summary>
    /// Bound false by default. Once set true, setting it back to false in the config file makes the
    /// controller tip count as unseen again.
    /// </summary>
    internal static ConfigEntry<bool> HintSeenController;
    /// <summary>
    /// Same rule as HintSeenController, for the first flight tip.
    /// </summary>
    internal static ConfigEntry<bool> HintSeenFlight;
    /// <summary>
    /// Same rule as HintSeenController, for the first Void Hive Mind tip.
    /// </summary>
    internal static ConfigEntry<bool> HintSeenHiveMind;
    /// <summary>
    /// A Key from Unity's Input System. The config file stores it by its enum name, so an edited
    /// value must be a valid Key name.
    /// </summary>
    internal static ConfigEntry<Key> LaunchKey;
    /// <summary>
    /// Eight flight keys in one declaration, bound in Awake to W, S, A, D, Space, C, Q and E in
    /// this order. Boost has its own entry, KeyBoost.
    /// </summary>
    internal static ConfigEntry<Key> KeyForward, KeyBack, KeyLeft, KeyRight, KeyUp, KeyDown, KeyRollLeft, KeyRollRight;
    /// <summary>
    /// Its current default is 0.0935. MigrateConfig moves both older defaults, 0.1 and 0.085, onto
    /// it.
    /// </summary>
    internal static ConfigEntry<float> MouseSensitivity;
    internal static ConfigEntry<bool> InvertMouseY;
    /// <summary>
    /// Degrees per second, default 99. A file still holding the old 90 is moved to 99 by
    /// MigrateConfig.
    /// </summary>
    internal static ConfigEntry<float> RollSpeed;
    /// <summary>
    /// A floor in m/s, default 80. The description says it applies only when the base ship's own
    /// top speed is lower.
    /// </summary>
    internal static ConfigEntry<float> MinimumDroneSpeed;
    internal static ConfigEntry<float> SpeedMultiplier;
    /// <summary>
    /// Default 1.21 seconds. An install still at the old 1.05 is moved to 1.21.
    /// </summary>
    internal static ConfigEntry<float> AccelerationTime;
    /// <summary>
    /// A time constant in seconds, default 0.152, where 0 means instant turning. The old default
    /// 0.132 migrates to the new one.
    /// </summary>
    internal static ConfigEntry<float> TurnSmoothing;
    /// <summary>
    /// Degrees per second, default 110, where 0 means unlimited. An old 100 migrates to 110.
    /// </summary>
    internal static ConfigEntry<float> MaxTurnRate;
    /// <summary>
    /// Three floats in different sections. RespawnDelay defaults to 30 s with 0 meaning off,
    /// RespawnFreeDistance to 500 m, and DroneScanRadius (section Range) to 600 m with 0 meaning
    /// off.
    /// </summary>
    internal static ConfigEntry<float> RespawnDelay, RespawnFreeDistance, DroneScanRadius;
    /// <summary>
    /// Default 0.5, a multiplier on the max health of the Hollow Morph the drone is built from.
    /// </summary>
    internal static ConfigEntry<float> DroneHealthMultiplier;
    /// <summary>
    /// EnginePitch defaults to 2, which is one octave up. MenuStatic defaults to 0.0765, and
    /// MigrateConfig moves its two older defaults, 0.12 and 0.09, onto it.
    /// </summary>
    internal static ConfigEntry<float> EnginePitch, MenuStatic;
    internal static ConfigEntry<float> BoostTrailBrightness;
    /// <summary>
    /// CrystalSize defaults to 1.2 m and CrystalDepth to 0.35 m in front of the back wall.
    /// </summary>
    internal static ConfigEntry<float> CrystalSize, CrystalDepth;
    /// <summary>
    /// One string of material names separated by commas, default a single name. Callers have to
    /// split it themselves.
    /// </summary>
    internal static ConfigEntry<string> BackWallMaterials;
    internal static ConfigEntry<bool> MenuPreview;
    internal static ConfigEntry<bool> ControllerMonitor;
    internal static ConfigEntry<float> ControllerMonitorRange;
    /// <summary>
    /// Both flags default false. They only change how the mirrored menu is drawn on the controller
    /// monitor.
    /// </summary>
    internal static ConfigEntry<bool> ControllerMonitorFlipX, ControllerMonitorFlipY;
    /// <summary>
    /// Defaults are 30 deg/s spin, 1.5 zoom, 6 EV100 exposure and 40000 light. A higher exposure
    /// value gives a darker model.
    /// </summary>
    internal static ConfigEntry<float> PreviewSpinSpeed, PreviewZoom, PreviewExposure, PreviewLight;
    internal static ConfigEntry<float> CrosshairDistance;
    /// <summary>
    /// Six autopilot floats. HiveMindTileSpacing defaults to 0.41 of the tile panel's length, and
    /// an install still at the old 0.37 is moved to 0.41.
    /// </summary>
    internal static ConfigEntry<float> ShipClearance, AutopilotOrbitRadius, AutopilotSpeed, AutopilotFollowDistance, AutopilotFollowRestart, HiveMindTileSpacing;
    /// <summary>
    /// Seven autopilot floats. DodgeRange, JinkRange and LootRange each treat 0 as turning their
    /// feature off.
    /// </summary>
    internal static ConfigEntry<float> AutopilotDodgeRange, AutopilotDodgeMargin, AutopilotJinkRange, AutopilotLootRange, AutopilotLootTimeout, AutopilotLootCreepSpeed, AutopilotLootBraking;
    internal static ConfigEntry<float> AutopilotExploreRange;
    internal static ConfigEntry<bool> AutopilotPrepareJump;
    /// <summary>
    /// An int, default 2, where 0 means no target locking. The description says the Hive Mind uses
    /// only free lock slots or its own locks.
    /// </summary>
    internal static ConfigEntry<int> AutopilotLockCount;
    /// <summary>
    /// AvoidRadius defaults to 60 m with 0 meaning no avoidance. The old default 45 migrates to 60.
    /// </summary>
    internal static ConfigEntry<float> AutopilotApproachDistance, AutopilotAvoidRadius, AutopilotAvoidLookahead;
    /// <summary>
    /// The orbit band between Min (800 m) and Max (1000 m) away, at Height (75 m) above. Max set to
    /// 0 turns the boss orbit off.
    /// </summary>
    internal static ConfigEntry<float> AutopilotBossOrbitMin, AutopilotBossOrbitMax, AutopilotBossOrbitHeight;
    internal static ConfigEntry<bool> CruiseOnlyOnContact;
    /// <summary>
    /// Only meaningful while CruiseOnlyOnContact is true. Default 3 m.
    /// </summary>
    internal static ConfigEntry<float> CruiseContactDistance;
    internal static ConfigEntry<float> AutopilotLootClearance;
    internal static ConfigEntry<float> AutopilotDefendRadius, AutopilotAttackRadius;
    /// <summary>
    /// EvaParkDistance defaults to 100 m, and an old 200 migrates to 100. The two avoid ranges (60
    /// m for enemies, 120 m for small objects) are separate from AvoidRadius.
    /// </summary>
    internal static ConfigEntry<float> AutopilotEvaParkDistance, AutopilotAvoidEnemyRange, AutopilotAvoidSmallRange;
    /// <summary>
    /// EvaParkHeight defaults to 60 m and both older defaults, 70 and 20, migrate to it.
    /// EvaClearance defaults to 70 m and an old 45 migrates to it.
    /// </summary>
    internal static ConfigEntry<float> AutopilotEvaParkHeight, AutopilotEvaClearance, AutopilotEvaParkGap;
    internal static ConfigEntry<bool> AutopilotVoiceLines;
    /// <summary>
    /// Default 1, described as 0-1+, so values above 1 are allowed.
    /// </summary>
    internal static ConfigEntry<float> AutopilotVoiceVolume;
    internal static ConfigEntry<bool> HiveMindChat;
    internal static ConfigEntry<bool> VerboseAutopilotLog;
    /// <summary>
    /// Default 1, where 0 turns the mod's sound effects off.
    /// </summary>
    internal static ConfigEntry<float> EffectsVolume;
    internal static ConfigEntry<float> AutopilotAreaRange;
    internal static ConfigEntry<bool> AutopilotUseBoost, HiveMindPilotPerks;
    /// <summary>
    /// Evasive-focus ranges: RetreatRange 4000 m and SafeDistance 2500 m. EscapeBoostDistance (200
    /// m) also needs UseBoost on. FullThrustDistance (500 m) covers every mission-target heading.
    /// </summary>
    internal static ConfigEntry<float> AutopilotRetreatRange, AutopilotSafeDistance, AutopilotEscapeBoostDistance, AutopilotFullThrustDistance;
    internal static ConfigEntry<Key> RemoteJumpKey;
    internal static ConfigEntry<float> AutopilotExploreTimeout;
    internal static ConfigEntry<Key> RearViewKey;
    /// <summary>
    /// Default 0.15, meaning +15% drone damage. The description asks host and clients to use
    /// matching values.
    /// </summary>
    internal static ConfigEntry<float> SwarmDamageBonus;
    internal static ConfigEntry<float> UpgradePlatingHealth;
    internal static ConfigEntry<bool> DamageEffects;
    /// <summary>
    /// Gap and Depth are in the tile panel's own units, and the description says they apply only if
    /// the indicator lights aren't found. Gap has four old defaults (0.05, 0.08, 0.13, 0.09) that
    /// all migrate to 0.11, and Width's old 1.1 migrates to 1.45.
    /// </summary>
    internal static ConfigEntry<float> HiveMindScreenGap, HiveMindScreenDepth, HiveMindScreenWidth;
    internal static ConfigEntry<float> UpgradeWingsSpeed, UpgradeWingsTurn, UpgradeWingsScale;
    /// <summary>
    /// Cooldown 0.4 means 40% shorter and Duration 0.25 means 25% longer. Light defaults to 40000
    /// and an old 4000 migrates to it. Inset is a share of the wing's length.
    /// </summary>
    internal static ConfigEntry<float> UpgradeThrusterCooldown, UpgradeThrusterDuration, UpgradeThrusterLight, UpgradeThrusterInset;
    internal static ConfigEntry<bool> UnlockAll;
    /// <summary>
    /// A ratio against the Auto-Mechanic's drop rate, so the default 1.5 means 50% more often and 1
    /// means the same.
    /// </summary>
    internal static ConfigEntry<float> HiveMindDropChance;
    /// <summary>
    /// ReconChance ranges 0-1 with 0 meaning never, default 0.34, and an old 0.4 migrates to it.
    /// ReconDelay is 30 s after arrival.
    /// </summary>
    internal static ConfigEntry<float> ReconChance, ReconDelay;
    /// <summary>
    /// An int that the description limits to 1-6. Nothing in this class clamps it.
    /// </summary>
    internal static ConfigEntry<int> ReconSites;
    internal static ConfigEntry<float> ReconScanDistance, ReconScanTime, ReconShipSpookDistance;
    /// <summary>
    /// Alloys per completed sweep, default 20. MigrateConfig moves an old 150 to 20 with its own
    /// int comparison.
    /// </summary>
    internal static ConfigEntry<int> ReconReward;
    /// <summary>
    /// Ship name fragments separated by commas. An old single-fragment default, "Interceptor", is
    /// replaced by the current default in MigrateConfig.
    /// </summary>
    internal static ConfigEntry<string> ReconEnemies;
    /// <summary>
    /// Ships per wave. There are two waves and 0 means none.
    /// </summary>
    internal static ConfigEntry<int> ReconWaveSize;
    internal static ConfigEntry<float> SwarmBoostRecharge;
    internal static ConfigEntry<float> SwarmRespawnDelay;
    internal static ConfigEntry<float> AmplifierRange;
    internal static ConfigEntry<float> AmplifierStatic;
    /// <summary>
    /// Default 0.2, meaning 20% slower shield recharge. The description says it is read when the
    /// game loads, so a change needs a restart.
    /// </summary>
    internal static ConfigEntry<float> AmplifierShieldPenalty;
    internal static ConfigEntry<float> AutopilotJinkAimAngle, AutopilotJinkStrength;
    internal static ConfigEntry<bool> AutopilotPing;
    /// <summary>
    /// AutoPing is off-switchable, with pings every 6 s and only within 1500 m of the ship.
    /// </summary>
    internal static ConfigEntry<float> AutopilotPingInterval, AutopilotPingRange;
    internal static ConfigEntry<bool> CockpitHud;
    /// <summary>
    /// Default 1, where 0 fixes the HUD in place and 2 doubles the lag.
    /// </summary>
    internal static ConfigEntry<float> ReticleLag;
    internal static ConfigEntry<bool> LaunchSequence;
    /// <summary>
    /// Seconds, defaults 0.8 launch and 0.5 recall. Both only matter while LaunchSequence is on,
    /// and the host's values decide the timing.
    /// </summary>
    internal static ConfigEntry<float> LaunchDelay, RecallDelay;
    internal static ConfigEntry<bool> ControllerStyle;
    internal static ConfigEntry<float> EngineVolume;
    internal static ConfigEntry<Key> MineDropKey;
    /// <summary>
    /// Default cooldowns are 60 s for mines and 20 s for missiles. The description says the mine
    /// and missile share one equipment timer per controller. MissileDamage is a multiplier on the
    /// game's own missile damage.
    /// </summary>
    internal static ConfigEntry<float> MineCooldown, MissileCooldown, MissileDamage;
    internal static ConfigEntry<float> CarrierChance;
    /// <summary>
    /// Both CarrierEnabled and CarrierChance gate the encounter. With either off or at 0 it never
    /// happens on its own, though the description says the "/drones carrier" chat command still
    /// works.
    /// </summary>
    internal static ConfigEntry<bool> CarrierEnabled;
    internal static ConfigEntry<bool> ReconEnabled;
    internal static ConfigEntry<float> CarrierCalamityTime;
    internal static ConfigEntry<float> CarrierHiveMindChance;
    internal static ConfigEntry<float> CarrierJumpInSpeed;
    /// <summary>
    /// FireRate defaults to 0.64 of the Reclaimer's, and an old 0.8 migrates to it. Spread defaults
    /// to 12 degrees, and four older defaults (4, 5, 8, 10) all migrate to 12.
    /// </summary>
    internal static ConfigEntry<float> CarrierFireRate, CarrierSpread;
    internal static ConfigEntry<float> ReconCalamityTime;
    /// <summary>
    /// Health defaults to 3200 hit points, and an old 8000 migrates to it. WeaponDamage defaults to
    /// 0.12 of the Reclaimer's, and an old 0.15 migrates to it.
    /// </summary>
    internal static ConfigEntry<float> CarrierDelay, CarrierDistance, CarrierScale, CarrierHealth, CarrierWeaponDamage, CarrierLaunchInterval;
    /// <summary>
    /// Most drone wings out at once, default 2. An old 4 migrates to 2 through an inline int check
    /// in MigrateConfig.
    /// </summary>
    internal static ConfigEntry<int> CarrierMaxDrones;
    internal static ConfigEntry<float> CarrierEngageRange, CarrierDroneHealth;
    internal static ConfigEntry<float> ClusterCooldown;
    /// <summary>
    /// Shelf position in metres relative to the seat. ShelfRight has old defaults 1.1, 1 and 0.7
    /// that migrate to 0.9, ShelfUp has 0.9, 0.05 and 0.2 that migrate to 0.15, and ShelfForward
    /// has 0.2 that migrates to -0.9. PlateShelfForward is a separate key from ShelfForward.
    /// </summary>
    internal static ConfigEntry<float> PlateShelfSpacing, PlateShelfYaw, PlateShelfForward, ShelfRight, ShelfUp, ShelfForward;
    internal static ConfigEntry<int> ClusterCount;
    internal static ConfigEntry<float> SupportCrosshairDistance;
    /// <summary>
    /// Default cooldowns are 15 s for plates and 25 s for shields. ShieldFraction is a share of the
    /// shielded drone's max hull, and ShieldDuration 0 lasts until used up.
    /// </summary>
    internal static ConfigEntry<float> PlateCooldown, ShieldDeviceCooldown, ShieldFraction, ShieldDuration;
    /// <summary>
    /// HealRate 0.12 means 12% of max hull per second of beam. WeldTime is 2 s on a breach, and
    /// BreachRadius is 20 m from the hit point.
    /// </summary>
    internal static ConfigEntry<float> HealRate, WeldTime, BreachRadius;
    internal static ConfigEntry<bool> HiveMindMap;
    internal static ConfigEntry<float> HiveMindMapSize;
    internal static ConfigEntry<float> HiveMindMapGap;
    internal static ConfigEntry<float> HiveMindMapRange;
    internal static ConfigEntry<float> HiveMindMapTilt;
    /// <summary>
    /// MineLifetime 0 means mines are never removed. The description says a mine reaches ChaseSpeed
    /// 140 m/s 1.5 s after locking on and self-destructs after ChaseTime 20 s.
    /// </summary>
    internal static ConfigEntry<float> MineLifetime, MineDropDistance, MineHuntRange, MineChaseSpeed, MineChaseTime;
    /// <summary>
    /// BeamInterval 0 means the mine fires no shots. BeamDamage is a fraction of the mine's blast
    /// damage, and shots only go to targets within BeamRange, 700 m.
    /// </summary>
    internal static ConfigEntry<float> MineBeamInterval, MineBeamDamage, MineBeamRange;
    internal static ConfigEntry<int> MineBurstCount;
    internal static ConfigEntry<float> MineBurstDamage, MineBurstSpeed;
    /// <summary>
    /// Multipliers for three drone weapons. ConfessorAccuracy 1.8 and ConfessorFireRate 1.125
    /// replace the old defaults 2 and 1.25 through MigrateConfig.
    /// </summary>
    internal static ConfigEntry<float> AbsolverDamage, BestowerDamage, BestowerFireRate, ConfessorAccuracy, ConfessorFireRate, ConfessorDamage;
    /// <summary>
    /// RespawnHealthThreshold 0.75 is the hull fraction below which the damage part of the respawn
    /// delay starts. TierBonus 0.05 gives +5% at MkII and +10% at MkIII.
    /// </summary>
    internal static ConfigEntry<float> RespawnHealthThreshold, TierBonus;
    internal static ConfigEntry<bool> ListenFromDrone;
    /// <summary>
    /// An enemy picks a drone within 800 m when the drone's distance times the bias (0.6) is closer
    /// than its current target. Lower bias means more fire on drones.
    /// </summary>
    internal static ConfigEntry<float> DroneTargetRange, DroneTargetBias;
    internal static ConfigEntry<bool> HideHudWithoutDrone;
    /// <summary>
    /// Height defaults to 7.7 m, and both older defaults, 9 and 8.1, migrate to it. Distance
    /// defaults to 28 m behind the drone.
    /// </summary>
    internal static ConfigEntry<float> CameraHeight, CameraDistance;
    internal static ConfigEntry<bool> FirstPersonDefault;
    internal static ConfigEntry<float> FirstPersonBack, Fisheye, FirstPersonVignette;
    /// <summary>
    /// Bound to V, T and H. CallKey lives under the Autopilot section, not Camera.
    /// </summary>
    internal static ConfigEntry<Key> CameraToggleKey, SpotKey, CallKey;
    /// <summary>
    /// At the default MaxRange of 2000 m, WarningFraction 0.1 puts the warning in the last 200 m.
    /// NoiseCapFraction 0.9 holds noise at or below NoiseCap 0.2 up to 1800 m, and noise then rises
    /// to NoiseMax 0.9 at 2000 m.
    /// </summary>
    internal static ConfigEntry<float> RepairBoost, StaticNearShip, MaxRange, WarningFraction, NoiseCap, NoiseCapFraction, NoiseMax;
    internal static ConfigEntry<Key> KeyBoost;
    /// <summary>
    /// Default 0.475 of forward speed. An install still at the old 0.5 is moved to it.
    /// </summary>
    internal static ConfigEntry<float> StrafeSpeedMultiplier;
    /// <summary>
    /// Radius in metres of the collision sphere, default 4, where 0 turns collision off.
    /// </summary>
    internal static ConfigEntry<float> CollisionRadius;
    /// <summary>
    /// A plain int layer bitmask. Each set bit selects one physics layer, so edits add or remove
    /// powers of two.
    /// </summary>
    internal static ConfigEntry<int> CollisionLayerMask;
    internal static ConfigEntry<float> BoostSpeedMultiplier;
    internal static ConfigEntry<float> BoostDuration;
    internal static ConfigEntry<float> BoostCooldown;
    internal static ConfigEntry<float> BoostSteering;
    /// <summary>
    /// Shake strength in metres, default 0.35, where 0 means off.
    /// </summary>
    internal static ConfigEntry<float> BoostShake;

    /// <summary>Input is off while the ship's chat window is open so typing doesn't fly the drone.</summary>
    internal static bool ChatOpen;

    /// <summary>
    /// MigrateConfig compares this against the ConfigVersion stored in the file. It has to go up
    /// whenever new Migrate lines are added, or installs already at 30 never run them.
    /// </summary>
    private const int CurrentConfigVersion = 30;

    /// <summary>
    /// Re-evaluated on every read rather than cached. It is true while the chat flag is set or
    /// while MenuScreenController.IsOpen() returns true.
    /// </summary>
    internal static bool InputBlocked => ChatOpen || MenuScreenController.IsOpen();

    private void Awake()
    {
        // Set before anything else because MigrateConfig, Migrate and ApplyPatches all log through
        // the static Log.
        Log = Logger;
        Instance = this;

        // Config.Bind keeps the value already saved under this section and key, and only writes
        // the default when the key is new. The file is keyed by the section and key strings, not
        // the field names, so renaming either string starts that setting over from its default.
        HintsEnabled = Config.Bind("Hints", "Enabled", true, "Show one-time tips the first time you use a Void Drone Controller, fly a drone and meet the Void Hive Mind.");
        HintSeenController = Config.Bind("Hints", "SeenController", false, "Already shown (set to false to see it again).");
        HintSeenFlight = Config.Bind("Hints", "SeenFlight", false, "Already shown (set to false to see it again).");
        HintSeenHiveMind = Config.Bind("Hints", "SeenHiveMind", false, "Already shown (set to false to see it again).");
        // Binding order here doesn't follow sections. Each call just registers one section and key
        // pair, and later code only needs the field set.
        LaunchKey = Config.Bind("Controls", "LaunchDrone", Key.L, "Launch or recall the drone while seated in a Drone Bay.");
        KeyForward = Config.Bind("Flight", "Forward", Key.W, "");
        KeyBack = Config.Bind("Flight", "Back", Key.S, "");
        KeyLeft = Config.Bind("Flight", "StrafeLeft", Key.A, "");
        KeyRight = Config.Bind("Flight", "StrafeRight", Key.D, "");
        // Ascend and descend default to the same keys the description gives for the ship's helm.
        KeyUp = Config.Bind("Flight", "Up", Key.Space, "Ascend (same as the ship's helm).");
        KeyDown = Config.Bind("Flight", "Down", Key.C, "Descend (same as the ship's helm).");
        KeyBoost = Config.Bind("Flight", "Boost", Key.LeftShift, "Boost (same as the ship's helm).");
        StrafeSpeedMultiplier = Config.Bind("Flight", "StrafeSpeedMultiplier", 0.475f, "Left/right strafe speed relative to forward speed.");
        // The entry is a float in metres, and 0 is the documented way to turn collision off.
        CollisionRadius = Config.Bind("Flight", "CollisionRadius", 4f, "Radius (m) of the drone's collision sphere. 0 = no collision.");
        // Default 13312, described as the layers the game's weapons hit.
        CollisionLayerMask = Config.Bind("Flight", "CollisionLayerMask", 13312, "Physics layers the drone collides with (default = the layers the game's weapons hit: ships, asteroids, structures).");
        BoostSpeedMultiplier = Config.Bind("Boost", "SpeedMultiplier", 1.5f, "Top speed multiplier while boosting.");
        BoostDuration = Config.Bind("Boost", "Duration", 3f, "Seconds a boost lasts.");
        BoostCooldown = Config.Bind("Boost", "Cooldown", 10f, "Seconds after a boost ends before the next one is ready.");
        BoostSteering = Config.Bind("Boost", "SteeringMultiplier", 0.5f, "Mouse and roll sensitivity while boosting.");
        BoostShake = Config.Bind("Boost", "CameraShake", 0.35f, "Camera shake strength while boosting (m). 0 = off.");
        KeyRollLeft = Config.Bind("Flight", "RollLeft", Key.Q, "");
        KeyRollRight = Config.Bind("Flight", "RollRight", Key.E, "");
        MouseSensitivity = Config.Bind("Flight", "MouseSensitivity", 0.0935f, "Degrees of turn per pixel of mouse movement.");
        MaxTurnRate = Config.Bind("Flight", "MaxTurnRate", 110f, "Fastest pitch/yaw turn (degrees per second), however fast the mouse moves. 0 = unlimited.");
        InvertMouseY = Config.Bind("Flight", "InvertMouseY", false, "");
        RollSpeed = Config.Bind("Flight", "RollSpeed", 99f, "Degrees per second.");
        // Acts as a lower bound, so a slow base ship still gives the drone at least 80 m/s before
        // SpeedMultiplier.
        MinimumDroneSpeed = Config.Bind("Flight", "MinimumSpeed", 80f, "Top speed floor (m/s) if the base ship's own top speed is lower.");
        SpeedMultiplier = Config.Bind("Flight", "SpeedMultiplier", 0.85f, "Multiplies the drone's top speed.");
        AccelerationTime = Config.Bind("Flight", "AccelerationTime", 1.21f, "Seconds to reach top speed from a standstill (and to stop again). Higher = more inertia.");
        TurnSmoothing = Config.Bind("Flight", "TurnSmoothing", 0.152f, "Turning inertia in seconds (time constant). 0 = instant. Try 0.2-0.4 for heavier handling.");
        HideHudWithoutDrone = Config.Bind("DroneBay", "HideHudWithoutDrone", true, "Hide the turret HUD while seated in a Drone Bay until a drone is launched.");
        // Per controller upgrade, so the default 0.05 gives +5% at MkII and +10% at MkIII.
        TierBonus = Config.Bind("DroneBay", "TierBonus", 0.05f, "Drone top speed and health bonus per controller upgrade (0.05 = +5% at MkII, +10% at MkIII).");
        // The respawn wait has two parts. This distance part is zero within 500 m of the ship and
        // grows to the full RespawnDelay at the control range limit.
        RespawnFreeDistance = Config.Bind("DroneBay", "RespawnFreeDistance", 500f,
            "Distance part of the respawn delay: none within this distance (m) of the ship, rising to the full RespawnDelay at the control range limit. "
            + "Added to the damage part (capped at the full delay). Host's setting applies.");
        // RespawnDelay scales and caps the combined wait: damage part plus distance part, times
        // this, at most this. 0 turns the wait off.
        RespawnDelay = Config.Bind("DroneBay", "RespawnDelay", 30f, "Longest wait (s) before a controller can launch again after its drone is lost or recalled. The actual wait is this times (damage part + distance part), capped here. Host's setting applies. 0 = off.");
        // This is the damage part of the respawn delay. It is zero at or above 0.75 of the hull
        // and reaches the full delay when the drone is destroyed.
        RespawnHealthThreshold = Config.Bind("DroneBay", "RespawnHealthThreshold", 0.75f,
            "Damage part of the respawn delay: none at or above this fraction of the drone's hull (0.75 = 75%), rising to the full RespawnDelay when it's destroyed.");
        MineDropKey = Config.Bind("Mine", "DropKey", Key.G, "Use the drone's equipment while flying (picked in the controller's menu): a mine (Beam Mine from Energy drones, Burst Mine from Kinetic) or a missile (Kinetic: homing or cluster; Energy: energy missile or heavy torpedo); a Support drone's hull repair plate or drone shield device.");
        MineCooldown = Config.Bind("Mine", "Cooldown", 60f, "Seconds between mine drops, per controller. Host's setting applies.");
        MissileCooldown = Config.Bind("Equipment", "MissileCooldown", 20f, "Seconds between homing missiles (Kinetic) or energy missiles (Energy), per controller (the equipment timer is shared with the mine). Host's setting applies.");
        MissileDamage = Config.Bind("Equipment", "MissileDamage", 1f, "Drone missile damage (homing, cluster, energy missile, heavy torpedo), relative to the game's own missiles. Every player should use the same value.");
        // A 0-1 chance per mission sector, default 0.2. The description excludes the starting
        // area, the run's first mission and Recon Sweep sectors, and an old 0.25 migrates to 0.2.
        CarrierChance = Config.Bind("Carrier", "Chance", 0.2f,
            "Chance (0-1) that a HOLLOW Carrier jumps in after the ship arrives in a mission sector (never the starting area, the run's first mission, or a sector with a Recon Sweep). 0 = never. Host's setting applies.");
        CarrierEnabled = Config.Bind("Carrier", "Enabled", true,
            "HOLLOW Carrier encounters happen (at Chance). Off = never (\"/drones carrier\" still works). Host's setting applies.");
        // Mirrors CarrierEnabled for the Recon Sweep. The "/drones recon" chat command still works
        // when this is off.
        ReconEnabled = Config.Bind("Missions", "ReconEnabled", true,
            "The Recon Sweep side mission happens (at ReconChance). Off = never (\"/drones recon\" still works). Host's setting applies.");
        // 0.2 makes the calamity countdown 20% longer. ReconCalamityTime below is the Recon
        // Sweep's own extension.
        CarrierCalamityTime = Config.Bind("Carrier", "CalamityTime", 0.2f,
            "A HOLLOW Carrier in the sector makes its calamity countdown (Reclaimer, void sanction, void bomb) this much longer (0.2 = +20%). Host's setting applies.");
        ReconCalamityTime = Config.Bind("Missions", "ReconCalamityTime", 0.1f,
            "A Recon Sweep in the sector makes its calamity countdown (Reclaimer, void sanction, void bomb) this much longer (0.1 = +10%). Host's setting applies.");
        CarrierHiveMindChance = Config.Bind("Carrier", "HiveMindChance", 0.15f,
            "Chance (0-1) that a destroyed HOLLOW Carrier also drops a Void Hive Mind (it always drops a drone controller). Host's setting applies.");
        // 2 means twice as fast and half the time. The description says it is read when the game
        // loads, so it needs a restart.
        CarrierJumpInSpeed = Config.Bind("Carrier", "JumpInSpeed", 2f,
            "How much faster than the Reclaimer the HOLLOW Carrier charges and makes its jump in (2 = twice as fast, half the time). Read when the game loads.");
        CarrierFireRate = Config.Bind("Carrier", "FireRate", 0.64f,
            "Fire rate of the HOLLOW Carrier's own guns, relative to the Reclaimer's (0.8 = 20% slower). Host's setting applies.");
        CarrierSpread = Config.Bind("Carrier", "Spread", 12f,
            "Extra scatter (degrees) on the HOLLOW Carrier's shots, so it misses more than the Reclaimer. Read when the game loads.");
        CarrierDelay = Config.Bind("Carrier", "Delay", 60f, "Seconds after arriving in a sector before the HOLLOW Carrier jumps in.");
        CarrierDistance = Config.Bind("Carrier", "Distance", 3000f, "How far from the ship (m) the HOLLOW Carrier jumps in.");
        // Read when the game loads, and every player should match it. 0.5 makes the carrier half
        // the Reclaimer's size.
        CarrierScale = Config.Bind("Carrier", "Scale", 0.5f, "Size of the HOLLOW Carrier relative to the HOLLOW Reclaimer it's built from. Every player should use the same value. Read when the game loads.");
        CarrierHealth = Config.Bind("Carrier", "Health", 3200f, "HOLLOW Carrier hull hit points. Every player should use the same value.");
        CarrierWeaponDamage = Config.Bind("Carrier", "WeaponDamage", 0.12f, "Damage of the HOLLOW Carrier's own guns, relative to the Reclaimer's (0.15 = 15%). Every player should use the same value.");
        CarrierLaunchInterval = Config.Bind("Carrier", "LaunchInterval", 12f, "Seconds between the HOLLOW Carrier's drone launches. Host's setting applies.");
        // Counts wings, not single fighters.
        CarrierMaxDrones = Config.Bind("Carrier", "MaxDrones", 2, "Most HOLLOW Drone wings (each a wing of interceptor fighters with our drone's look) a carrier has out at once. Host's setting applies.");
        CarrierEngageRange = Config.Bind("Carrier", "EngageRange", 4000f, "The HOLLOW Carrier launches drones while the ship is within this distance (m). Host's setting applies.");
        CarrierDroneHealth = Config.Bind("Carrier", "DroneHealth", 0.5f, "HOLLOW Drone hull relative to the Hollow Morph (0.5 = half, like our drones). Every player should use the same value.");
        PlateShelfSpacing = Config.Bind("Support", "PlateShelfSpacing", 0.8f, "Support controller: spacing (m) between its two repair plate slots. Read when the game loads.");
        PlateShelfYaw = Config.Bind("Support", "PlateShelfYaw", 90f, "Support controller: turn (degrees) of each repair plate slot, relative to the seat.");
        ShelfRight = Config.Bind("Support", "ShelfRight", 0.9f, "Support controller: how far to the right of the seat (m) its repair plate shelf sits (negative = left).");
        ShelfUp = Config.Bind("Support", "ShelfUp", 0.15f, "Support controller: height (m) above the seat's base of the underside of its repair plate shelf (0 = the floor the seat stands on).");
        ShelfForward = Config.Bind("Support", "ShelfForward", -0.9f, "Support controller: how far in front of the seat (m) its repair plate shelf sits (negative = behind); its two slots run front to back from there.");
        // A separate key from ShelfForward, read when the game loads.
        PlateShelfForward = Config.Bind("Support", "PlateShelfForward", 1f, "Support controller: how far forward (m) its repair plate shelf sits. Read when the game loads.");
        ClusterCooldown = Config.Bind("Equipment", "ClusterMissileCooldown", 35f, "Seconds between cluster missile salvos (Kinetic) or heavy torpedoes (Energy), per controller. Host's setting applies.");
        ClusterCount = Config.Bind("Equipment", "ClusterMissileCount", 6, "Small missiles per cluster missile salvo. Host's setting applies.");
        SupportCrosshairDistance = Config.Bind("Camera", "SupportCrosshairDistance", 200f, "Third person, Support drones: the crosshair sits where the beam is this far ahead (m); closer than CrosshairDistance, since a Support drone works up close.");
        PlateCooldown = Config.Bind("Equipment", "RepairPlateCooldown", 15f, "Seconds between hull repair plates from a Support drone. Host's setting applies.");
        ShieldDeviceCooldown = Config.Bind("Equipment", "ShieldDeviceCooldown", 25f, "Seconds between drone shield devices from a Support drone. Host's setting applies.");
        ShieldFraction = Config.Bind("Support", "ShieldFraction", 0.5f, "Drone shield device: shield hit points as a share of the shielded drone's max hull (0.5 = 50%). Host's setting applies.");
        ShieldDuration = Config.Bind("Support", "ShieldDuration", 45f, "Drone shield device: seconds the shield lasts if it isn't used up first. 0 = until used up. Host's setting applies.");
        HealRate = Config.Bind("Support", "HealRate", 0.12f, "Healing beam: share of a drone's max hull repaired per second of beam on it (0.12 = 12%), times the controller's damage bonuses. Host's setting applies.");
        WeldTime = Config.Bind("Support", "WeldTime", 2f, "Healing beam: seconds the beam must stay on a hull breach to repair it (a major breach needs a repair plate in it first).");
        BreachRadius = Config.Bind("Support", "BreachRadius", 20f, "Healing beam: the beam works on a hull breach when it hits the hull within this distance (m) of it.");
        HiveMindMap = Config.Bind("Autopilot", "CommandMap", true, "Show the Void Hive Mind's command map (the ship, drones, enemies and objectives seen from above) on a screen above its brain.");
        HiveMindMapSize = Config.Bind("Autopilot", "CommandMapSize", 1f, "Size of the command map screen, relative to the Hive Mind's mode-tile panel width.");
        HiveMindMapGap = Config.Bind("Autopilot", "CommandMapGap", 0.05f, "Gap between the top of the Hive Mind's brain and the command map (in the tile panel's own units).");
        HiveMindMapTilt = Config.Bind("Autopilot", "CommandMapTilt", 15f, "How far (degrees) the command map tilts towards the viewer, hinged on its bottom edge.");
        HiveMindMapRange = Config.Bind("Autopilot", "CommandMapRange", 2500f, "Distance (m) from the ship to the command map's edge.");
        MineLifetime = Config.Bind("Mine", "Lifetime", 180f, "A mine that hasn't exploded is removed after this many seconds. 0 = never. Host's setting applies.");
        MineDropDistance = Config.Bind("Mine", "DropDistance", 15f, "How far behind the drone the mine appears (m).");
        MineHuntRange = Config.Bind("Mine", "HuntRange", 1200f, "The mine locks onto the nearest enemy within this distance (m). Host's setting applies.");
        // The description says the mine reaches this 140 m/s top speed 1.5 s after locking on.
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
        ControllerStyle = Config.Bind("DroneBay", "ControllerStyle", true,
            "Give installed controllers their own look: weapon machinery removed (seat and screen kept), silver panels, glow in the drone colour.");
        CrystalSize = Config.Bind("DroneBay", "CrystalSize", 1.2f, "Size (m) of the drone crystals on the controller's back wall.");
        CrystalDepth = Config.Bind("DroneBay", "CrystalDepth", 0.35f, "How far (m) in front of the back wall the crystals sit.");
        // The default is a single material name with no comma. More names are added by separating
        // them with commas.
        BackWallMaterials = Config.Bind("DroneBay", "BackWallMaterials", "Metal_GreyDark_Mat",
            "Materials of the controller's back frame (behind the canisters) painted black, comma-separated. The log's 'MK2 frame' line lists them.");
        MenuPreview = Config.Bind("DroneBay", "MenuPreview", true, "Show a spinning model of the controller's drone at the top of the pre-launch weapon menu.");
        ControllerMonitor = Config.Bind("DroneBay", "ControllerMonitor", true,
            "Mirror the pre-launch menu on the controller's own monitor while the controller is switched on, so it can be read from outside the seat.");
        ControllerMonitorRange = Config.Bind("DroneBay", "ControllerMonitorRange", 25f,
            "The controller monitor is only drawn within this distance of the camera (metres).");
        ControllerMonitorFlipX = Config.Bind("DroneBay", "ControllerMonitorFlipX", false, "Mirror the controller monitor's menu left-right (if it shows mirrored).");
        ControllerMonitorFlipY = Config.Bind("DroneBay", "ControllerMonitorFlipY", false, "Flip the controller monitor's menu upside down (if it shows upside down).");
        PreviewZoom = Config.Bind("DroneBay", "PreviewZoom", 1.5f, "Zoom of the menu's drone model (1 = the whole model fits, 1.5 = 1.5x closer).");
        PreviewSpinSpeed = Config.Bind("DroneBay", "PreviewSpinSpeed", 30f, "Turntable speed of the menu's drone model (degrees per second).");
        PreviewExposure = Config.Bind("DroneBay", "PreviewExposure", 6f, "Exposure (EV100) of the menu's drone model: higher is darker.");
        PreviewLight = Config.Bind("DroneBay", "PreviewLight", 40000f, "Brightness of the lights on the menu's drone model.");
        // Off gives instant launch and recall. LaunchDelay and RecallDelay below set the timing
        // when it is on, and the host's values decide it.
        LaunchSequence = Config.Bind("DroneBay", "LaunchSequence", true,
            "Launch and recall sequence: link-up and signal screens, the drone warping in and out, the controller's lights reacting. "
            + "Off = instant launch and recall. The host's setting decides the timing.");
        LaunchDelay = Config.Bind("DroneBay", "LaunchDelay", 0.8f, "Seconds between pressing launch and the drone appearing (the link-up). Host's setting applies.");
        RecallDelay = Config.Bind("DroneBay", "RecallDelay", 0.5f, "Seconds the drone spins down before warping out when recalled (void jump and range recalls use at most 0.3). Host's setting applies.");
        BoostTrailBrightness = Config.Bind("Boost", "TrailBrightness", 4f, "How much brighter the drone's exhaust trail glows while boosting (1 = no change). It also gets 50% wider.");
        MenuStatic = Config.Bind("DroneBay", "MenuStatic", 0.0765f, "Strength of the TV static on the pre-launch screen (0 = off, 1 = solid noise).");
        EnginePitch = Config.Bind("Audio", "EnginePitch", 2f, "Pitch of the drone's engine, thrust and boost sounds (the ship's own sounds; 2 = one octave higher).");
        EngineVolume = Config.Bind("Audio", "EngineVolume", 1f, "Volume of the drone's engine, thrust and boost sounds (0-1+).");
        DroneHealthMultiplier = Config.Bind("DroneBay", "HealthMultiplier", 0.5f, "Drone max health relative to the Hollow Morph it's built from (0.5 = half). Every player should use the same value.");
        DroneScanRadius = Config.Bind("Range", "DroneScanRadius", 600f, "Drones passively scan objects within this distance (m), like the ship does around itself. 0 = off. Host's setting applies.");
        DroneTargetRange = Config.Bind("Enemies", "DroneTargetRange", 800f, "Enemies within this distance (m) of a drone may pick it as their target. Drones that shoot enemies also draw their aggro.");
        DroneTargetBias = Config.Bind("Enemies", "DroneTargetBias", 0.6f, "How strongly drones draw fire: an enemy targets a drone when its distance x this is closer than its current target. Lower = drones attract more fire.");
        ListenFromDrone = Config.Bind("Audio", "ListenFromDrone", true, "While flying, hear the game from the drone's camera instead of from the gunner seat on the ship.");
        // Default 100 m. Crossing it pushes the ship away and, per the description, drops cruise
        // mode and the Hive Mind.
        ShipClearance = Config.Bind("Flight", "ShipClearance", 100f, "Drones can fly this close (m) to the ship's hull before its repulsion field pushes the ship away (and drops cruise mode / the Void Hive Mind).");
        CameraHeight = Config.Bind("Camera", "Height", 7.7f, "Chase camera height above the drone (m).");
        AutopilotOrbitRadius = Config.Bind("Autopilot", "OrbitRadius", 500f, "Radius (m) of the circle flown around the active mission objective. Host's setting applies.");
        AutopilotSpeed = Config.Bind("Autopilot", "Speed", 0.5f, "Cruising speed while circling or following, as a fraction of the ship's top speed (0-1). Host's setting applies.");
        // The ship holds still while a drone is within 300 m. FollowRestart below sets how far
        // past that the drones must go before it moves again.
        AutopilotFollowDistance = Config.Bind("Autopilot", "FollowDistance", 300f, "Drones focus: the ship holds still while any deployed drone is within this distance (m) of it, and closes back in to it when they fly further off. Host's setting applies.");
        HiveMindTileSpacing = Config.Bind("Autopilot", "TileSpacing", 0.41f, "Distance between the Void Hive Mind's mode tile symbols, as a fraction of the tile panel's length (0.33 = even thirds). Raise it if the outer symbols sit too far in.");
        // With the defaults, 1.6 × 300 m gives a 480 m restart distance, so the band between 300
        // and 480 m is a dead zone.
        AutopilotFollowRestart = Config.Bind("Autopilot", "FollowRestart", 1.6f, "The ship only sets off again once the drones are this many times FollowDistance away (a dead zone, so it doesn't keep correcting). Host's setting applies.");
        AutopilotDodgeRange = Config.Bind("Autopilot", "DodgeRange", 1500f, "Incoming enemy missiles within this distance (m) are tracked for dodging. 0 = no dodging. Host's setting applies.");
        AutopilotDodgeMargin = Config.Bind("Autopilot", "DodgeMargin", 120f, "A missile that will pass closer than this (m) is dodged. Host's setting applies.");
        // Needs a drone controller aboard. 0 means never, and an old 0.4 migrates to 0.34.
        ReconChance = Config.Bind("Missions", "ReconChance", 0.34f, "Chance (0-1) that a Recon Sweep starts in a newly entered sector, if the ship has a drone controller. 0 = never. Host's setting applies.");
        ReconDelay = Config.Bind("Missions", "ReconDelay", 30f, "Seconds after arriving in a sector before a Recon Sweep starts.");
        ReconSites = Config.Bind("Missions", "ReconSites", 3, "Signal anomalies to scan per Recon Sweep (1-6).");
        ReconScanDistance = Config.Bind("Missions", "ReconScanDistance", 150f, "A drone must be within this distance (m) of an anomaly to scan it.");
        ReconScanTime = Config.Bind("Missions", "ReconScanTime", 4f, "Seconds a drone must stay near an anomaly to scan it.");
        // 0 means the ship never scares an anomaly away.
        ReconShipSpookDistance = Config.Bind("Missions", "ReconShipSpookDistance", 400f, "An unscanned anomaly jumps away if the ship comes this close (m). 0 = never.");
        ReconReward = Config.Bind("Missions", "ReconReward", 20, "Alloys awarded when a Recon Sweep is completed.");
        ReconEnemies = Config.Bind("Missions", "ReconEnemies", "Interceptor Wing",
            "Ships that jump in during a Recon Sweep: any spacecraft whose name or in-game name contains one of these (comma-separated). The matches are logged. Host's setting applies.");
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
        // The host's value applies to the whole session. Off, items are learned by recycling found
        // loot, and "/drones unlock" in chat unlocks them all as well.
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
        // Targets come in priority order: mission targets, then big ships, then small fighters.
        AutopilotLockCount = Config.Bind("Autopilot", "LockCount", 2, "The Void Hive Mind puts the ship's target locks on up to this many enemies in ping range: mission targets first, then the bigger ships, small fighters last. It uses only free lock slots or its own locks (never the crew's). 0 = no locking. Host's setting applies.");
        // With the default 300 m, the Hive Mind stops within 60% of it, which is 180 m from the
        // marker.
        AutopilotApproachDistance = Config.Bind("Autopilot", "ApproachDistance", 300f, "For mission steps worded like \"Approach ...\" or \"Fly to ...\" (without a set distance), the Hive Mind flies within 60% of this distance (m) of the marker and waits there (Objectives focus).");
        AutopilotAvoidRadius = Config.Bind("Autopilot", "AvoidRadius", 60f, "Clearance (m) the autopilot keeps from asteroids, wrecks and other objects in its path. 0 = no avoidance.");
        AutopilotBossOrbitMin = Config.Bind("Autopilot", "BossOrbitMin", 800f, "In a boss fight the Hive Mind orbits the boss, keeping it between BossOrbitMin and BossOrbitMax (m) away (any focus).");
        AutopilotBossOrbitMax = Config.Bind("Autopilot", "BossOrbitMax", 1000f, "Outer edge of the boss orbit (m). 0 = no boss orbit.");
        AutopilotBossOrbitHeight = Config.Bind("Autopilot", "BossOrbitHeight", 75f, "Height (m) above the boss the Hive Mind orbits at, clear of what flies around it (the Matriarch's nodes).");
        CruiseOnlyOnContact = Config.Bind("Autopilot", "CruiseOnlyOnContact", true,
            "Cruise mode (and the Void Hive Mind) only switches off when something actually reaches the hull, not whenever it comes inside the ship's bumper zone.");
        CruiseContactDistance = Config.Bind("Autopilot", "CruiseContactDistance", 3f, "With CruiseOnlyOnContact: how close (m) to the hull counts as contact.");
        AutopilotDefendRadius = Config.Bind("Autopilot", "DefendRadius", 600f, "Objectives focus, a defend step: the Hive Mind orbits the defended object at this distance (m).");
        AutopilotAttackRadius = Config.Bind("Autopilot", "AttackRadius", 900f, "Objectives focus, a destroy step: the Hive Mind orbits the target at this distance (m), in turret range.");
        AutopilotAvoidEnemyRange = Config.Bind("Autopilot", "AvoidEnemyRange", 60f, "Obstacle avoidance: enemy ships are only steered around when this close ahead (m); they move, and the Hive Mind fights them at range.");
        AutopilotAvoidSmallRange = Config.Bind("Autopilot", "AvoidSmallRange", 120f, "Obstacle avoidance: mines and small loose objects (chests, crates, debris) are only steered around when this close ahead (m).");
        // With the default 100 m, the park point is at least 60 m out, plus EvaClearance beyond
        // the structure. The string is split over two literals joined with +.
        AutopilotEvaParkDistance = Config.Bind("Autopilot", "EvaParkDistance", 100f,
            "Objectives focus, a step done on EVA: the Hive Mind parks beside it on the side it arrives from, rear turned to it, and waits; at least 60% of this distance (m) out, " +
            "and EvaClearance beyond the structure.");
        AutopilotVoiceLines = Config.Bind("Audio", "AutopilotVoice", true,
            "Void Drones voice lines: Void Hive Mind and drone controller power on / off, and (with a powered Hive Mind aboard) \"autopilot on / off\" in place of the helm's cruise mode announcements.");
        AutopilotVoiceVolume = Config.Bind("Audio", "AutopilotVoiceVolume", 1f, "Volume of the Void Drones voice lines (0-1+).");
        HiveMindChat = Config.Bind("Autopilot", "ChatUpdates", false, "Post the Void Hive Mind's routine updates (what it's doing, focus changes, boosts) in chat. Off: its status screen and voice lines show them; important messages still post.");
        VerboseAutopilotLog = Config.Bind("Debug", "DetailedAutopilotLog", false, "Write the Void Hive Mind's detailed flight log (every obstacle it steers around, parking progress every 2 s) to BepInEx/LogOutput.log. For testers tuning the autopilot.");
        EffectsVolume = Config.Bind("Audio", "EffectsVolume", 1f, "Volume of the Void Drones sound effects: menu ticks and clicks, drone launch and recall, mine lock (0 = off).");
        AutopilotEvaParkGap = Config.Bind("Autopilot", "EvaParkGap", 25f, "EVA parking: how far (m) out from the edge of the objective's structure the ship backs in to (its rear that close).");
        AutopilotEvaClearance = Config.Bind("Autopilot", "EvaClearance", 70f, "EVA parking: how far (m) beyond the edge of the objective's structure the ship parks, on the side it arrives from.");
        // On the approach it keeps at least 80 m above the objective, or this height if higher.
        // The default 60 m is below 80, so 80 applies.
        AutopilotEvaParkHeight = Config.Bind("Autopilot", "EvaParkHeight", 60f, "EVA parking: how far (m) above the objective's level the Hive Mind parks. On the way in it stays at least 80 m above the objective (or this, if higher) until it is near the staging point.");
        AutopilotRetreatRange = Config.Bind("Autopilot", "RetreatRange", 4000f, "Evasive focus (retreat and repair): enemies within this distance (m) push the ship away.");
        AutopilotSafeDistance = Config.Bind("Autopilot", "SafeDistance", 2500f, "Evasive focus: once no enemy is this close (m) and no fire is incoming, the ship holds still for repairs.");
        AutopilotFullThrustDistance = Config.Bind("Autopilot", "FullThrustDistance", 500f, "Heading for a mission target (fly-to, attack, defend, EVA parking) more than this far (m) away, the Hive Mind uses full thrust.");
        AutopilotEscapeBoostDistance = Config.Bind("Autopilot", "EscapeBoostDistance", 200f, "Evasive focus: with an enemy this close (m), the Hive Mind boosts away (needs a charged thruster booster and UseBoost).");
        // Both the catch-up and dodge uses need a charged thruster booster. The host's value
        // applies.
        AutopilotUseBoost = Config.Bind("Autopilot", "UseBoost", true, "The Void Hive Mind fires a charged thruster booster to catch up with drones far ahead in open space, and to dodge big attacks (a sniper locking on to the ship, a bomber run). Host's setting applies.");
        HiveMindPilotPerks = Config.Bind("Autopilot", "PilotPerks", true, "While the Void Hive Mind flies the ship (and nobody sits at the helm), it brings a full pilot skill tree: every Pilot perk at its top level, as if a maxed-out pilot were seated. A player who sits at the helm brings their own perks instead. The host's setting decides how the ship flies.");
        AutopilotAreaRange = Config.Bind("Autopilot", "AreaRange", 5000f, "The Hive Mind keeps to the area where the action is (mission markers, enemies and objects within this distance, m): it roams there when idle and comes back if it strays. 0 = off.");
        AutopilotLootClearance = Config.Bind("Autopilot", "LootClearance", 100f, "Loose items within this distance (m) of an asteroid, wreck or other object are left alone (the ship would scrape past it).");
        AutopilotAvoidLookahead = Config.Bind("Autopilot", "AvoidLookahead", 5f, "How many seconds of travel ahead the autopilot checks for obstacles.");
        AutopilotPrepareJump = Config.Bind("Autopilot", "PrepareJump", true, "Once the sector's main objective is complete, a powered Void Hive Mind charges the void drive and sets the escape vector. Host's setting applies.");
        // Needs two presses, a powered Hive Mind and a set escape vector, per the description.
        RemoteJumpKey = Config.Bind("Autopilot", "RemoteJumpKey", Key.J, "In a Void Drone Controller seat, press twice to pull the void jump lever remotely (needs a powered Void Hive Mind and the escape vector set).");
        AutopilotExploreRange = Config.Bind("Autopilot", "ExploreRange", 4000f, "With nothing else to do (Objectives and Drones focus), the Hive Mind flies to unscanned, non-hostile objects within this distance (m) until the ship scans them. 0 = no exploring. Host's setting applies.");
        AutopilotExploreTimeout = Config.Bind("Autopilot", "ExploreTimeout", 90f, "Seconds to try to reach one object before skipping it for five minutes.");
        AutopilotLootBraking = Config.Bind("Autopilot", "LootBraking", 2f, "How hard (m/s per second) the ship eases off on its way in to an item. Lower = starts slowing earlier and smoother.");
        AutopilotLootCreepSpeed = Config.Bind("Autopilot", "LootCreepSpeed", 4f, "Speed (m/s) the ship eases forward at once an item is close or being pulled in by the scoop.");
        AutopilotLootTimeout = Config.Bind("Autopilot", "LootTimeout", 40f, "Seconds to try for one item before ignoring it for two minutes.");
        // Evasive focus uses 1.5× this, so the default gives 1200 m. 0 turns jinking off.
        AutopilotJinkRange = Config.Bind("Autopilot", "JinkRange", 800f, "Enemies within this distance (m) that target the ship or point their nose at it make the autopilot jink (sidestep in changing directions) to throw off their aim. Evasive focus: 1.5x. 0 = no jinking. Host's setting applies.");
        AutopilotJinkAimAngle = Config.Bind("Autopilot", "JinkAimAngle", 20f, "An enemy whose nose points within this angle (degrees) of the ship counts as aiming at it.");
        // Evasive focus uses the full 0.8 of top speed. Other focuses use 60% of it, 0.48 with the
        // default.
        AutopilotJinkStrength = Config.Bind("Autopilot", "JinkStrength", 0.8f, "Sidestep speed as a share of the ship's top speed (Evasive focus; other focuses use 60% of it).");
        AutopilotPing = Config.Bind("Autopilot", "AutoPing", true, "The Void Hive Mind pings each mission item out in space once, for the crew (enemies get target locks instead, see LockCount). Host's setting applies.");
        AutopilotPingInterval = Config.Bind("Autopilot", "PingInterval", 6f, "Seconds between automatic pings. Host's setting applies.");
        AutopilotPingRange = Config.Bind("Autopilot", "PingRange", 1500f, "Only targets within this distance (m) of the ship are pinged. Host's setting applies.");
        CockpitHud = Config.Bind("Camera", "CockpitHud", true,
            "First person: fighter-style HUD in the drone's colour (flight-path marker, horizon and pitch ladder relative to your ship, speed and hull beside the crosshair).");
        ReticleLag = Config.Bind("Camera", "ReticleLag", 1f,
            "How far the HUD lags behind turns before settling: the crosshair, the turret HUD and the info panel in both views, plus the first-person readouts (0 = fixed, 1 = default, 2 = double).");
        CrosshairDistance = Config.Bind("Camera", "CrosshairDistance", 500f,
            "Third person: the crosshair sits where the drone's shots are this far ahead (m), below the screen centre because the camera is above the drone. 0 = screen centre.");
        CameraDistance = Config.Bind("Camera", "Distance", 28f, "Chase camera distance behind the drone (m).");
        FirstPersonDefault = Config.Bind("Camera", "FirstPersonDefault", false, "Start in first-person view (camera at the drone's nose).");
        FirstPersonBack = Config.Bind("Camera", "FirstPersonBack", 6f, "First person: how far behind the muzzle the camera sits (m); about 6 puts it on the nose.");
        Fisheye = Config.Bind("Camera", "Fisheye", 0.12f, "First person: strength of the slight fish-eye lens (0 = off, 0.3 = strong).");
        FirstPersonVignette = Config.Bind("Camera", "Vignette", 0.25f, "First person: darkening towards the screen edges (0 = off, 0.5 = strong).");
        SpotKey = Config.Bind("Camera", "SpotKey", Key.T, "While flying: spot what the drone is looking at (an enemy gets one of the ship's target locks, anything else a ping).");
        CallKey = Config.Bind("Autopilot", "CallKey", Key.H, "While flying: ask a powered Void Hive Mind to bring the ship to your drone (needs cruise mode).");
        // 0.5 makes the respawn delay count down 1.5× as fast, and 0 turns the boost off.
        RepairBoost = Config.Bind("DroneBay", "RepairBoost", 0.5f, "While a controller is powered, its next drone is repaired this much faster (0.5 = the respawn delay counts down 1.5x as fast; 0 = off).");
        CameraToggleKey = Config.Bind("Camera", "ToggleViewKey", Key.V, "Switch between chase and first-person view while flying.");
        RearViewKey = Config.Bind("Camera", "RearViewKey", Key.Tab, "Hold to look straight back from the chase view (no HUD while held). Not in first person.");
        StaticNearShip = Config.Bind("Range", "StaticNearShip", 0.1f, "Film-grain static right next to the ship (0-1). It rises to full at MaxRange.");
        MaxRange = Config.Bind("Range", "MaxRange", 2000f, "Control range (m) from the ship. The view fills with static towards it; beyond it the drone is recalled.");
        // 0.1 of the default 2000 m MaxRange is the last 200 m.
        WarningFraction = Config.Bind("Range", "WarningFraction", 0.1f, "The flashing turn-back warning shows in the last part of MaxRange (0.1 = last 10%, i.e. 200 m at 2 km).");
        NoiseCap = Config.Bind("Range", "NoiseCap", 0.2f, "Screen noise stays at or below this (0-1) until NoiseCapFraction of MaxRange.");
        // 0.9 of 2000 m is 1800 m. Past that, noise climbs from NoiseCap toward NoiseMax at
        // MaxRange.
        NoiseCapFraction = Config.Bind("Range", "NoiseCapFraction", 0.9f, "Noise stays at or below NoiseCap until this fraction of MaxRange (0.9 = 1800 m at 2 km), then rises to NoiseMax at MaxRange.");
        NoiseMax = Config.Bind("Range", "NoiseMax", 0.9f, "Strongest screen noise (0-1), reached at MaxRange.");

        // Has to follow every Bind above because Migrate reads these static entries, which are
        // still null before binding.
        MigrateConfig();
        // Runs after binding and migration, so any patched code that reads these settings already
        // finds them set to their final values.
        ApplyPatches();
        // The version in this message is a literal string, separate from the one in the
        // BepInPlugin attribute.
        Log.LogInfo("Void Drones 0.48.6 loaded. Hello, Void!");
    }

    /// <summary>
    /// Config file entries keep the values they were first written with, so changed defaults
    /// don't reach existing installs. Settings still at an old default value move to the new
    /// one, once per config version.
    /// </summary>
    private void MigrateConfig()
    {
        // Stored like any other setting, with default 0. A new config file therefore starts at
        // version 0 and gets one migration pass. The entries already hold current defaults, so
        // only a value equal to a listed old default changes.
        var saved = Config.Bind("Internal", "ConfigVersion", 0, "Used to update old default settings. Don't edit.");
        // Once the file records version 30 or higher the whole pass is skipped, so each install
        // migrates at most once per version bump.
        if (saved.Value >= CurrentConfigVersion) return;
        // Every Migrate line runs on each pass, not only the newest ones. Example: a stored 1.05
        // is within 0.0001 of the old default, so it becomes 1.21, while a stored 1.1 is left
        // alone.
        Migrate(AccelerationTime, 1.05f);
        Migrate(TurnSmoothing, 0.132f);
        // MouseSensitivity has two old defaults, here and below at 0.085. Either one moves to
        // 0.0935, and once moved it no longer matches the other.
        Migrate(MouseSensitivity, 0.1f);
        Migrate(CameraHeight, 9f);
        Migrate(StrafeSpeedMultiplier, 0.5f);
        Migrate(MouseSensitivity, 0.085f);
        Migrate(MaxTurnRate, 100f);
        Migrate(RollSpeed, 90f);
        Migrate(CameraHeight, 8.1f);
        Migrate(ConfessorAccuracy, 2f);
        Migrate(ConfessorFireRate, 1.25f);
        Migrate(MenuStatic, 0.12f);
        Migrate(MenuStatic, 0.09f);
        Migrate(HiveMindTileSpacing, 0.37f);
        // Migrate only handles float entries, so this int setting is compared exactly inline.
        // DefaultValue is an object, hence the cast.
        if (ReconReward.Value == 150) ReconReward.Value = (int)ReconReward.DefaultValue;
        // String version of the same rule: an exact match on the old default text is replaced with
        // the current default.
        if (ReconEnemies.Value == "Interceptor") ReconEnemies.Value = (string)ReconEnemies.DefaultValue;
        Migrate(AutopilotAvoidRadius, 45f);
        Migrate(AutopilotEvaParkDistance, 200f);
        Migrate(UpgradeThrusterLight, 4000f);
        // Four successive old defaults for the same entry all lead to 0.11. Their order doesn't
        // matter because none of them equals 0.11.
        Migrate(HiveMindScreenGap, 0.05f);
        Migrate(HiveMindScreenGap, 0.08f);
        Migrate(HiveMindScreenGap, 0.13f);
        Migrate(HiveMindScreenGap, 0.09f);
        Migrate(HiveMindScreenWidth, 1.1f);
        Migrate(AutopilotEvaParkHeight, 70f);
        Migrate(AutopilotEvaClearance, 45f);
        Migrate(CarrierWeaponDamage, 0.15f);
        // Another int setting compared inline: an old 4 becomes the current default, 2.
        if (CarrierMaxDrones.Value == 4) CarrierMaxDrones.Value = (int)CarrierMaxDrones.DefaultValue;
        Migrate(ReconChance, 0.4f);
        Migrate(CarrierChance, 0.25f);
        Migrate(ShelfRight, 1.1f);
        Migrate(ShelfUp, 0.9f);
        Migrate(ShelfForward, 0.2f);
        Migrate(ShelfUp, 0.05f);
        Migrate(CarrierSpread, 4f);
        Migrate(ShelfRight, 1f);
        Migrate(ShelfUp, 0.2f);
        Migrate(CarrierSpread, 5f);
        Migrate(CarrierFireRate, 0.8f);
        Migrate(ShelfRight, 0.7f);
        Migrate(CarrierSpread, 8f);
        Migrate(CarrierHealth, 8000f);
        Migrate(CarrierSpread, 10f);
        Migrate(AutopilotEvaParkHeight, 20f);
        // Written last, so the version is only recorded after every migration above has run.
        saved.Value = CurrentConfigVersion;
        // Saves the file explicitly, so the version bump and any moved values are on disk.
        Config.Save();
    }

    /// <summary>
    /// Moves one float entry to its current default when its stored value is the given old default.
    /// A value changed by the user to anything else is kept.
    /// </summary>
    private static void Migrate(ConfigEntry<float> entry, float oldDefault)
    {
        // Compared with a 0.0001 tolerance rather than ==, so a float read back from the text file
        // still counts as equal to the old default.
        if (UnityEngine.Mathf.Abs(entry.Value - oldDefault) >= 0.0001f) return;
        // DefaultValue is typed object on the entry, so it is cast back to float.
        var newDefault = (float)entry.DefaultValue;
        // Definition prints the section and key, so the log names which setting changed and from
        // what to what.
        Log.LogInfo($"Config {entry.Definition}: {entry.Value} -> {newDefault} (new default)");
        entry.Value = newDefault;
    }

    /// <summary>
    /// Applies each patch class on its own, so one that fails (e.g. a changed game target)
    /// doesn't skip the rest the way a single PatchAll does.
    /// </summary>
    private static void ApplyPatches()
    {
        // One Harmony instance with ID "VoidDrones" owns every patch this plugin applies.
        var harmony = new Harmony("VoidDrones");
        var failed = 0;
        // Walks every type in this plugin's own assembly.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
        {
            // Only types that carry a HarmonyPatch attribute directly are patched. Passing false
            // means attributes inherited from a base class don't count.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
            try
            {
                // Patching one class at a time means an exception stops only that class. The loop
                // then continues with the next type.
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (System.Exception e)
            {
                failed++;
                // GetBaseException reaches the innermost exception, so the log shows the root
                // message rather than a wrapper's.
                Log.LogError($"Patch {type.Name} failed and was skipped: {e.GetBaseException().Message}");
            }
        }
        // A single summary warning after the loop, logged only when at least one class failed.
        if (failed > 0) Log.LogWarning($"{failed} patch(es) failed; related features won't work");
    }

    /// <summary>
    /// Unity calls Start after Awake, so Log is set by the time this runs.
    /// </summary>
    private void Start()
    {
        // Without VoidManager's events ChatOpen never changes from false. InputBlocked then
        // depends only on the menu check.
        if (VoidManager.Events.Instance == null)
        {
            Log.LogWarning("VoidManager events unavailable; drone keys will also fire while typing in chat");
            return;
        }
        // Both handlers discard the event's arguments and only flip the static flag that
        // InputBlocked reads.
        VoidManager.Events.Instance.ChatWindowOpened += (_, _) => ChatOpen = true;
        VoidManager.Events.Instance.ChatWindowClosed += (_, _) => ChatOpen = false;
    }
}
