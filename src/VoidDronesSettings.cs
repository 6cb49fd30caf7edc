/*
 * Builds a tabbed IMGUI settings page on VoidManager's ModSettingsMenu. Draw runs on every GUI
 * pass. It first checks for a pending key rebind, then clears Drawn, draws the tab buttons, and
 * lets the selected tab method draw its widgets. Each widget adds its config entry to Drawn, so
 * the reset button at the bottom acts only on the options drawn in that pass. A single static
 * rebinding entry links KeyButton, which starts a key capture, to CatchRebind, which finishes it
 * on a later pass. OnClose and the reset button both cancel a pending capture.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using VoidManager.CustomGUI;
using VoidManager.Utilities;
using VoidDrones.Content;


namespace VoidDrones
{
    // The in-game settings page. Every option writes straight into the plugin's BepInEx config, which is saved
    // when the page closes.
    internal class VoidDronesSettings : ModSettingsMenu
    {
        /// <summary>
        /// Indexed by tab. Draw's switch sends 0, 1 and 2 to General, Flight and Display, and any
        /// other index to HiveMind, so a new tab needs both a label here and a case there.
        /// </summary>
        private static readonly string[] Tabs = { "General", "Flight & camera", "Display", "Void Hive Mind" };

        // Reset for the open tab walks over what was drawn, so nobody has to remember which option belongs where.
        private static readonly List<ConfigEntryBase> Drawn = new List<ConfigEntryBase>();
        /// <summary>
        /// Index of the selected tab, starting at 0 (General). It is per instance, while Drawn and
        /// rebinding are static and shared.
        /// </summary>
        private int tab;

        public override string Name() => "Void Drones";

        /// <summary>
        /// Ends any key capture still waiting, so reopening the page doesn't silently bind the next
        /// key pressed.
        /// </summary>
        public override void OnClose()
        {
            rebinding = null;
            Plugin.Instance.Config.Save();
        }

        /// <summary>
        /// CatchRebind runs before any widget is drawn, so a key pressed this frame is taken before
        /// the buttons are laid out. Drawn is emptied so that it holds only what this pass draws.
        /// </summary>
        public override void Draw()
        {
            CatchRebind();
            Drawn.Clear();

            GUILayout.BeginHorizontal();
            for (int i = 0; i < Tabs.Length; i++)
            {
                // A toggle drawn as a button returns true for the selected tab unless it is
                // clicked off. Clicking the selected tab again therefore leaves tab unchanged, and
                // clicking another tab moves tab to that tab.
                if (GUILayout.Toggle(tab == i, Tabs[i], GUI.skin.button))
                    tab = i;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(8);

            switch (tab)
            {
                case 0: General(); break;
                case 1: Flight(); break;
                case 2: Display(); break;
                default: HiveMind(); break;
            }

            GUILayout.Space(10);
            // Resets only entries added to Drawn in this pass, which includes key bindings. The
            // unlock toggle in General and the hint seen flags are not added to Drawn, so they are
            // never reset here.
            if (GUILayout.Button("Reset this tab to defaults (" + Tabs[tab] + ")"))
            {
                foreach (ConfigEntryBase setting in Drawn)
                    setting.BoxedValue = setting.DefaultValue;
                // Any pending capture is dropped, since the key being captured may just have been
                // reset to its default.
                rebinding = null;
            }
        }

        // ---------------------------------------------------------------- Control rebinding

        private static ConfigEntry<Key> rebinding;

        /// <summary>
        /// While an entry is waiting, the first key in allKeys order that was pressed this frame
        /// becomes its value. Escape instead ends the wait and leaves the value unchanged. Nothing
        /// happens when there is no keyboard device.
        /// </summary>
        private static void CatchRebind()
        {
            if (rebinding == null || Keyboard.current == null)
                return;
            foreach (KeyControl key in Keyboard.current.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame)
                    continue;
                if (key.keyCode != Key.Escape)
                    rebinding.Value = key.keyCode;
                // Capture ends after one key either way, so other keys pressed in the same frame
                // are ignored.
                rebinding = null;
                return;
            }
        }

        /// <summary>
        /// A click starts capture for this entry, or cancels it if this entry is already waiting.
        /// Starting capture on another entry replaces the one waiting, because rebinding holds only
        /// one entry.
        /// </summary>
        private static void KeyButton(string label, ConfigEntry<Key> entry)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(420));
            bool waiting = rebinding == entry;
            if (GUILayout.Button(waiting ? "Press a key... (Esc cancels)" : entry.Value.ToString(), GUILayout.MinWidth(160)))
                rebinding = waiting ? null : entry;
            GUILayout.EndHorizontal();
        }

        // ---------------------------------------------------------------- Tabs

        private static void General()
        {
            Header("Unlocks");
            // Outside a Photon room the local game counts as host. Inside a room only the master
            // client may change the host options.
            bool host = !Photon.Pun.PhotonNetwork.InRoom || Photon.Pun.PhotonNetwork.IsMasterClient;
            // Controls drawn while GUI.enabled is false are greyed out and ignore input until it
            // is set back to true.
            GUI.enabled = host;
            bool unlockAll = GUILayout.Toggle(Plugin.UnlockAll.Value,
                " Unlock every Void Drones item from the start of a run (the host's setting, for everyone)");
            GUI.enabled = true;
            // The entry isn't written here. A change is passed as "on" or "off" to
            // DroneUnlocks.Command and the returned text is echoed. The toggle keeps showing
            // Plugin.UnlockAll.Value.
            if (host && unlockAll != Plugin.UnlockAll.Value)
                Messaging.Echo("Void Drones: " + DroneUnlocks.Command(unlockAll ? "on" : "off"), true);
            // Clients see the session's state from DroneUnlocks.Active, not their own stored
            // setting.
            if (!host)
                GUILayout.Label("Set by the host: " + (DroneUnlocks.Active ? "ON" : "OFF") + " in this session.");

            Header("Missions (the host's settings)");
            // Non-hosts see their stored mission values but cannot change them.
            GUI.enabled = host;
            Toggle("Recon Sweep side mission", Plugin.ReconEnabled);
            Slider("Recon Sweep chance per mission sector", Plugin.ReconChance, 0f, 1f, "0%");
            Toggle("HOLLOW Carrier encounters", Plugin.CarrierEnabled);
            Slider("HOLLOW Carrier chance per mission sector", Plugin.CarrierChance, 0f, 1f, "0%");
            GUI.enabled = true;
            if (!host)
                GUILayout.Label("Only the host's mission settings count in this session.");

            Header("Help");
            Toggle("Show first-use tips", Plugin.HintsEnabled);
            // Clearing all three seen flags lets each first-use tip show again. HintsEnabled
            // itself is left as it is.
            if (GUILayout.Button("Show the tips again"))
                Plugin.HintSeenFlight.Value = Plugin.HintSeenHiveMind.Value = Plugin.HintSeenController.Value = false;

            Header("Audio");
            Slider("Drone engine volume", Plugin.EngineVolume, 0f, 2f, "0.00");
            Toggle("Hear the battle from the drone while flying", Plugin.ListenFromDrone);
            Toggle("Voice lines (Hive Mind, controllers, autopilot on / off)", Plugin.AutopilotVoiceLines);
            Slider("Voice line volume", Plugin.AutopilotVoiceVolume, 0f, 2f, "0.00");
            Slider("Sound effects volume (menu, launch, recall, mine lock)", Plugin.EffectsVolume, 0f, 2f, "0.00");
        }

        private static void Flight()
        {
            Header("Controls");
            Slider("Mouse sensitivity", Plugin.MouseSensitivity, 0.02f, 0.3f, "0.000");
            Toggle("Invert mouse Y", Plugin.InvertMouseY);

            Header("Camera");
            Toggle("Start in first person", Plugin.FirstPersonDefault);
            Slider("First person: camera behind the muzzle (m)", Plugin.FirstPersonBack, 0f, 15f, "0.0");
            Slider("First person: fish-eye", Plugin.Fisheye, 0f, 0.4f, "0.00");
            Slider("First person: vignette", Plugin.FirstPersonVignette, 0f, 0.6f, "0.00");
            Slider("Chase camera distance (m)", Plugin.CameraDistance, 10f, 60f, "0");
            Slider("Chase camera height (m)", Plugin.CameraHeight, 0f, 20f, "0.0");
            Slider("Crosshair distance, third person (m)", Plugin.CrosshairDistance, 0f, 1500f, "0");
            Slider("HUD lag behind turns", Plugin.ReticleLag, 0f, 2f, "0.00");

            Header("Keys (click, then press the new key)");
            KeyButton("Launch / recall the drone", Plugin.LaunchKey);
            KeyButton("Forward", Plugin.KeyForward);
            KeyButton("Back", Plugin.KeyBack);
            KeyButton("Left", Plugin.KeyLeft);
            KeyButton("Right", Plugin.KeyRight);
            KeyButton("Up", Plugin.KeyUp);
            KeyButton("Down", Plugin.KeyDown);
            KeyButton("Roll left", Plugin.KeyRollLeft);
            KeyButton("Roll right", Plugin.KeyRollRight);
            KeyButton("Boost", Plugin.KeyBoost);
            KeyButton("Drop a mine", Plugin.MineDropKey);
            KeyButton("Chase / first-person camera", Plugin.CameraToggleKey);
            KeyButton("Rear view (hold)", Plugin.RearViewKey);
            KeyButton("Spot what the drone looks at", Plugin.SpotKey);
            KeyButton("Call the Void Hive Mind to your drone", Plugin.CallKey);
            KeyButton("Void jump prep / jump", Plugin.RemoteJumpKey);
        }

        private static void Display()
        {
            Header("Drone");
            Toggle("Fighter-style first-person HUD", Plugin.CockpitHud);
            Toggle("Damage sparks and smoke", Plugin.DamageEffects);
            Toggle("Launch and recall sequence (the host's setting)", Plugin.LaunchSequence);

            Header("Controller");
            Toggle("Spinning drone preview in the menu", Plugin.MenuPreview);
            Toggle("Mirror the menu on the controller's monitor", Plugin.ControllerMonitor);
            Toggle("Hide the turret HUD while no drone is out", Plugin.HideHudWithoutDrone);
            Slider("Menu screen static", Plugin.MenuStatic, 0f, 0.3f, "0.00");
        }

        private static void HiveMind()
        {
            GUILayout.Label("These matter on the host's game (it flies the ship).");

            Toggle("Post its routine updates in chat (task, focus, boosts)", Plugin.HiveMindChat);
            Toggle("Detailed autopilot log (for testers)", Plugin.VerboseAutopilotLog);

            Header("Flying");
            Slider("Cruising speed (share of top speed)", Plugin.AutopilotSpeed, 0.2f, 1f, "0.00");
            Toggle("Use the thruster boost (catch up, dodge big attacks)", Plugin.AutopilotUseBoost);
            Toggle("Full pilot skill tree while flying (every Pilot perk maxed)", Plugin.HiveMindPilotPerks);
            Toggle("Charge the void drive and set the escape vector when the sector is done", Plugin.AutopilotPrepareJump);
            Slider("Obstacle clearance (m)", Plugin.AutopilotAvoidRadius, 20f, 150f, "0");
            Slider("Steer around enemy ships within (m)", Plugin.AutopilotAvoidEnemyRange, 0f, 300f, "0");
            Slider("Steer around mines and small objects within (m)", Plugin.AutopilotAvoidSmallRange, 0f, 400f, "0");

            Header("Tasks");
            Slider("Collect loot within (m)", Plugin.AutopilotLootRange, 0f, 3000f, "0");
            Slider("Explore unscanned objects within (m)", Plugin.AutopilotExploreRange, 0f, 5000f, "0");
            Slider("EVA parking distance (m)", Plugin.AutopilotEvaParkDistance, 30f, 300f, "0");
            Slider("EVA parking clearance from the structure (m)", Plugin.AutopilotEvaClearance, 15f, 150f, "0");
            Slider("EVA parking height above the objective (m)", Plugin.AutopilotEvaParkHeight, 0f, 200f, "0");
            // Whole-number slider: 0 to 4 locks.
            IntSlider("Target locks", Plugin.AutopilotLockCount, 0, 4);

            Header("Loot");
            // With format "0.0x", a value of 1.5 shows as "1.5x". Slider handles the x suffix.
            Slider("Void Hive Mind drop chance (vs the Auto-Mechanic)", Plugin.HiveMindDropChance, 1f, 3f, "0.0x",
                "takes effect for loot generated from now on");
        }

        // ---------------------------------------------------------------- Widgets

        private static void Header(string text)
        {
            GUILayout.Space(6);
            GUILayout.Label("<b>" + text + "</b>");
        }

        /// <summary>
        /// The entry is written only on a real change, so redrawing every pass doesn't assign it
        /// again.
        /// </summary>
        private static void Toggle(string label, ConfigEntry<bool> entry)
        {
            Drawn.Add(entry);
            bool v = GUILayout.Toggle(entry.Value, " " + label);
            if (v != entry.Value)
                entry.Value = v;
        }

        private static void Slider(string label, ConfigEntry<float> entry, float min, float max, string format, string note = null)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            // Every "x" is removed from format before formatting, and one "x" is appended when
            // format ends with x, so 2 with "0.0x" shows "2.0x". A format such as "0%" scales the
            // value, so 0.25 shows as 25%.
            GUILayout.Label(label + ": " + entry.Value.ToString(format.Replace("x", "")) + (format.EndsWith("x") ? "x" : ""), GUILayout.Width(420));
            float v = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160));
            // Reset replaces this pass's slider result with the entry's default, cast to float.
            if (GUILayout.Button("Reset", GUILayout.Width(60)))
                v = (float)entry.DefaultValue;
            GUILayout.EndHorizontal();
            if (note != null)
                GUILayout.Label("<size=11>" + note + "</size>");
            // The small tolerance keeps a slider redrawn at the stored value from writing the
            // entry. Only a real move or a reset changes it.
            if (Mathf.Abs(v - entry.Value) > 0.00001f)
                entry.Value = v;
        }

        private static void IntSlider(string label, ConfigEntry<int> entry, int min, int max)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{label}: {entry.Value}", GUILayout.Width(420));
            // Slider output is rounded to the nearest integer. With the range 0 to 4, a handle at
            // 2.6 stores 3.
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160)));
            if (GUILayout.Button("Reset", GUILayout.Width(60)))
                v = (int)entry.DefaultValue;
            GUILayout.EndHorizontal();
            if (v != entry.Value)
                entry.Value = v;
        }
    }
}
