using CG.Client.Audio;
using CG.Ship.Modules;
using CG.Ship.Status;
using CG.Space;
using FMOD;
using FMOD.Studio;
using FMODUnity;
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

#nullable disable

namespace VoidDrones.Content
{
    // The autopilot reports what it is doing, in lines of its own:
    //
    //  * "voiddroneon/off" - a drone bay is powered up/down. The bays are
    //    looked up again every two seconds and checked ten times a second.
    //  * "droneready" - a drone bay seated locally is out of its cooldown.
    //  * "autopiloton/off" - the cruise control's velocity lock changes while
    //    the hive mind is running.
    //  * "voiddrivecharging" - the void drive starts charging.
    //  * "escapevectorset" - the jump system is in its exit-vector-set state.
    //  * "redytojump" - the hive mind's jump is ready.
    //  * "hivemindon/off" - the hive mind is switched on/off.
    //
    // Ours are played through FMOD on the game's voice bus. While one of ours
    // plays, the game's own voice queue waits for it, and the game's own report
    // of the same change is left out while the hive mind is running.
    internal static class AutopilotVoice
    {
        private static bool initialized;
        private static float nextCheck;
        private static bool autopilot;
        private static bool hiveMind;
        private static bool charging;
        private static bool vectorSet;
        private static bool jumpReady;
        private static float nextControllerScan;
        private static readonly Dictionary<int, bool> Controllers = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> Waiting = new Dictionary<int, bool>();
        private static readonly List<DroneBayModule> Bays = new List<DroneBayModule>();

        // A line waits while another one of ours plays, but not for ever, and
        // only a few wait at a time.
        private const float MaxWait = 8f;
        private const int MaxQueued = 2;

        private static FMOD.Channel playing;
        private static ChannelGroup group;
        private static bool groupFound;
        private static ChannelGroup effectsGroup;
        private static readonly Dictionary<string, Sound> Clips = new Dictionary<string, Sound>();
        private static readonly Queue<(string name, float when)> Queued = new Queue<(string name, float when)>();
        private static readonly Dictionary<string, Loop> Loops = new Dictionary<string, Loop>();

        // The game's own voice queue.
        private static readonly AccessTools.FieldRef<VoiceController, List<VoiceSequenceState>> VanillaQueue =
            AccessTools.FieldRefAccess<VoiceController, List<VoiceSequenceState>>("voiceSequenceQueue");

        public static bool Replacing(PlayerControlledShip ship)
            => ship != null && DroneAutopilot.AnyPoweredOn(ship);

        public static void Update()
        {
            // Outside the tenth-of-a-second gate, so a waiting line starts as soon as the current
            // one ends.
            PlayNext();
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 0.1f;

            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            if (ship == null)
            {
                // Without a ship everything is forgotten; the next ship is taken as it stands,
                // without reports.
                initialized = false;
                Controllers.Clear();
                Bays.Clear();
                return;
            }

            if (Time.unscaledTime >= nextControllerScan)
            {
                // Bays added or removed show up within two seconds.
                nextControllerScan = Time.unscaledTime + 2f;
                // The bay list has to be there whatever the report flags say:
                // the repairs the drones go out on are worked out from it every
                // tenth of a second.
                Bays.Clear();
                Bays.AddRange(ship.GetComponentsInChildren<DroneBayModule>());
            }
            DroneCooldowns.HostRepairTick(Bays);
            SectorSummary.Tick(ship, 0.1f);

            CruiseControlModule cruise = ship.GetModule<CruiseControlModule>();
            bool hiveMindNow = Replacing(ship);
            // The velocity lock only counts as autopilot while the hive mind runs.
            bool autopilotNow = cruise != null && cruise.VelocityLocked.Value && hiveMindNow;

            if (!initialized)
            {
                // No report for what it is already doing when the sector opens.
                initialized = true;
                hiveMind = hiveMindNow;
                autopilot = autopilotNow;
                VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
                // Counts as charging only while not yet full, so the report comes once per start
                // of a charge.
                charging = hiveMindNow && drive != null && drive.IsCharging && !drive.IsFullyCharged;
                var jump = ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
                vectorSet = hiveMindNow && jump != null &&
                    jump.ActiveState is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet;
                // Taken whether or not the hive mind runs, unlike the other states.
                jumpReady = HiveMindJump.JumpReady;
                Controllers.Clear();
                // Waiting is filled on the next tick, so a cooldown already running then is still
                // reported when it ends.
                Waiting.Clear();
                foreach (DroneBayModule bay in Bays)
                    if (bay != null && bay.Weapon != null)
                        Controllers[bay.GetInstanceID()] = bay.Weapon.IsPowered;
                // Nothing is reported on the tick that takes the starting state.
                return;
            }

            foreach (DroneBayModule bay in Bays)
            {
                if (bay == null || bay.Weapon == null) continue;
                bool powered = bay.Weapon.IsPowered;
                // A bay not seen before is only recorded, so a bay found by a later scan makes no
                // report.
                if (Controllers.TryGetValue(bay.GetInstanceID(), out bool before) && before != powered)
                    Queue(powered ? "voiddroneon" : "voiddroneoff");
                Controllers[bay.GetInstanceID()] = powered;
            }

            VoidDriveModule driveNow = ship.GetModule<VoidDriveModule>();
            bool chargingNow = hiveMindNow && driveNow != null && driveNow.IsCharging && !driveNow.IsFullyCharged;
            var jumpNow = ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
            bool vectorSetNow = hiveMindNow && jumpNow != null &&
                jumpNow.ActiveState is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet;
            bool readyNow = HiveMindJump.JumpReady;
            if (chargingNow && !charging) Queue("voiddrivecharging");
            if (vectorSetNow && !vectorSet) Queue("escapevectorset");
            if (readyNow && !jumpReady) Queue("redytojump");
            charging = chargingNow;
            vectorSet = vectorSetNow;
            jumpReady = readyNow;

            // A bay seated locally whose cooldown has just run out.
            foreach (DroneBayModule bay in Bays)
            {
                if (bay == null || bay.Weapon == null || bay.Weapon.photonView == null) continue;
                bool cooling = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID) > 0f;
                if (Waiting.TryGetValue(bay.GetInstanceID(), out bool wasCooling) && wasCooling
                    && !cooling && bay.SeatedLocally)
                    Queue("droneready");
                Waiting[bay.GetInstanceID()] = cooling;
            }

            // Checked before the autopilot, so "hivemindon" is queued ahead of "autopiloton" when
            // both change on one tick.
            if (hiveMindNow != hiveMind)
            {
                hiveMind = hiveMindNow;
                Queue(hiveMindNow ? "hivemindon" : "hivemindoff");
            }

            if (autopilotNow != autopilot)
            {
                autopilot = autopilotNow;
                // When the hive mind goes off, the lock stops counting as autopilot too, but only
                // "hivemindoff" is said, not "autopilotoff" as well.
                if (autopilotNow || hiveMindNow)
                    Queue(autopilotNow ? "autopiloton" : "autopilotoff");
            }
        }

        // For the line that is said once rather than watched: the manual jump.
        public static void Say(string clip) => Queue(clip);

        private static void Queue(string clip)
        {
            // Always in the log, so a line the pack does not have (and that is
            // silent) is still findable afterwards.
            Plugin.Log.LogInfo("Voice line: " + clip);
            if (!Plugin.AutopilotVoiceLines.Value) return;
            // First drops lines older than MaxWait or starts one, which frees room.
            PlayNext();
            // The new line is the one dropped; the waiting ones keep their places.
            if (Queued.Count >= MaxQueued)
            { Plugin.Log.LogInfo($"Voice line {clip} dropped: {MaxQueued} already waiting"); return; }
            Queued.Enqueue((clip, Time.unscaledTime));
            PlayNext();
        }

        // A level per line; the volume slider scales them.
        private static float LevelOf(string clip)
        {
            if (clip == "droneready" || clip == "dronehull") return 1.1f;
            if (clip.StartsWith("autopilot") || clip.StartsWith("hivemind") || clip.StartsWith("voiddrone"))
                return 0.491f;
            return 0.578f;
        }

        /// <summary>
        /// False as well when FMOD returns an error for the channel.
        /// </summary>
        public static bool OursPlaying
            => playing.hasHandle() && playing.isPlaying(out bool playingNow) == RESULT.OK && playingNow;

        // Set when the game's own queue was held back while one of ours played.
        internal static bool vanillaWaiting;

        private static bool VanillaSpeaking()
        {
            VoiceController voice = VoiceController.Instance;
            if (voice == null) return false;
            VoiceSequenceState current = VanillaQueue(voice)?.FirstOrDefault();
            return current != null && !current.HasEnded;
        }

        private static void PlayNext()
        {
            if (OursPlaying)
            {
                // MaxWait counts from when the line was queued, not from when the line ahead of it
                // began.
                while (Queued.Count > 0 && Time.unscaledTime - Queued.Peek().when > MaxWait)
                    Plugin.Log.LogInfo($"Voice line {Queued.Dequeue().name} dropped: waited over {MaxWait:0} s");
                return;
            }
            // The game's own line that was held back goes first.
            if (vanillaWaiting)
            {
                vanillaWaiting = false;
                VoiceController vanilla = VoiceController.Instance;
                if (vanilla != null && vanilla.isActiveAndEnabled && VanillaQueue(vanilla)?.Count > 0)
                    AccessTools.Method(typeof(VoiceController), "StartNextMessage").Invoke(vanilla, null);
                return;
            }
            while (Queued.Count > 0 && Time.unscaledTime - Queued.Peek().when > MaxWait)
                Plugin.Log.LogInfo($"Voice line {Queued.Dequeue().name} dropped: waited over {MaxWait:0} s");
            // Ours never start over a game line that is still being spoken.
            if (Queued.Count == 0 || VanillaSpeaking()) return;

            string name = Queued.Dequeue().name;
            // A clip that cannot be loaded is taken off the queue and nothing plays.
            if (!TryGetClip(name, out Sound clip)) return;

            FindGroup();
            RESULT r = RuntimeManager.CoreSystem.playSound(clip, group, false, out playing);
            if (r != RESULT.OK) { Plugin.Log.LogWarning($"Voice line {name}: play failed ({r})"); return; }
            // A negative slider gives silence. At slider 1 an autopilot line plays at 0.491.
            playing.setVolume(Mathf.Max(0f, Plugin.AutopilotVoiceVolume.Value) * LevelOf(name));
        }

        // A one-shot sound effect on the master channel group.
        public static void PlayEffect(string name)
        {
            float volume = Plugin.EffectsVolume.Value;
            // A zero or negative volume returns before the clip is loaded.
            if (volume <= 0f || !TryGetClip(name, out Sound clip)) return;
            if (!effectsGroup.hasHandle())
                RuntimeManager.CoreSystem.getMasterChannelGroup(out effectsGroup);
            if (RuntimeManager.CoreSystem.playSound(clip, effectsGroup, false, out FMOD.Channel channel) == RESULT.OK)
                channel.setVolume(volume);
        }

        private static bool IsPlaying(FMOD.Channel channel)
            => channel.hasHandle() && channel.isPlaying(out bool playingNow) == RESULT.OK && playingNow;

        // A held sound: two channels on the same clip, half a loop apart, each
        // faded in and out over its loop so the seam is not heard.
        public static void SetLoop(string name, float volume)
        {
            Loops.TryGetValue(name, out Loop loop);
            // Running only with both channels alive; if either has ended, both are started afresh.
            bool running = loop != null && IsPlaying(loop.A) && IsPlaying(loop.B);
            volume *= Plugin.EffectsVolume.Value;
            // At about silence the loop is stopped and forgotten, so a later call starts it again.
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
            if (!running)
            {
                if (loop != null)
                {
                    if (IsPlaying(loop.A)) loop.A.stop();
                    if (IsPlaying(loop.B)) loop.B.stop();
                }
                // A clip under 400 ms is not looped; the check also keeps length - 120 from
                // wrapping below zero as a uint.
                if (!TryGetClip(name, out Sound clip) || clip.getLength(out uint length, TIMEUNIT.MS) != RESULT.OK || length < 400u)
                    return;
                clip.setMode(MODE.LOOP_NORMAL);
                loop = new Loop { Start = 60u, Span = length - 120u };
                clip.setLoopPoints(loop.Start, TIMEUNIT.MS, loop.Start + loop.Span, TIMEUNIT.MS);
                if (!effectsGroup.hasHandle())
                    RuntimeManager.CoreSystem.getMasterChannelGroup(out effectsGroup);
                // Started paused so position and volume are set before anything is heard.
                if (RuntimeManager.CoreSystem.playSound(clip, effectsGroup, true, out loop.A) != RESULT.OK
                    || RuntimeManager.CoreSystem.playSound(clip, effectsGroup, true, out loop.B) != RESULT.OK)
                {
                    if (loop.A.hasHandle()) loop.A.stop();
                    return;
                }
                loop.A.setPosition(loop.Start, TIMEUNIT.MS);
                // A 1000 ms clip loops from 60 to 940 ms (Span 880); A starts at 60 and B at 500.
                loop.B.setPosition(loop.Start + loop.Span / 2u, TIMEUNIT.MS);
                // At Start A's weight is sin 0 = 0, and at mid-span B's is sin(π/2) = 1, so both
                // begin where the fade has them.
                loop.A.setVolume(0f);
                loop.B.setVolume(volume);
                loop.A.setPaused(false);
                loop.B.setPaused(false);
                Loops[name] = loop;
            }
            // Set from the play position on every call, so the fade only moves while SetLoop keeps
            // being called. With the channels half a span apart, one is at weight 1 when the other
            // is at 0, and at a quarter span both are about 0.71.
            loop.A.setVolume(volume * SeamWeight(loop, loop.A));
            loop.B.setVolume(volume * SeamWeight(loop, loop.B));
        }

        private static float SeamWeight(Loop loop, FMOD.Channel channel)
        {
            if (channel.getPosition(out uint position, TIMEUNIT.MS) != RESULT.OK) return 0.7f;
            // Positions before Start clamp to a weight of 0.
            return Mathf.Sin(Mathf.Clamp01(((float)position - loop.Start) / loop.Span) * Mathf.PI);
        }

        private static bool TryGetClip(string name, out Sound sound)
        {
            if (!Clips.TryGetValue(name, out sound))
            {
                string folder = System.IO.Path.GetDirectoryName(Plugin.Instance.Info.Location) ?? "";
                string path = System.IO.Path.Combine(folder, "Sounds", name + ".mp3");
                if (!System.IO.File.Exists(path)) path = System.IO.Path.Combine(folder, name + ".mp3");
                // A failure is cached as an empty handle, so a missing file is searched for and
                // warned about once.
                sound = default;
                if (!System.IO.File.Exists(path))
                    Plugin.Log.LogWarning($"Voice line: {path} not found");
                else
                {
                    // CREATESAMPLE decodes the whole file into memory at load.
                    RESULT r = RuntimeManager.CoreSystem.createSound(path, MODE.CREATESAMPLE | MODE._2D, out sound);
                    if (r != RESULT.OK)
                    { Plugin.Log.LogWarning($"Voice line: {name}.mp3 not loaded ({r})"); sound = default; }
                }
                Clips[name] = sound;
            }
            return sound.hasHandle();
        }

        // The first voice bus of the mix that is not the chat or a reverb one;
        // the master channel group if there is none.
        private static void FindGroup()
        {
            // Set before the search so it runs once; if the search finds nothing, the master group
            // stays.
            if (groupFound) return;
            groupFound = true;
            string vo = null;
            List<string> buses = new List<string>();
            if (RuntimeManager.StudioSystem.getBankList(out Bank[] banks) == RESULT.OK)
                foreach (Bank bank in banks)
                {
                    if (bank.getBusList(out Bus[] bankBuses) != RESULT.OK) continue;
                    foreach (Bus bus in bankBuses)
                    {
                        if (bus.getPath(out string busPath) != RESULT.OK || busPath == null) continue;
                        buses.Add(busPath);
                        string lower = busPath.ToLowerInvariant();
                        // Once a bus is chosen, the rest are still listed for the log.
                        if (lower.Contains("chat") || lower.Contains("reverb") || vo != null) continue;
                        if (!(lower.EndsWith("/vo") || lower.Contains("/vo/") || lower.Contains("dialog")
                            || lower.Contains("announc") || lower.Contains("shipvoice")
                            || lower.Contains("computer") || lower.Contains("voice"))) continue;
                        // A bus's channel group may not exist until it is locked, and the lock
                        // only takes effect once the Studio commands are flushed.
                        bus.lockChannelGroup();
                        RuntimeManager.StudioSystem.flushCommands();
                        if (bus.getChannelGroup(out ChannelGroup grp) == RESULT.OK && grp.hasHandle())
                        {
                            group = grp;
                            vo = busPath;
                        }
                    }
                }
            if (vo == null)
            {
                RuntimeManager.CoreSystem.getMasterChannelGroup(out group);
                vo = "master";
            }
            Plugin.Log.LogInfo($"Voice lines play on {vo}. Buses: {string.Join(", ", buses)}");
        }

        private class Loop
        {
            public FMOD.Channel A;
            public FMOD.Channel B;
            public uint Start;
            public uint Span;
        }
    }

    // The game's own voice queue waits while one of ours plays.
    [HarmonyPatch(typeof(VoiceController), "StartNextMessage")]
    internal static class VanillaVoiceWaitPatch
    {
        static bool Prefix()
        {
            // Returning false skips the game's method; the flag has PlayNext start it once ours
            // ends.
            if (!Content.AutopilotVoice.OursPlaying) return true;
            Content.AutopilotVoice.vanillaWaiting = true;
            return false;
        }
    }

    // The game's own reports of the jump engine and the exit vector are left
    // out while the hive mind runs: it says its own.
    [HarmonyPatch(typeof(AbstractShipStatusEvent), nameof(AbstractShipStatusEvent.Fire))]
    internal static class JumpVoiceReplacePatch
    {
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>();

        static bool Prefix(AbstractShipStatusEvent __instance)
        {
            if (!Plugin.AutopilotVoiceLines.Value || !Content.AutopilotVoice.Replacing(CG.Game.ClientGame.Current?.PlayerShip)) return true;
            // && binds tighter than ||: the jump-state event only counts when its phase is the
            // exit-vector-set one.
            bool suppress = __instance is EngineChargedEvent or EngineSyncEvent
                or PlayerShipExitVectorSetEvent { IsSet: true }
                || __instance is PlayerShipJumpStateChangedEvent c
                    && Gameplay.Ship.VoidJump.VoidJumpSystem.GetPhase(c.JumpState) == typeof(Gameplay.Ship.VoidJump.VoidJumpExitVectorSet);
            if (suppress && Logged.Add(__instance.name))
                Plugin.Log.LogInfo($"Ship voice line {__instance.name} ({__instance.GetType().Name}) left out: the Void Hive Mind says its own");
            return !suppress;
        }
    }

    // The game's cruise-control report is left out while the hive mind runs.
    [HarmonyPatch(typeof(CruisingModeEvent), nameof(CruisingModeEvent.OnCruisingModeStatusChanged))]
    internal static class CruisingModeVoicePatch
    {
        static bool Prefix(PlayerControlledShip playerShip)
            => !Plugin.AutopilotVoiceLines.Value || !Content.AutopilotVoice.Replacing(playerShip);
    }
}
