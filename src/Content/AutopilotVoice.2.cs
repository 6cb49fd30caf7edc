/*
 * Plays extra voice lines and looping effect sounds through FMOD, and keeps them from talking over
 * the game's own voice messages. Update, called repeatedly, polls the player ship every 0.1 s and
 * compares the state of drone bays, the void drive, the exit vector, jump readiness, drone
 * cooldowns, the hive mind and the autopilot with the previous poll, queuing a clip on each
 * change. Queue and PlayNext share a queue of at most two waiting clips. PlayNext starts a clip
 * only when neither our line nor the game's current message is playing, and drops clips that have
 * waited over eight seconds. Harmony prefixes hold the game's next message back while ours plays,
 * and withhold game lines that the hive mind announces itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CG.Client.Audio;
using CG.Game;
using CG.Ship.Modules;
using CG.Ship.Status;
using CG.Space;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using Gameplay.Ship.VoidJump;

namespace VoidDrones.Content
{
    internal static class AutopilotVoice
    {
        /// <summary>
        /// Maximum age in unscaled seconds, counted from when a clip was queued. PlayNext drops
        /// clips that are older.
        /// </summary>
        private const float MaxWait = 8f;
        /// <summary>
        /// Queue refuses a new clip once this many are waiting. The clip now playing has already
        /// been dequeued, so it does not count.
        /// </summary>
        private const int MaxQueued = 2;

        /// <summary>
        /// Last seen IsPowered value of each bay's weapon, keyed by the bay's Unity instance ID. A
        /// change between polls queues voiddroneon or voiddroneoff.
        /// </summary>
        private static readonly Dictionary<int, bool> Controllers = new();
        /// <summary>
        /// For each bay, whether its drone cooldown was still running at the previous poll.
        /// </summary>
        private static readonly Dictionary<int, bool> Waiting = new();
        /// <summary>
        /// Bays are rescanned only every 2 s. Between scans, a destroyed bay compares equal to
        /// null, so the loops skip it.
        /// </summary>
        private static readonly List<DroneBayModule> Bays = new();
        /// <summary>
        /// Failed loads are cached as a default Sound too, so a missing file is looked up and
        /// logged only once.
        /// </summary>
        private static readonly Dictionary<string, Sound> Clips = new();
        private static readonly Queue<(string clip, float waitedFrom)> Queued = new();
        internal static bool vanillaWaiting;   // a game line held back while ours played; started once ours ends

        // The game's own voice queue. While it holds a line that has not ended, ours waits behind it.
        private static readonly AccessTools.FieldRef<VoiceController, List<VoiceSequenceState>> VanillaQueue =
            AccessTools.FieldRefAccess<VoiceController, List<VoiceSequenceState>>("voiceSequenceQueue");
        /// <summary>
        /// The channel of the last line we started. OursPlaying reads it, and each new playSound
        /// overwrites it.
        /// </summary>
        private static FMOD.Channel playing;
        private static ChannelGroup group;
        /// <summary>
        /// Set on the first FindGroup call, so the bus search runs once, even when it falls back to
        /// the master group.
        /// </summary>
        private static bool groupFound;

        // Effect sounds and loops play on the master channel group, scaled by the
        // Effects Volume setting; at zero they are not played at all.
        private sealed class Loop
        {
            public FMOD.Channel A, B;
            /// <summary>
            /// Loop region in milliseconds: Start is 60 and Span is the length minus 120, which
            /// trims 60 ms off each end.
            /// </summary>
            public uint Start, Span;
        }
        private static readonly Dictionary<string, Loop> Loops = new();
        private static ChannelGroup effectsGroup;

        /// <summary>
        /// Cleared when there is no ship, so the next ship gets a fresh baseline instead of
        /// announcing its current state.
        /// </summary>
        internal static bool initialized;
        private static float nextCheck;
        private static float nextControllerScan;
        /// <summary>
        /// Values from the previous poll. A clip is queued on the edge between these and the new
        /// values.
        /// </summary>
        private static bool autopilot, hiveMind, charging, vectorSet, jumpReady;

        /// <summary>
        /// Gates both the hive mind announcements and the patches that withhold the game's own
        /// lines.
        /// </summary>
        public static bool Replacing(PlayerControlledShip ship)
            => ship != null && DroneAutopilot.AnyPoweredOn(ship);

        /// <summary>
        /// PlayNext runs on every call so a finished line is followed promptly. The state poll is
        /// throttled to every 0.1 s.
        /// </summary>
        public static void Update()
        {
            PlayNext();
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.1f;

            var ship = ClientGame.Current?.PlayerShip;
            if (ship == null)
            {
                initialized = false;
                Controllers.Clear();
                Bays.Clear();
                return;
            }
            if (Time.unscaledTime >= nextControllerScan)
            {
                nextControllerScan = Time.unscaledTime + 2f;
                Bays.Clear();
                Bays.AddRange(ship.GetComponentsInChildren<DroneBayModule>());
            }
            // The 0.1f passed is the poll interval, not measured elapsed time.
            DroneCooldowns.HostRepairTick(Bays);
            SectorSummary.Tick(ship, 0.1f);

            var cruise = ship.GetModule<CruiseControlModule>();
            var hivePresent = Replacing(ship);
            // Autopilot counts only when cruise control has locked velocity and a drone autopilot
            // is powered.
            bool nowAutopilot = cruise != null && cruise.VelocityLocked.Value && hivePresent;

            // The first poll only records the current values and queues nothing. Entering a ship
            // with drones already active therefore stays silent.
            if (!initialized)
            {
                initialized = true;
                hiveMind = hivePresent;
                autopilot = nowAutopilot;
                var drive = ship.GetModule<VoidDriveModule>();
                // Charging means started but not yet full. Like vectorSet, it is gated on
                // hivePresent, so these lines sound only while a drone autopilot is powered.
                charging = hivePresent && drive != null && drive.IsCharging && !drive.IsFullyCharged;
                var jump = ship.GetComponent<VoidJumpSystem>();
                vectorSet = hivePresent && jump != null
                    && jump.ActiveState is VoidJumpExitVectorSet;
                jumpReady = HiveMindJump.JumpReady;
                Controllers.Clear();
                Waiting.Clear();
                foreach (var bay in Bays)
                    if (bay != null && bay.Weapon != null)
                        Controllers[bay.GetInstanceID()] = bay.Weapon.IsPowered;
                return;
            }

            foreach (var bay in Bays)
            {
                if (bay == null || bay.Weapon == null) continue;
                bool now = bay.Weapon.IsPowered;
                // A bay seen for the first time only records its state. An announcement needs a
                // known earlier value that differs, for example false then true queues
                // voiddroneon.
                if (Controllers.TryGetValue(bay.GetInstanceID(), out bool was) && was != now)
                    Queue(now ? "voiddroneon" : "voiddroneoff");
                Controllers[bay.GetInstanceID()] = now;
            }

            var driveNow = ship.GetModule<VoidDriveModule>();
            bool chargingNow = hivePresent && driveNow != null
                && driveNow.IsCharging && !driveNow.IsFullyCharged;
            var jumpNow = ship.GetComponent<VoidJumpSystem>();
            bool vectorSetNow = hivePresent && jumpNow != null
                && jumpNow.ActiveState is VoidJumpExitVectorSet;
            bool jumpReadyNow = HiveMindJump.JumpReady;
            // Each of these events is announced only when its state goes from false to true. Going
            // back to false is silent.
            if (chargingNow && !charging) Queue("voiddrivecharging");
            if (vectorSetNow && !vectorSet) Queue("escapevectorset");
            if (jumpReadyNow && !jumpReady) Queue("redytojump");
            charging = chargingNow;
            vectorSet = vectorSetNow;
            jumpReady = jumpReadyNow;

            foreach (var bay in Bays)
            {
                if (bay == null || bay.Weapon == null || bay.Weapon.photonView == null) continue;
                // The cooldown is keyed by the weapon's network view ID, while the dictionaries
                // use the bay's instance ID.
                bool waiting = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID) > 0f;
                // droneready is queued only when the cooldown goes from running to zero, and only
                // for the player seated at that bay. Other bays just update their state.
                if (Waiting.TryGetValue(bay.GetInstanceID(), out bool was) && was && !waiting
                    && bay.SeatedLocally)
                    Queue("droneready");
                Waiting[bay.GetInstanceID()] = waiting;
            }

            if (hivePresent != hiveMind)
            {
                hiveMind = hivePresent;
                Queue(hivePresent ? "hivemindon" : "hivemindoff");
            }
            if (nowAutopilot != autopilot)
            {
                autopilot = nowAutopilot;
                // Autopilot off is announced only while the hive mind is still present. If the
                // autopilot dropped because the hive mind switched off, only hivemindoff is
                // queued.
                if (nowAutopilot || hivePresent)
                    Queue(nowAutopilot ? "autopiloton" : "autopilotoff");
            }
        }

        /// <summary>
        /// Goes through the same setting check, cap and queue as the internal announcements.
        /// </summary>
        public static void Say(string clip) => Queue(clip);

        /// <summary>
        /// Every request is logged, even while voice lines are disabled. PlayNext runs before the
        /// cap check, so stale clips free their places first. It runs again after enqueuing, so the
        /// new clip starts at once if nothing is speaking.
        /// </summary>
        private static void Queue(string clip)
        {
            Plugin.Log.LogInfo($"Voice line: {clip}");
            if (!Plugin.AutopilotVoiceLines.Value) return;
            PlayNext();

            if (Queued.Count >= MaxQueued)
            {
                Plugin.Log.LogInfo($"Voice line {clip} dropped: {MaxQueued} already waiting");
                return;
            }
            Queued.Enqueue((clip, Time.unscaledTime));
            PlayNext();
        }

        // How loud each of our lines plays, relative to the voice volume setting.
        // "drone ready" and "drone hull" play at full level.
        private static float LevelOf(string clip) => clip switch
        {
            "droneready" or "dronehull"            => 1.0f,
            _ when clip.StartsWith("autopilot")
                || clip.StartsWith("hivemind")
                || clip.StartsWith("voiddrone")     => 0.491f,
            _                                       => 0.578f,
        };

        /// <summary>
        /// A failed isPlaying query counts as not playing.
        /// </summary>
        public static bool OursPlaying
            => playing.hasHandle() && playing.isPlaying(out bool p) == RESULT.OK && p;

        /// <summary>
        /// Reads the game's private queue. Its first entry is the message in progress, and it
        /// counts as speaking only until it has ended.
        /// </summary>
        private static bool VanillaSpeaking()
        {
            var controller = VoiceController.Instance;
            if (controller == null) return false;
            var queue = VanillaQueue(controller);
            var active = queue?.FirstOrDefault();
            return active != null && !active.HasEnded;
        }

        /// <summary>
        /// While ours plays, stale clips are only pruned. Once it ends, a held-back game message
        /// goes first, and the method returns, so our next clip waits until VanillaSpeaking sees
        /// that message finish.
        /// </summary>
        private static void PlayNext()
        {
            if (OursPlaying)
            {
                // Example: a clip queued at t = 10 is dropped on a call at t = 18.1, since 8.1 >
                // 8.
                while (Queued.Count > 0 && Time.unscaledTime - Queued.Peek().waitedFrom > MaxWait)
                    Plugin.Log.LogInfo($"Voice line {Queued.Dequeue().clip} dropped: waited over {MaxWait:0} s");
                return;
            }

            // Our own line has played out: start the game's message that was held back while it played.
            if (vanillaWaiting)
            {
                vanillaWaiting = false;
                var controller = VoiceController.Instance;
                if (controller != null && controller.isActiveAndEnabled
                    && (VanillaQueue(controller)?.Count ?? 0) > 0)
                    AccessTools.Method(typeof(VoiceController), "StartNextMessage").Invoke(controller, null);
                return;
            }

            // Lines that have waited longer than MaxWait are dropped; the rest wait for
            // the game's own voice queue to fall silent.
            while (Queued.Count > 0 && Time.unscaledTime - Queued.Peek().waitedFrom > MaxWait)
                Plugin.Log.LogInfo($"Voice line {Queued.Dequeue().clip} dropped: waited over {MaxWait:0} s");

            if (Queued.Count == 0 || VanillaSpeaking()) return;

            var (clip, _) = Queued.Dequeue();
            // A clip that fails to load is consumed and skipped. The next clip waits for a later
            // call.
            if (!TryGetClip(clip, out var sound)) return;

            FindGroup();
            // The channel starts unpaused on the voice group, and playing now refers to it.
            var result = RuntimeManager.CoreSystem.playSound(sound, group, false, out playing);
            if (result != RESULT.OK)
            {
                Plugin.Log.LogWarning($"Voice line {clip}: play failed ({result})");
                return;
            }
            // Negative settings clamp to silence. Example: a setting of 0.8 for autopiloton gives
            // 0.8 × 0.491 ≈ 0.393.
            float volume = Mathf.Max(0f, Plugin.AutopilotVoiceVolume.Value);
            playing.setVolume(volume * LevelOf(clip));
        }

        // A one-shot sound on the master channel group at the Effects Volume setting.
        public static void PlayEffect(string name)
        {
            // At zero or below nothing is loaded or played. The channel is not kept, so a one-shot
            // cannot be stopped afterwards.
            float level = Plugin.EffectsVolume.Value;
            if (level <= 0f || !TryGetClip(name, out var sound)) return;
            if (!effectsGroup.hasHandle())
                RuntimeManager.CoreSystem.getMasterChannelGroup(out effectsGroup);
            if (RuntimeManager.CoreSystem.playSound(sound, effectsGroup, false, out var channel) == RESULT.OK)
                channel.setVolume(level);
        }

        private static bool IsPlaying(FMOD.Channel channel)
            => channel.hasHandle() && channel.isPlaying(out bool p) == RESULT.OK && p;

        // A sound played on a loop: two copies started half a loop apart, each weighted by
        // its position in the loop on every call. A level of 0 (after the Effects Volume
        // setting) stops it; it restarts cleanly the next time it is asked for.
        public static void SetLoop(string name, float volume)
        {
            Loops.TryGetValue(name, out var loop);
            // The loop counts as alive only when both copies play. If either has ended, the pair
            // is rebuilt so that the half-span offset holds.
            bool alive = loop != null && IsPlaying(loop.A) && IsPlaying(loop.B);
            // Example: 0.5 with an Effects Volume of 0.02 gives 0.01, which counts as off below.
            volume *= Plugin.EffectsVolume.Value;

            if (volume <= 0.01f)
            {
                if (loop != null)
                {
                    if (IsPlaying(loop.A)) loop.A.stop();
                    if (IsPlaying(loop.B)) loop.B.stop();
                }
                Loops.Remove(name);
                return;
            }

            if (!alive)
            {
                if (loop != null)
                {
                    if (IsPlaying(loop.A)) loop.A.stop();
                    if (IsPlaying(loop.B)) loop.B.stop();
                }
                if (!TryGetClip(name, out var sound)) return;
                // Sounds shorter than 400 ms are not looped, so Span is at least 280 ms.
                if (sound.getLength(out uint total, TIMEUNIT.MS) != RESULT.OK || total < 400)
                    return;
                sound.setMode(MODE.LOOP_NORMAL);
                loop = new Loop { Start = 60, Span = total - 120 };
                sound.setLoopPoints(loop.Start, TIMEUNIT.MS, loop.Start + loop.Span, TIMEUNIT.MS);
                if (!effectsGroup.hasHandle())
                    RuntimeManager.CoreSystem.getMasterChannelGroup(out effectsGroup);
                // Both copies start paused, so positions and volumes are set before anything is
                // heard.
                if (RuntimeManager.CoreSystem.playSound(sound, effectsGroup, true, out loop.A) != RESULT.OK ||
                    RuntimeManager.CoreSystem.playSound(sound, effectsGroup, true, out loop.B) != RESULT.OK)
                {
                    // A stored loop is not created on failure, so the next call retries from the
                    // start.
                    if (loop.A.hasHandle()) loop.A.stop();
                    return;
                }
                loop.A.setPosition(loop.Start, TIMEUNIT.MS);
                // Example: a 2000 ms sound gives Start 60 and Span 1880. B starts at 1000 ms with
                // weight 1, while A starts at the seam with weight 0.
                loop.B.setPosition(loop.Start + loop.Span / 2, TIMEUNIT.MS);
                loop.A.setVolume(0f);
                loop.B.setVolume(volume);
                loop.A.setPaused(false);
                loop.B.setPaused(false);
                Loops[name] = loop;
            }

            // Crossfade by position, not by time: each copy follows a half-sine across the loop,
            // so it is silent at the seam.
            loop.A.setVolume(volume * SeamWeight(loop, loop.A));
            loop.B.setVolume(volume * SeamWeight(loop, loop.B));
        }

        private static float SeamWeight(Loop loop, FMOD.Channel channel)
        {
            // If the position cannot be read, a fixed weight of 0.7 is used.
            if (channel.getPosition(out uint at, TIMEUNIT.MS) != RESULT.OK) return 0.7f;
            // Maps the position to 0..1 across the loop region. The weight is 0 at either end and
            // 1 halfway, so when one copy crosses its seam, the other is at full weight.
            float t = Mathf.Clamp01((at - (float)loop.Start) / loop.Span);
            return Mathf.Sin(t * Mathf.PI);
        }

        private static bool TryGetClip(string name, out Sound sound)
        {
            if (!Clips.TryGetValue(name, out sound))
            {
                // Clips are name.mp3 files in the same folder as the plugin's assembly.
                string path = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "", name + ".mp3");
                sound = default;
                if (!File.Exists(path))
                {
                    Plugin.Log.LogWarning($"Voice line: {path} not found");
                }
                else
                {
                    // CREATESAMPLE decodes the whole file into memory at load. _2D plays it
                    // without 3D positioning.
                    var result = RuntimeManager.CoreSystem.createSound(path, MODE.CREATESAMPLE | MODE._2D, out sound);
                    if (result != RESULT.OK)
                    {
                        Plugin.Log.LogWarning($"Voice line: {name}.mp3 not loaded ({result})");
                        sound = default;
                    }
                }
                Clips[name] = sound;
            }
            return sound.hasHandle();
        }

        // Our voice lines play on the first voice-like bus of the game's banks ("chat" and
        // "reverb" busses are skipped), or on the master channel group if there is none.
        private static void FindGroup()
        {
            if (groupFound) return;
            groupFound = true;
            string chosen = null;
            var paths = new List<string>();
            if (RuntimeManager.StudioSystem.getBankList(out Bank[] banks) == RESULT.OK)
            {
                foreach (var bank in banks)
                {
                    if (bank.getBusList(out Bus[] busses) != RESULT.OK) continue;
                    foreach (var bus in busses)
                    {
                        if (bus.getPath(out string path) != RESULT.OK || path == null) continue;
                        paths.Add(path);
                        string p = path.ToLowerInvariant();
                        // Chat and reverb buses are skipped before the voice match, so a path
                        // containing both words is never chosen.
                        if (p.Contains("chat") || p.Contains("reverb")) continue;
                        // After a choice is made, the loop only collects bus paths for the log
                        // line.
                        if (chosen != null) continue;
                        bool voice = p.EndsWith("/vo") || p.Contains("/vo/") || p.Contains("dialog")
                                  || p.Contains("announc") || p.Contains("shipvoice")
                                  || p.Contains("computer") || p.Contains("voice");
                        if (!voice) continue;
                        // Locking the bus and flushing Studio commands makes its channel group
                        // exist at once, so getChannelGroup can return it even when nothing plays
                        // on the bus.
                        bus.lockChannelGroup();
                        RuntimeManager.StudioSystem.flushCommands();
                        if (bus.getChannelGroup(out ChannelGroup g) == RESULT.OK && g.hasHandle())
                        {
                            group = g;
                            chosen = path;
                        }
                    }
                }
            }
            if (chosen == null)
            {
                RuntimeManager.CoreSystem.getMasterChannelGroup(out group);
                chosen = "master";
            }
            Plugin.Log.LogInfo($"Voice lines play on {chosen}. Buses: {string.Join(", ", paths)}");
        }

    }

    // While one of our lines is playing, the game's next voice message is held back
    // and started once ours has finished.
    [HarmonyPatch(typeof(VoiceController), "StartNextMessage")]
    internal static class VanillaVoiceWaitPatch
    {
        /// <summary>
        /// Returning false skips the game's method. The flag tells PlayNext to start that message
        /// once our channel stops playing.
        /// </summary>
        static bool Prefix()
        {
            if (!AutopilotVoice.OursPlaying) return true;
            AutopilotVoice.vanillaWaiting = true;
            return false;
        }
    }

    // With the Void Hive Mind announcing these events itself, the game's line on engine
    // charged, exit vector set and the matching jump state is withheld while it is on duty.
    [HarmonyPatch(typeof(AbstractShipStatusEvent), nameof(AbstractShipStatusEvent.Fire))]
    internal static class JumpVoiceReplacePatch
    {
        /// <summary>
        /// Event names already logged, so repeated firings of the same event do not flood the log.
        /// </summary>
        private static readonly HashSet<string> Logged = new();

        /// <summary>
        /// Acts only while voice lines are enabled and a drone autopilot is powered. The
        /// exit-vector event is withheld only when the vector is set, and a jump-state change only
        /// when it maps to the exit-vector-set phase.
        /// </summary>
        static bool Prefix(AbstractShipStatusEvent __instance)
        {
            if (!Plugin.AutopilotVoiceLines.Value) return true;
            if (!AutopilotVoice.Replacing(ClientGame.Current?.PlayerShip)) return true;
            // Each withheld line is logged only once.
            bool withheld = __instance is EngineChargedEvent
                || (__instance is PlayerShipExitVectorSetEvent vec && vec.IsSet)
                || (__instance is PlayerShipJumpStateChangedEvent jump
                    && VoidJumpSystem.GetPhase(jump.JumpState) == typeof(VoidJumpExitVectorSet));
            if (withheld && Logged.Add(__instance.name))
            {
                Plugin.Log.LogInfo($"Ship voice line {__instance.name} ({__instance.GetType().Name}) left out: the Void Hive Mind says its own");
            }
            return !withheld;
        }
    }

    // The autopilot announces cruising mode itself; the vanilla line is withheld while it
    // has control.
    [HarmonyPatch(typeof(CruisingModeEvent), nameof(CruisingModeEvent.OnCruisingModeStatusChanged))]
    internal static class CruisingModeVoicePatch
    {
        /// <summary>
        /// Lets the game's cruising line through when our voice lines are off or no drone autopilot
        /// is powered. Otherwise the game's handler is skipped.
        /// </summary>
        static bool Prefix(PlayerControlledShip playerShip)
            => !Plugin.AutopilotVoiceLines.Value || !AutopilotVoice.Replacing(playerShip);
    }
}
