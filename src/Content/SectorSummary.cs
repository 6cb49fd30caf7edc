/*
 * Tallies drone kills, salvage and drone flight time over a sector, shows them in a timed overlay
 * when a void jump begins, and lets a drone operator have the host prepare and pull the void jump.
 * SectorSummary.Tick is fed the player ship each frame and calls Show on the rising edge of
 * HiveMindJump.JumpInProgress; Show snapshots the counters and then resets them. Loot and the
 * jump-prep request live in Photon room custom properties, so the host writes them and every
 * client reads the same value. SeatedUpdate turns the remote jump key into a prep request, or,
 * once the exit vector is set, a double press into a lever pull; the host pulls directly, and
 * other clients send RemoteJumpMessage. HostTick runs once a second on the host and steps the
 * drive through power, charge and exit vector.
 */
using System.Collections.Generic;
using CG.Game;
using CG.Game.Missions;
using CG.Ship.Modules;
using CG.Space;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoidManager.Utilities;

namespace VoidDrones.Content
{
    /// <summary>
    /// Salvage collected is counted in the room properties, so every player
    /// sees the same total. A summary is shown when the ship starts a void
    /// jump. Time flown and the player's own kills stay local.
    /// </summary>
    internal static class SectorSummary
    {
        /// <summary>
        /// Room property holding the shared loot count; Loot reads a missing or non-int value as 0.
        /// </summary>
        private const string LootKey = "VoidDrones.SectorLoot";

        /// <summary>
        /// Counts only frames where the local player is piloting a drone, using the dt the caller
        /// passes.
        /// </summary>
        private static float flightSeconds;
        /// <summary>
        /// Last frame's jump state, so Show fires once per jump, on the change from not jumping to
        /// jumping.
        /// </summary>
        private static bool wasJumping;

        /// <summary>
        /// Built lazily by Create on the first Show that has something to report, then reused.
        /// </summary>
        private static GameObject root;
        private static TMP_Text text;
        /// <summary>
        /// Unscaled time after which Tick hides the overlay.
        /// </summary>
        private static float hideAt;

        public static void AddLoot()
        {
            // Only the host writes, so any other client's call does nothing; the count is read,
            // then written back plus one.
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom)
                return;

            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [LootKey] = Loot + 1 });
        }

        /// <summary>
        /// Zero outside a room, when the key is absent, or when the stored value is not an int.
        /// </summary>
        private static int Loot
            => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(LootKey, out object loot) && loot is int value
                ? value
                : 0;

        public static void Tick(PlayerControlledShip ship, float dt)
        {
            if (DroneController.LocalPiloted != null)
                flightSeconds += dt;

            // Example: states false, false, true, true over four frames call Show on the third
            // frame only; a later jump triggers again only after a frame reporting false.
            bool jumping = HiveMindJump.JumpInProgress(ship);
            if (jumping && !wasJumping)
                Show();
            wasJumping = jumping;

            // Hides after the 12 s window, or at once while Plugin.InputBlocked is true.
            if (root != null && root.activeSelf && (Time.unscaledTime > hideAt || Plugin.InputBlocked))
                root.SetActive(false);
        }

        private static void Show()
        {
            // The values are captured before the reset, so the summary describes the sector just
            // left and the next sector starts from zero.
            int loot = Loot;
            int killsAll = DroneFeed.SectorKills;
            int myKills = DroneFeed.SectorKillsByMe;
            float seconds = flightSeconds;

            // Kill counters and flight time are reset on every client that runs Show, even when
            // nothing is displayed below.
            DroneFeed.SectorKills = DroneFeed.SectorKillsByMe = 0;
            flightSeconds = 0f;

            // Only the host clears the shared loot count.
            if (PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [LootKey] = 0 });

            // Nothing worth showing: no kills, no loot and under a second of flight.
            if (killsAll == 0 && loot == 0 && seconds < 1f)
                return;

            if (root == null)
                Create();

            // Flight time is shown as minutes and zero-padded seconds, e.g. 125 s gives 2:05.
            text.text =
                "<color=#EE7C1A><b>SECTOR SUMMARY</b></color>\n" +
                $"Drone kills: <b>{killsAll}</b>{(myKills > 0 ? $"  (yours: {myKills})" : "")}\n" +
                $"Loot collected by the Void Hive Mind: <b>{loot}</b>\n" +
                $"Your drone flight time: <b>{(int)(seconds / 60f)}:{(int)(seconds % 60f):00}</b>";

            hideAt = Time.unscaledTime + 12f;
            root.SetActive(true);

            Plugin.Log.LogInfo($"Sector summary: {killsAll} drone kills ({myKills} yours), {loot} loot, {seconds:0} s flown");
        }

        private static void Create()
        {
            root = new GameObject("VoidDrones_SectorSummary");
            // The overlay survives scene loads, so it is created once per session.
            UnityEngine.Object.DontDestroyOnLoad(root);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 58;

            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by height alone against the 1080-pixel reference.
            scaler.matchWidthOrHeight = 1f;

            Image panel = new GameObject("Panel", typeof(RectTransform)).AddComponent<Image>();
            panel.rectTransform.SetParent(root.transform, false);
            // Anchors and pivot share one point, which puts the panel's centre at the horizontal
            // middle and 78% of the way up the screen.
            panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = panel.rectTransform.pivot = new Vector2(0.5f, 0.78f);
            panel.rectTransform.sizeDelta = new Vector2(620f, 170f);
            panel.color = new Color(0.02f, 0.04f, 0.06f, 0.85f);
            // Neither the panel nor the text takes raycasts, so the overlay never blocks clicks.
            panel.raycastTarget = false;

            text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.rectTransform.SetParent(panel.rectTransform, false);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            // Insets the text 20 units from the sides and 14 from the top and bottom of the panel.
            text.rectTransform.offsetMin = new Vector2(20f, 14f);
            text.rectTransform.offsetMax = new Vector2(-20f, -14f);
            text.fontSize = 24f;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = new Color(0.88f, 0.94f, 1f, 1f);
            text.richText = true;
            text.raycastTarget = false;
            // Only checked at creation; if the menu font is not loaded yet, the overlay keeps
            // TMP's default font.
            if (DroneWeaponMenu.Font != null)
                text.font = DroneWeaponMenu.Font;

            // Built hidden; Show fills the text and then activates it.
            root.SetActive(false);
        }
    }

    /// <summary>
    /// Preparing the void jump for a drone operator: when the prepare-jump
    /// option is on and the operator has requested it (offered while a
    /// jump-step mission is active), the host charges the void drive and sets
    /// the exit vector.
    ///
    /// Once ready, the operator can pull the void jump lever from their drone
    /// with a double key press.
    /// </summary>
    internal static class HiveMindJump
    {
        /// <summary>
        /// lastStep lets Step drop repeated messages; nextCheck limits HostTick to one pass per
        /// second of scaled game time.
        /// </summary>
        private static string lastStep;
        private static float nextCheck;

        /// <summary>
        /// True while the ship is jumping: the jump system is neither inactive
        /// nor waiting with the exit vector set.
        /// </summary>
        public static bool JumpInProgress(PlayerControlledShip ship)
        {
            // A missing ship, jump system or state all count as not jumping.
            if (ship == null)
                return false;

            Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
            Gameplay.Ship.VoidJump.VoidJumpState state = jump != null ? jump.ActiveState : null;
            return state != null
                && state is not Gameplay.Ship.VoidJump.VoidJumpInactive
                && state is not Gameplay.Ship.VoidJump.VoidJumpExitVectorSet;
        }

        // ------------------------------------------------------------------
        // Host side: preparing the jump
        // ------------------------------------------------------------------

        public static void HostTick(PlayerControlledShip ship)
        {
            // Cheapest checks first; the one-second throttle is only armed once they all pass.
            if (!PhotonNetwork.IsMasterClient || !Plugin.AutopilotPrepareJump.Value || ship == null || Time.time < nextCheck)
                return;
            nextCheck = Time.time + 1f;

            GameSessionSector sector = ship.Sector;
            // A sector already prepared is skipped, as is any negative sector id.
            if (sector == null || sector.Id < 0 || preparedSector == sector.Id)
                return;

            // Preparing only starts once a drone operator has requested it.
            if (!PrepRequested(sector))
                return;

            Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
            VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
            if (jump == null || drive == null)
                return;

            // Acts only while the jump is idle or waiting with the exit vector set, never in the
            // middle of a jump.
            if (jump.ActiveState is not Gameplay.Ship.VoidJump.VoidJumpInactive && jump.ActiveState is not Gameplay.Ship.VoidJump.VoidJumpExitVectorSet)
                return;

            if (!drive.IsPowered)
            {
                // Step ignores repeats, so this notification appears once, not every second.
                Step("waiting for the void drive to be powered", true);
                return;
            }

            if (!drive.IsFullyCharged)
            {
                bool charging = false;

                // Starts every engine that is not charging. The charge call is given a
                // PhotonMessageInfo naming the local player as sender.
                for (int i = 0; i < drive.EngineChargingStates.Length; i++)
                {
                    if (!drive.EngineChargingStates[i])
                    {
                        drive.SetEngineCharging(i, true, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, drive.photonView));
                        charging = true;
                    }
                }

                // Returns on each pass until the drive reports fully charged; the exit vector is
                // only touched after that.
                Step("charging the void drive", charging);
                return;
            }

            // The exit vector is set only if it is not already set; the chat notice also needs the
            // HiveMindChat option.
            if (!jump.IsExitVectorSet())
            {
                jump.ExitVectorSet(true);

                Step("void drive charged, escape vector set", false);

                if (Plugin.HiveMindChat.Value)
                    Messaging.Notification($"Void Hive Mind: void drive charged and escape vector set. Drone operators: press {Plugin.RemoteJumpKey.Value} twice to jump.", false);
            }

            // Reached whether the vector was just set or already set, so the HostTick check on
            // preparedSector stops all later passes in this sector.
            preparedSector = sector.Id;
        }

        /// <summary>
        /// Room-shared so the host's prep routine sees the operator's request.
        /// </summary>
        private const string PrepKey = "VoidDrones.JumpPrep";

        /// <summary>
        /// A request counts only if its stored id equals the current sector's id, so a request left
        /// from an earlier sector is ignored.
        /// </summary>
        public static bool PrepRequested(GameSessionSector sector)
            => sector != null
            && PhotonNetwork.InRoom
            && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PrepKey, out object value)
            && value is int id
            && id == sector.Id;

        /// <summary>
        /// Any client may write this; it replaces whatever request was stored before.
        /// </summary>
        private static void RequestPrep(GameSessionSector sector)
        {
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [PrepKey] = sector.Id });

            Plugin.Log.LogInfo($"Void jump prep requested from a drone controller (sector {sector.Id})");
        }

        // ------------------------------------------------------------------
        // Client side: the operator's keypress
        // ------------------------------------------------------------------

        // Cached: checked at most twice a second.
        private static float nextOfferCheck;
        /// <summary>
        /// Recomputed by RefreshPrep at most every 0.5 s of unscaled time.
        /// </summary>
        private static bool offer, underway;

        /// <summary>
        /// True when the operator should be offered to request preparation: the
        /// option is on, the hive mind is aboard, the jump is not already ready,
        /// nothing has been requested yet and a jump-step mission is active.
        /// The request itself is made with the remote jump key.
        /// </summary>
        public static bool PrepOffer { get { RefreshPrep(); return offer; } }

        /// <summary>True while the prep request is out.</summary>
        public static bool PrepUnderway { get { RefreshPrep(); return underway; } }

        private static void RefreshPrep()
        {
            if (Time.unscaledTime < nextOfferCheck)
                return;
            nextOfferCheck = Time.unscaledTime + 0.5f;

            // Both are cleared first, so every early return below leaves them false.
            offer = underway = false;

            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            GameSessionSector sector = ship != null ? ship.Sector : null;

            Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship != null ? ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>() : null;

            // Prep is neither offered nor shown as underway if the option is off, no powered drone
            // is aboard, a jump is running, or the jump is already ready.
            if (!Plugin.AutopilotPrepareJump.Value || sector == null || sector.Id < 0 || jump == null || !HiveMindAboard(ship) || (jump.ActiveState is not Gameplay.Ship.VoidJump.VoidJumpInactive && jump.ActiveState is not Gameplay.Ship.VoidJump.VoidJumpExitVectorSet) || JumpReady)
                return;

            // A request already out for this sector means the request is not offered again.
            if (PrepRequested(sector))
            {
                underway = true;
                return;
            }

            if (JumpStepsActive())
                offer = true;
        }

        /// <summary>
        /// True when any active mission has an in-progress charge-drive, pull-levers or
        /// set-exit-vector behaviour.
        /// </summary>
        private static bool JumpStepsActive()
        {
            List<Mission> missions = CG.Game.Missions.MissionManager.Instance?.ActiveMissions;
            if (missions == null)
                return false;

            foreach (Mission mission in missions)
            {
                foreach (MissionBehaviourState state in mission.BehaviourStates)
                {
                    if (state.Phase == MissionPhase.InProgress
                        && state.Behaviour is ChargeVoidDrive or PullEngineLevers or SetExitVector)
                        return true;
                }
            }

            return false;
        }

        // ------------------------------------------------------------------

        private static void Step(string text, bool notify)
        {
            // Only a change from the last text is logged, so a step repeated by HostTick each
            // second is reported once. A step is reported again if a different one came in
            // between.
            if (text == lastStep)
                return;

            lastStep = text;

            Plugin.Log.LogInfo($"Void Hive Mind jump prep: {text}");

            if (notify)
                Messaging.Notification($"Void Hive Mind: {text}", false);
        }

        // ------------------------------------------------------------------
        // The operator's side - one key, twice (the first press arms)
        // ------------------------------------------------------------------

        /// <summary>The first press arms; a second within 3 s pulls.</summary>
        public static bool Armed => Time.unscaledTime <= armedUntil;
        /// <summary>
        /// End of the arming window, in unscaled time.
        /// </summary>
        private static float armedUntil;
        /// <summary>
        /// Host-side throttle on pulls, in scaled time, shared by all senders.
        /// </summary>
        private static float nextPullAllowed;
        /// <summary>
        /// Client-side throttle: after a pull request, further ones are held back for 6 s.
        /// </summary>
        private static float nextLocalRequest;

        // Polled at a reduced rate, since it is asked every frame.
        private static float nextReadyCheck;
        /// <summary>
        /// JumpReady needs the exit vector set, a fully charged drive, a powered helm and a powered
        /// drone aboard; the result is cached for 0.5 s.
        /// </summary>
        private static bool ready;
        public static bool JumpReady
        {
            get
            {
                if (Time.unscaledTime >= nextReadyCheck)
                {
                    nextReadyCheck = Time.unscaledTime + 0.5f;

                    PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
                    Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship != null ? ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>() : null;
                    VoidDriveModule drive = ship != null ? ship.GetModule<VoidDriveModule>() : null;

                    ready = jump != null && jump.ActiveState is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet
                        && drive != null && drive.IsFullyCharged
                        && HelmPowered(ship)
                        && HiveMindAboard(ship);
                }

                return ready;
            }
        }

        private static bool HelmPowered(PlayerControlledShip ship)
        {
            Helm helm = ship.GetModule<Helm>();
            return helm != null && helm.IsPowered;
        }

        /// <summary>Any powered-on drone aboard.</summary>
        private static bool HiveMindAboard(PlayerControlledShip ship)
            => DroneAutopilot.AnyPoweredOn(ship);

        /// <summary>
        /// int.MinValue matches no real sector id, so no sector counts as prepared until HostTick
        /// finishes one.
        /// </summary>
        private static int preparedSector = int.MinValue;

        public static void SeatedUpdate()
        {
            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            if (ship == null || !HiveMindAboard(ship))
                return;

            Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>();
            // A looser test than JumpReady: only the exit-vector state. HostPull checks again on
            // the host.
            bool jumpReady = jump != null && jump.ActiveState is Gameplay.Ship.VoidJump.VoidJumpExitVectorSet;

            Keyboard keyboard = Keyboard.current;
            if (Plugin.InputBlocked || keyboard == null || !keyboard[Plugin.RemoteJumpKey.Value].wasPressedThisFrame)
                return;

            // Preparation first: while it is offered, the key requests it;
            // once the jump is ready, the key pulls the lever.
            if (PrepOffer && ship.Sector != null)
            {
                RequestPrep(ship.Sector);
                // The next PrepOffer or PrepUnderway read recomputes immediately instead of
                // waiting out the 0.5 s cache.
                nextOfferCheck = 0f; // the key answers instantly
                AutopilotVoice.PlayEffect("menuselect");
                return;
            }

            if (!jumpReady)
                return;

            // Two deliberate presses - no jumping by accident.
            if (Time.unscaledTime > armedUntil)
            {
                // Example: a press at t=10 arms until 13. A press at 12 passes and disarms, while
                // a press at 14 only arms again.
                armedUntil = Time.unscaledTime + 3f;
                return;
            }
            armedUntil = 0f;

            if (Time.unscaledTime < nextLocalRequest)
                return;
            nextLocalRequest = Time.unscaledTime + 6f;

            // The host pulls locally; any other client sends the request to the master client
            // alone.
            if (PhotonNetwork.IsMasterClient)
                PullJumpLever(ship, PhotonNetwork.LocalPlayer);
            else
            {
                VoidManager.ModMessages.ModMessage.Send(
                    "VoidDrones",
                    VoidManager.ModMessages.ModMessage.GetIdentifier(typeof(RemoteJumpMessage)),
                    PhotonNetwork.MasterClient,
                    new object[0],
                    true);
            }
        }

        /// <summary>
        /// Host side - the drone pilot's request, validated against the live game:
        /// the hive mind is aboard and a jump is actually waiting. One request is
        /// enough to pull - the double press already happened at the pilot's end.
        /// </summary>
        internal static void HostPull(Player sender)
        {
            PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            Gameplay.Ship.VoidJump.VoidJumpSystem jump = ship != null ? ship.GetComponent<Gameplay.Ship.VoidJump.VoidJumpSystem>() : null;

            // The request is checked again here because the sender judged readiness from its own,
            // possibly older, view.
            if (ship == null || jump == null || jump.ActiveState is not Gameplay.Ship.VoidJump.VoidJumpExitVectorSet || !HiveMindAboard(ship))
            {
                Plugin.Log.LogInfo($"Remote void jump from {sender?.NickName} refused (state {jump?.ActiveState?.GetType().Name ?? "?"})");
                return;
            }

            // One pull per 6 s at most, whoever sends the request.
            if (Time.time < nextPullAllowed)
                return;
            nextPullAllowed = Time.time + 6f;

            PullJumpLever(ship, sender);
        }

        private static void PullJumpLever(PlayerControlledShip ship, Player by)
        {
            VoidDriveModule drive = ship.GetModule<VoidDriveModule>();
            if (drive == null)
                return;

            try
            {
                // Calls the drive's OnJumpLeverPulled through Harmony's Traverse by name; any
                // exception is caught and its innermost message logged.
                Traverse.Create(drive).Method("OnJumpLeverPulled").GetValue();

                Plugin.Log.LogInfo($"Void jump lever pulled remotely from a drone controller ({by?.NickName})");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Remote void jump failed: {ex.GetBaseException().Message}");
            }
        }
    }

    public class RemoteJumpMessage : VoidManager.ModMessages.ModMessage
    {
        public override void Handle(object[] arguments, Player sender)
        {
            // The message is only acted on by the master client; any other receiver ignores it.
            if (PhotonNetwork.IsMasterClient)
                HiveMindJump.HostPull(sender);
        }
    }
}
