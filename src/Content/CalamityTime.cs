/*
 * Lengthens the threat countdowns of the player ship's current sector by a bonus fraction that the
 * host adds up. Running mission countdowns are pushed out by moving their absolute completion
 * time. The host sends each new time to the others, who write it into the countdown found by
 * mission id and behaviour index. Countdowns that start later get the whole bonus through a
 * postfix on WaitDuration.Run. Scenario calamity timers have their delay scaled only during their
 * Invoke call and then put back. The bonus starts again from zero whenever the sector id changes.
 */
using CG.Game;
using CG.Game.Missions;
using CG.Game.Scenarios.Actions;
using CG.Space;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoidManager.ModMessages;

#nullable disable

namespace VoidDrones.Content
{
    public class CalamityTimeMessage : ModMessage
    {
        public override void Handle(object[] arguments, Photon.Realtime.Player sender)
        {
            // Only a message from the master client is taken, and all three arguments must be
            // ints; anything else is ignored.
            if (sender == null || !sender.IsMasterClient || arguments == null || arguments.Length < 3) return;
            if (arguments[0] is int missionId && arguments[1] is int index && arguments[2] is int completeTime)
                CalamityTime.Receive(missionId, index, completeTime);
        }
    }

    // A bonus on the threat countdowns of the current sector. A running
    // countdown is a WaitDuration holding its own absolute completion time;
    // the host moves it and sends the new time to the other players.
    internal static class CalamityTime
    {
        private static float bonus;                        // the fractions already added here
        private static int bonusSector = int.MinValue;     // the sector they were added in
        /// <summary>
        /// The bonus total each countdown has already received, so a later AddBonus adds only the
        /// difference.
        /// </summary>
        private static readonly Dictionary<WaitDuration, float> Applied = new Dictionary<WaitDuration, float>();

        private static readonly AccessTools.FieldRef<WaitDuration, int> CompleteTimeRef =
            AccessTools.FieldRefAccess<WaitDuration, int>("CompleteTime");

        private static readonly AccessTools.FieldRef<WaitDuration, int> StartTimeRef =
            AccessTools.FieldRefAccess<WaitDuration, int>("startTime");

        /// <summary>
        /// Gives int.MinValue when there is no ship or the sector is not a GameSessionSector, the
        /// same value bonusSector starts with.
        /// </summary>
        private static int CurrentSector => CG.Game.ClientGame.Current?.PlayerShip?.Sector is GameSessionSector sec ? sec.Id : int.MinValue;

        public static void AddBonus(float fraction, string why)
        {
            if (!PhotonNetwork.IsMasterClient || fraction <= 0f) return;
            int here = CurrentSector;
            // A new sector drops the old total and the record of what was applied, so each
            // sector's bonus starts at zero.
            if (here != bonusSector) { bonusSector = here; bonus = 0f; Applied.Clear(); }
            bonus += fraction;
            Plugin.Log.LogInfo($"Calamity countdown +{fraction:P0} ({why}); this sector +{bonus:P0} (countdowns that start from now on; running ones below)");
            foreach (WaitDuration timer in ThreatTimers()) Extend(timer);
        }

        // A countdown that starts in a sector with a bonus gets it from the start.
        internal static void OnTimerStarted(WaitDuration timer)
        {
            if (!PhotonNetwork.IsMasterClient || bonus <= 0f || CurrentSector != bonusSector || !IsThreatTimer(timer)) return;
            Applied.Remove(timer);
            Extend(timer);
        }

        static void Extend(WaitDuration timer)
        {
            float already = Applied.TryGetValue(timer, out float done) ? done : 0f;
            float owed = bonus - already;
            int started = StartTimeRef(timer);
            int due = CompleteTimeRef(timer);
            // A countdown with no length yet (completion equal to start) is left alone.
            if (owed <= 0f || due == started) return;
            // The original length, from what was added so far, times what is still owed.
            int added = (int)((due - started) / (1f + already) * owed);
            CompleteTimeRef(timer) = due + added;
            Applied[timer] = bonus;
            Plugin.Log.LogInfo($"Calamity countdown \"{Safe(timer)}\" +{added / 1000f:0} s");
            Mission mission = timer.OwnerMission;
            if (mission == null || !Photon.Pun.PhotonNetwork.InRoom) return;
            // Gives -1 if the countdown is not among the mission's behaviours; the receiver then
            // ignores the message because of its range check.
            int index = mission.BehaviourStates.FindIndex(state => state.Behaviour == timer);
            ModMessage.Send("VoidDrones", ModMessage.GetIdentifier(typeof(CalamityTimeMessage)), Photon.Realtime.ReceiverGroup.Others, new object[] { mission.Id, index, due + added }, true);
        }

        internal static void Receive(int missionId, int index, int completeTime)
        {
            Mission? mission = MissionManager.Instance?.ActiveMissions?.Find(m => m != null && m.Id == missionId);
            if (mission is { } && index >= 0 && index < mission.BehaviourStates.Count
                && mission.BehaviourStates[index].Behaviour is WaitDuration timer)
            {
                CompleteTimeRef(timer) = completeTime;
                timer.PreviousSecondsLeft = int.MaxValue;
            }
        }

        // Threat countdowns of the active missions that are running.
        private static IEnumerable<WaitDuration> ThreatTimers()
        {
            MissionManager? manager = MissionManager.Instance;
            if (manager?.ActiveMissions == null) yield break;
            // The mission list is copied first, so changes to it while this lazy sequence is being
            // walked do not break the loop.
            foreach (Mission mission in manager.ActiveMissions.ToArray())
                if (mission?.BehaviourStates != null)
                    foreach (MissionBehaviourState state in mission.BehaviourStates)
                        if (state.Phase == MissionPhase.Run && state.Behaviour is WaitDuration w && IsThreatTimer(w))
                            yield return w;
        }

        /// <summary>
        /// Only the host ever adds a bonus, so on other clients this stays zero and the scenario
        /// timer patch leaves their delays unchanged.
        /// </summary>
        public static float BonusHere => CurrentSector == bonusSector ? bonus : 0f;

        // A scenario's calamity countdown is a Timer action whose classifier
        // name holds "Countdown".
        internal static bool IsCalamityCountdown(Timer timer)
        {
            // The owner's name is used when there is one, otherwise the classifier id; the match
            // ignores case.
            string id = timer.classifierOwner != null ? timer.classifierOwner.name : timer.classifierId;
            return !string.IsNullOrEmpty(id) && id.IndexOf("Countdown", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A mission countdown shown on the threat panel.
        /// </summary>
        private static bool IsThreatTimer(WaitDuration timer)
            => timer?.BehDisplayTypes?.ThreatPanelDisplay == true;

        private static string Safe(WaitDuration timer)
        {
            try { return timer.OwnerMission?.ToString() ?? "?"; } catch { return "?"; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CG.Game.Scenarios.Actions.Timer), "Invoke")]
    internal static class CalamityCountdownPatch
    {
        static void Prefix(CG.Game.Scenarios.Actions.Timer __instance, out int __state)
        {
            // The unscaled delay is handed to Postfix and restored there, so repeated Invokes do
            // not compound the scaling. For example, 120000 ms with a bonus of 0.25 runs as 150000
            // ms and is then set back to 120000.
            __state = DelayRef(__instance);
            float bonus = CalamityTime.BonusHere;
            if (bonus <= 0f || !CalamityTime.IsCalamityCountdown(__instance)) return;
            DelayRef(__instance) = (int)(__state * (1f + bonus));
            Plugin.Log.LogInfo($"Calamity countdown {(__instance.classifierOwner != null ? __instance.classifierOwner.name : __instance.classifierId)}: {__state / 1000f:0} s -> {DelayRef(__instance) / 1000f:0} s");
        }

        static void Postfix(CG.Game.Scenarios.Actions.Timer __instance, int __state) => DelayRef(__instance) = __state;

        private static readonly HarmonyLib.AccessTools.FieldRef<CG.Game.Scenarios.Actions.Timer, int> DelayRef =
            HarmonyLib.AccessTools.FieldRefAccess<CG.Game.Scenarios.Actions.Timer, int>("delayMs");
    }

    // A mission countdown that starts gets the sector's bonus.
    [HarmonyLib.HarmonyPatch(typeof(CG.Game.Missions.WaitDuration), "Run")]
    internal static class CalamityTimerStartPatch
    {
        /// <summary>
        /// OnTimerStarted drops the countdown's applied record first, so a countdown that restarts
        /// receives the full bonus on its new length.
        /// </summary>
        static void Postfix(CG.Game.Missions.WaitDuration __instance) => CalamityTime.OnTimerStarted(__instance);
    }
}
