/*
 * Shows each of three hints at most once across sessions. Show checks the global toggle and that
 * hint's seen flag, marks the flag and saves the config before displaying anything, then fills one
 * shared panel and sets an expiry 15 s ahead. The panel is built lazily on first use and starts
 * inactive. Its HintTimer component hides it at the expiry time or as soon as input is blocked. A
 * second Show while a hint is visible replaces the text and restarts the timer.
 */
using System;
using BepInEx.Bootstrap;
using CG;
using CG.Space;
using CG.Ship.Hull;
using CG.Ship.Modules;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using ResourceAssets;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using VoidManager.Utilities;
using TMPro;

namespace VoidDrones.Content
{
    // One-shot hint panels, each shown once. A small self-contained overlay
    // that times out on its own; the seen flag is saved straight away.
    internal static class FirstUseHints
    {
        private static GameObject root;
        private static TMP_Text text;
        /// <summary>
        /// Measured in unscaled time, so a paused or slowed game does not stretch the 15 s.
        /// </summary>
        private static float hideAt;

        public static void Show(Hint hint)
        {
            if (!Plugin.HintsEnabled.Value) return;
            // Any hint other than Controller or Flight uses the HiveMind flag, matching the
            // default branch in TextFor.
            var flag = hint == Hint.Controller ? Plugin.HintSeenController
                : hint == Hint.Flight ? Plugin.HintSeenFlight
                : Plugin.HintSeenHiveMind;
            if (flag.Value) return;
            // The flag is saved before the panel appears, so a hint counts as seen even if it is
            // hidden at once or the game quits.
            flag.Value = true;
            Plugin.Instance.Config.Save();

            // Create must run before text is used, since it assigns text.
            if (root == null) Create();
            text.text = TextFor(hint);
            hideAt = Time.unscaledTime + 15f;
            root.SetActive(true);
            Plugin.Log.LogInfo($"First-use hint shown: {hint}");
        }

        /// <summary>
        /// Key bindings are read from config each time a hint is shown, so rebinding before first
        /// use shows the current keys.
        /// </summary>
        private static string TextFor(Hint hint)
        {
            switch (hint)
            {
                case Hint.Controller:
                    return "<color=#EE7C1A><b>VOID DRONE CONTROLLER"
                        + "</b></color>\n"
                        + $"<b>[{Plugin.LaunchKey.Value}]</b> launch the drone, again to recall it\n"
                        + "<b>[1-8]</b> or click to pick a weapon, then leave the seat to install it\n"
                        + "Upgrade mods in the controller's mod rack improve the drone\n"
                        + "A lost or damaged drone needs a moment before the next launch";
                case Hint.Flight:
                    // The range line divides MaxRange by 1000 with one optional decimal, so 2500
                    // would read "2.5 km" and 3000 "3 km".
                    return "<color=#EE7C1A><b>FLYING A DRONE"
                        + "</b></color>\n"
                        + $"<b>[{Plugin.KeyForward.Value}{Plugin.KeyLeft.Value}{Plugin.KeyBack.Value}{Plugin.KeyRight.Value}]</b> move   "
                        + $"<b>[{Plugin.KeyUp.Value}/{Plugin.KeyDown.Value}]</b> up/down   "
                        + $"<b>[{Plugin.KeyRollLeft.Value}/{Plugin.KeyRollRight.Value}]</b> roll   mouse to steer\n"
                        + $"<b>[{Plugin.KeyBoost.Value}]</b> boost   "
                        + $"<b>[{Plugin.MineDropKey.Value}]</b> drop a mine   "
                        + $"<b>[{Plugin.CameraToggleKey.Value}]</b> camera   "
                        + $"<b>[{Plugin.RearViewKey.Value}]</b> (hold) rear view\n"
                        + $"<b>[{Plugin.SpotKey.Value}]</b> spot what you aim at   "
                        + $"<b>[{Plugin.CallKey.Value}]</b> call the Void Hive Mind to you\n"
                        + $"Stay within {DroneRelics.MaxRange / 1000f:0.#} km of the ship: the signal fades to static, then the drone is recalled";
                default:
                    return "<color=#EE7C1A><b>VOID HIVE MIND"
                        + "  <size=70%>(WORK IN PROGRESS)</size></b></color>\n"
                        + "Engage the helm's <b>cruise mode</b> to hand it the ship; any helm input takes it back\n"
                        + "Lever: <b>Objectives</b>, <b>Drones</b> or <b>Evasive</b> (retreat and repair)\n"
                        + $"When it's time to jump, drone pilots press <b>[{Plugin.RemoteJumpKey.Value}]</b> to have it prep the drive, then twice to jump\n"
                        + "Its screen shows what it's doing";
            }
        }

        private static void Create()
        {
            root = new GameObject("VoidDrones_FirstUseHint");
            UnityEngine.Object.DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 60 draws the hint above the drone name tags at 40.
            canvas.sortingOrder = 60;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by height only, so on a 1440-high screen everything is
            // 1440/1080, about 1.33 times the reference size.
            scaler.matchWidthOrHeight = 1f;

            var panel = new GameObject("Panel", typeof(RectTransform)).AddComponent<Image>();
            panel.rectTransform.SetParent(root.transform, false);
            // Anchored to the middle of the left edge, the panel sits 40 units in from the edge
            // and 80 units above centre.
            panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            panel.rectTransform.pivot = new Vector2(0f, 0.5f);
            panel.rectTransform.anchoredPosition = new Vector2(40f, 80f);
            panel.rectTransform.sizeDelta = new Vector2(760f, 210f);
            panel.color = new Color(0.02f, 0.04f, 0.06f, 0.85f);
            panel.raycastTarget = false;

            text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.rectTransform.SetParent(panel.rectTransform, false);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            // Insets the text 20 units from the panel's sides and 14 from its top and bottom.
            text.rectTransform.offsetMin = new Vector2(20f, 14f);
            text.rectTransform.offsetMax = new Vector2(-20f, -14f);
            text.fontSize = 22f;
            // Auto-sizing between 14 and 24 lets the longer Flight hint fit inside the fixed 760
            // by 210 panel.
            text.enableAutoSizing = true;
            text.fontSizeMin = 14f;
            text.fontSizeMax = 24f;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.color = new Color(0.88f, 0.94f, 1f, 1f);
            text.richText = true;
            text.raycastTarget = false;
            // Style runs before Font is read, and the default TMP font stays in place when Font is
            // null.
            DroneWeaponMenu.Style();
            if (DroneWeaponMenu.Font != null) text.font = DroneWeaponMenu.Font;

            root.AddComponent<HintTimer>();
            // Starting inactive keeps HintTimer's Update from running until Show activates the
            // root.
            root.SetActive(false);
        }

        private class HintTimer : MonoBehaviour
        {
            private void Update()
            {
                // Blocked input hides the hint immediately, and it does not come back, because its
                // flag is already set.
                if (Time.unscaledTime >= hideAt || Plugin.InputBlocked)
                    gameObject.SetActive(false);
            }
        }
    }
}
