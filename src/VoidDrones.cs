/*
 * Draws the mod's settings window with Unity's immediate-mode GUI and registers the mod with
 * VoidManager. Each Draw pass first finishes any pending key rebind, clears the list of drawn
 * entries, then draws the tab bar and the open tab's controls. The toggle, slider and key helpers
 * each add their config entry to that list, so the reset button at the bottom restores exactly the
 * entries shown on that tab. Rebind state sits in a static field shared by the key buttons and the
 * keyboard check, and closing the menu drops it and saves the config. The plugin class tells
 * VoidManager the mod works in every multiplayer setup.
 */
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using VoidDrones.Content;
using VoidManager;
using VoidManager.CustomGUI;
using VoidManager.MPModChecks;

namespace VoidDrones
{
    internal class VoidDronesSettings : ModSettingsMenu
    {
        public override string Name() => "Void Drones";

        /// <summary>
        /// Index into Tabs: 0 General, 1 Flight, 2 Display, and any other value falls to the Void
        /// Hive Mind tab.
        /// </summary>
        private int tab;
        /// <summary>
        /// Entry waiting for a new key, or null when no rebind is running; being static, it must be
        /// cleared on close and on reset so a later key press is not captured into a stale entry.
        /// </summary>
        private static ConfigEntry<Key> rebinding;
        private static readonly string[] Tabs = { "General", "Flight & camera", "Display", "Void Hive Mind" };
        /// <summary>
        /// Cleared at the start of every Draw, so it only ever holds the entries of the tab drawn
        /// in the current pass.
        /// </summary>
        private static readonly System.Collections.Generic.List<ConfigEntryBase> Drawn = new System.Collections.Generic.List<ConfigEntryBase>();

        public override void OnClose()
        {
            // Without this, reopening the menu would still treat the next key press as a rebind
            // for the old entry.
            rebinding = null;
            Plugin.Instance.Config.Save();
        }

        public override void Draw()
        {
            // A key press ends a rebind, read straight off the keyboard device.
            CatchRebind();
            Drawn.Clear();

            GUILayout.BeginHorizontal();
            // The toggle for the open tab returns true and keeps tab unchanged; clicking another
            // tab switches to it, and clicking the open tab again returns false, which also leaves
            // tab unchanged.
            for (int i = 0; i < Tabs.Length; i++)
                if (GUILayout.Toggle(tab == i, Tabs[i], GUI.skin.button)) tab = i;
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            switch (tab)
            {
                case 0: General(); break;
                case 1: Flight(); break;
                case 2: Display(); break;
                default: HiveMind(); break;
            }

            GUILayout.Space(10f);
            // Resets only the entries drawn on the open tab.
            if (GUILayout.Button("Reset this tab to defaults (" + Tabs[tab] + ")"))
            {
                // BoxedValue lets one loop reset bool, float, int and Key entries alike; the
                // unlock setting is never added to Drawn, so a tab reset does not touch it.
                foreach (var entry in Drawn)
                    entry.BoxedValue = entry.DefaultValue;
                // A rebind in progress is cancelled as well, since its entry may just have been
                // reset.
                rebinding = null;
            }
        }

        /// <summary>
        /// Scans every key on the current keyboard device and acts on the first one pressed this
        /// frame; with no rebind pending or no keyboard device it does nothing.
        /// </summary>
        private static void CatchRebind()
        {
            if (rebinding == null || Keyboard.current == null) return;
            foreach (var key in Keyboard.current.allKeys)
            {
                if (key == null || !key.wasPressedThisFrame) continue;
                // Escape cancels the rebind and keeps the old key; any other key is stored in the
                // entry.
                if (key.keyCode != Key.Escape) rebinding.Value = key.keyCode;
                rebinding = null;
                return;
            }
        }

        /// <summary>
        /// Clicking the button starts a rebind for this entry, clicking it again cancels, and
        /// clicking another key's button moves the rebind to that entry.
        /// </summary>
        private static void KeyButton(string label, ConfigEntry<Key> entry)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(420f));
            string shown = rebinding == entry ? "Press a key... (Esc cancels)" : entry.Value.ToString();
            if (GUILayout.Button(shown, GUILayout.MinWidth(160f)))
                rebinding = rebinding == entry ? null : entry;
            GUILayout.EndHorizontal();
        }

        private static void General()
        {
            Header("Unlocks");
            // Only the host, or a player outside any room, can change this; others see the toggle
            // greyed out and a label with the session's current state.
            bool canSet = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            GUI.enabled = canSet;
            bool unlockAll = GUILayout.Toggle(Plugin.UnlockAll.Value,
                " Unlock every Void Drones item from the start of a run (the host's setting, for everyone)");
            GUI.enabled = true;
            // The entry is not set here; the change goes through DroneUnlocks.Command with "on" or
            // "off", and the text it returns is echoed.
            if (canSet && unlockAll != Plugin.UnlockAll.Value)
                VoidManager.Utilities.Messaging.Echo(
                    "Void Drones: " + DroneUnlocks.Command(unlockAll ? "on" : "off"), true);
            if (!canSet)
                GUILayout.Label("Set by the host: " + (DroneUnlocks.Active ? "ON" : "OFF") + " in this session.");

            Header("Help");
            Toggle("Show first-use tips", Plugin.HintsEnabled);
            if (GUILayout.Button("Show the tips again"))
                Plugin.HintSeenController.Value = Plugin.HintSeenFlight.Value = Plugin.HintSeenHiveMind.Value = false;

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
            IntSlider("Target locks", Plugin.AutopilotLockCount, 0, 4);
            Header("Loot");
            Slider("Void Hive Mind drop chance (vs the Auto-Mechanic)", Plugin.HiveMindDropChance, 1f, 3f, "0.0x",
                "takes effect for loot generated from now on");
        }

        private static void Header(string text)
        {
            GUILayout.Space(6f);
            GUILayout.Label("<b>" + text + "</b>");
        }

        private static void Toggle(string label, ConfigEntry<bool> entry)
        {
            Drawn.Add(entry);
            bool current = GUILayout.Toggle(entry.Value, " " + label);
            // Writing only on a real change keeps the entry's change handling from running on
            // every GUI pass.
            if (current != entry.Value) entry.Value = current;
        }

        private static void Slider(string label, ConfigEntry<float> entry, float min, float max, string format,
            string note = null)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            // A trailing x in the format is removed before formatting and appended as a suffix, so
            // "0.0x" with a value of 1.5 shows as "1.5x".
            GUILayout.Label(label + ": " + entry.Value.ToString(format.Replace("x", "")) + (format.EndsWith("x") ? "x" : ""),
                GUILayout.Width(420f));
            float value = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160f));
            // Reset feeds the default into value, so it goes through the same change check below
            // as a slider move does.
            if (GUILayout.Button("Reset", GUILayout.Width(60f))) value = (float)entry.DefaultValue;
            GUILayout.EndHorizontal();
            if (note != null) GUILayout.Label("<size=11>" + note + "</size>");
            // The small tolerance keeps float noise from the slider from rewriting the entry on
            // every pass.
            if (Mathf.Abs(value - entry.Value) > 0.00001f) entry.Value = value;
        }

        private static void IntSlider(string label, ConfigEntry<int> entry, int min, int max)
        {
            Drawn.Add(entry);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{label}: {entry.Value}", GUILayout.Width(420f));
            // The slider gives a float that is rounded to the nearest whole number, so 2.6 becomes
            // 3 within the 0 to 4 range used for target locks.
            int value = Mathf.RoundToInt(GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.MinWidth(160f)));
            if (GUILayout.Button("Reset", GUILayout.Width(60f))) value = (int)entry.DefaultValue;
            GUILayout.EndHorizontal();
            // Like the float slider, the entry is written only when the rounded value actually
            // differs.
            if (value != entry.Value) entry.Value = value;
        }
    }

    public class VoidManagerPlugin : VoidPlugin
    {
        public override MultiplayerType MPType => MultiplayerType.All;
        public override string Author => "NorteTra";
        public override string Description =>
            "Fly combat drones from a gunner seat, and let the Void Hive Mind fly the ship.";
    }
}
