/*
 * Shows a full-screen drone-link overlay with static, scanlines and status text. Each public call
 * sets a phase through Enter, which builds the persistent canvas on first use, tries to copy the
 * game's HUD font, shows the root and draws one frame at once. A Driver component on the root then
 * calls Animate every frame until the phase is Hidden. Animate derives static strength, text,
 * colour, fade and shake from the seconds spent in the current phase, and hides the overlay once
 * that phase's time runs out. All state is static and timed by unscaled time, so pausing or
 * slowing the game does not stall the overlay.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static VoidDrones.Plugin;

namespace VoidDrones.Content
{
    internal static class DroneLinkOverlay
    {
        static readonly Color LinkColour = new Color(0.30f, 0.90f, 1.00f);
        static readonly Color AlertColour = new Color(0.933f, 0.486f, 0.102f);
        static readonly Color LostColour = new Color(1.00f, 0.22f, 0.18f);

        static GameObject root;
        static RawImage noise, scanlines;
        static TMP_Text title, subtitle;
        static bool styled;

        enum Phase { Hidden, Establishing, Established, Recalling, Ended }
        static Phase phase = Phase.Hidden;
        static float phaseStart;
        /// <summary>
        /// A null reason in the Ended phase is an ordinary close ("SIGNAL CLOSED"); UpgradeToLost
        /// can later turn it into Destroyed.
        /// </summary>
        static LinkEvent? endReason;
        static int endBay;
        static string droneName = "";

        static float Elapsed => Time.unscaledTime - phaseStart;

        public static void Establishing() => Enter(Phase.Establishing);

        public static void Established(ControllerVariant variant)
        {
            // Tier counts from zero, so tier 0 reads "MK I", and tier 3 goes to Roman(4) and reads
            // "MK 4".
            droneName = variant != null
                ? $"{variant.Type.Label.ToUpperInvariant()} VOID DRONE  MK {Roman(variant.Tier + 1)}" : "VOID DRONE";
            // The launch sound plays only when entering from another phase; a repeated call just
            // restarts the phase timer.
            if (phase != Phase.Established) AutopilotVoice.PlayEffect("dronelaunch");
            Enter(Phase.Established);
        }

        public static void Recalling(LinkEvent reason)
        {
            if (phase != Phase.Recalling) AutopilotVoice.PlayEffect("dronerecall");
            endReason = reason;
            Enter(Phase.Recalling);
        }

        public static void Ended(LinkEvent? reason, int bayViewId)
        {
            // The bay id is kept so Animate can ask DroneCooldowns how long that bay is still
            // rebuilding.
            endReason = reason; endBay = bayViewId;
            Enter(Phase.Ended);
        }

        public static void UpgradeToLost()
        {
            // Only a plain close is upgraded. Resetting phaseStart replays the Ended animation
            // from its start with the longer lost-signal timings.
            if (phase == Phase.Ended && endReason == null)
            { endReason = LinkEvent.Destroyed; phaseStart = Time.unscaledTime; }
        }

        public static void CancelEstablishing() { if (phase == Phase.Establishing) Hide(); }

        public static void Hide()
        {
            phase = Phase.Hidden;
            if (root != null) root.SetActive(false);
        }

        // ---- Animation -------------------------------------------------------------------------

        static void Enter(Phase next)
        {
            // When the link overlay is disabled, the phase and timer are left unchanged and
            // nothing is shown.
            if (!DroneLink.Enabled) return;
            if (root == null) Create();
            // Style runs after Create because it writes fonts onto the title and subtitle that
            // Create makes.
            Style();
            phase = next; phaseStart = Time.unscaledTime;
            root.SetActive(true);
            // Drawing at once stops the previous phase's text from showing for a frame.
            Animate();
        }

        static void Animate()
        {
            float t = Elapsed;
            float murk = 0;                 // how much static covers the picture
            Color tint = LinkColour;
            string text = "", sub = "";
            float textAlpha = 1;
            Vector2 shake = Vector2.zero;

            switch (phase)
            {
                case Phase.Establishing:
                    // Static thickens over the launch delay. With a delay of 2 s and t = 1, the
                    // factor is 0.5 and murk is 0.5. Max(0.1) avoids dividing by zero.
                    murk = Mathf.Lerp(0.15f, 0.85f, Mathf.Clamp01(t / Mathf.Max(0.1f, DroneLink.LaunchDelay)));
                    // One to three dots cycle every quarter second. At t = 0.3, (int)1.2 % 3 = 1,
                    // which gives two dots.
                    text = "ESTABLISHING LINK" + new string('.', 1 + (int)(t * 4f) % 3);
                    // If Established never arrives, the overlay gives up 3 s after the launch
                    // delay.
                    if (t > DroneLink.LaunchDelay + 3f) { Hide(); return; }
                    break;

                case Phase.Established:
                    murk = Mathf.Lerp(0.85f, 0f, Mathf.Clamp01(t / 0.45f));
                    text = "LINK ESTABLISHED";
                    sub = droneName;
                    // The text stays solid until 0.8 s and fades to nothing at 1.2 s, the moment
                    // the phase hides.
                    textAlpha = 1 - Mathf.Clamp01((t - 0.8f) / 0.4f);
                    if (t > 1.2f) { Hide(); return; }
                    break;

                case Phase.Recalling:
                    text = endReason == LinkEvent.VoidJump ? "EMERGENCY RECALL"
                         : endReason == LinkEvent.OutOfRange ? "SIGNAL FAILING" : "RECALLING";
                    text += new string('.', 1 + (int)(t * 4f) % 3);
                    tint = endReason == LinkEvent.Recall ? LinkColour : AlertColour;
                    // Out of range holds steady heavy static. Other reasons ramp from 0 to 0.3
                    // over half a second and then stay there, since Lerp clamps its factor.
                    murk = endReason == LinkEvent.OutOfRange ? 0.6f : Mathf.Lerp(0f, 0.3f, t / 0.5f);
                    if (t > 3f) { Hide(); return; }
                    break;

                case Phase.Ended:
                {
                    float hold, fade, total;
                    if (endReason == LinkEvent.Destroyed || endReason == LinkEvent.OutOfRange)
                    {
                        hold = 0.5f; fade = 0.8f; total = 1.7f;
                        tint = LostColour; text = "SIGNAL LOST";
                        sub = endReason == LinkEvent.Destroyed ? "DRONE DESTROYED" : "OUT OF RANGE";
                        // The shake lasts only while the static is still clearing, with up to 6
                        // units of offset.
                        if (t < hold + fade) shake = UnityEngine.Random.insideUnitCircle * 6f;
                    }
                    else if (endReason == LinkEvent.VoidJump)
                    { hold = 0.15f; fade = 0.8f; total = 1.5f; tint = AlertColour; text = "EMERGENCY RECALL"; sub = "VOID JUMP"; }
                    else
                    { hold = 0.1f; fade = 0.6f; total = 1.1f; text = "SIGNAL CLOSED"; }

                    // A rebuilding countdown lengthens the phase by 0.6 s. For a destroyed drone,
                    // total goes from 1.7 to 2.3 s.
                    float left = DroneCooldowns.Remaining(endBay);
                    if (left > 0)
                    {
                        string line = $"<size=70%><color=#{ColorUtility.ToHtmlStringRGB(AlertColour)}>"
                                    + $"{(endReason == LinkEvent.Destroyed ? "" : "DRONE DAMAGED - ")}REBUILDING  {left:0} s</color></size>";
                        sub = string.IsNullOrEmpty(sub) ? line : sub + "\n" + line;
                        total += 0.6f;
                    }

                    // The screen is full static for the hold time, then clears linearly over the
                    // fade. For Destroyed at t = 0.9, (0.9 − 0.5) / 0.8 = 0.5, so murk is 0.5.
                    murk = t < hold ? 1 : Mathf.Lerp(1f, 0f, Mathf.Clamp01((t - hold) / fade));
                    // The text fades over the last 0.35 s of total.
                    textAlpha = 1 - Mathf.Clamp01((t - (total - 0.35f)) / 0.35f);
                    if (t > total) { Hide(); return; }
                    break;
                }
                // The Hidden phase returns here without touching any widget.
                default: return;
            }

            noise.enabled = murk > 0.001f;
            noise.color = new Color(1, 1, 1, murk);
            // A new random offset each frame makes the 3×2-tiled noise jump.
            noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 3, 2);   // jumping static
            scanlines.color = new Color(1, 1, 1, 0.15f + 0.3f * murk);
            // The scanline texture repeats once per three screen pixels of height and scrolls 0.6
            // tiles per second.
            scanlines.uvRect = new Rect(0, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1, Screen.height / 3f);

            tint.a = textAlpha;
            title.color = tint;
            title.text = text;
            title.rectTransform.anchoredPosition = new Vector2(0, 30) + shake;
            subtitle.color = new Color(tint.r, tint.g, tint.b, textAlpha * 0.9f);
            subtitle.text = sub;
            subtitle.rectTransform.anchoredPosition = new Vector2(0, -40) + shake * 0.5f;
        }

        /// <summary>
        /// Only 1 to 3 become numerals; any other value is printed as digits.
        /// </summary>
        static string Roman(int n) => n == 3 ? "III" : n == 2 ? "II" : n == 1 ? "I" : n.ToString();

        // ---- Construction ----------------------------------------------------------------------

        static void Create()
        {
            root = new GameObject("VoidDrones_LinkOverlay");
            // Kept across scene loads, so the overlay is built once per session.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales the UI by screen height alone.
            scaler.matchWidthOrHeight = 1f;
            // Update does not run while the root is inactive, so Hide also stops the per-frame
            // Animate calls.
            root.AddComponent<Driver>();

            noise = NewChild<RawImage>("Static");
            Stretch(noise.rectTransform);
            noise.texture = DroneRangeOverlay.CreateNoiseTexture();
            noise.raycastTarget = false;

            scanlines = NewChild<RawImage>("Scanlines");
            Stretch(scanlines.rectTransform);
            scanlines.texture = DroneWeaponMenu.ScanlineTexture;
            scanlines.raycastTarget = false;

            title = NewText("Title", 64);
            subtitle = NewText("Subtitle", 32);
            root.SetActive(false);
        }

        /// <summary>
        /// Update keeps animating whatever phase the static calls last set.
        /// </summary>
        class Driver : MonoBehaviour { void Update() { if (phase != Phase.Hidden) Animate(); } }

        static T NewChild<T>(string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            return go.AddComponent<T>();
        }

        static TMP_Text NewText(string name, float size)
        {
            var t = NewChild<TextMeshProUGUI>(name);
            t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // Both texts sit in a centred 1400×160 box. Animate offsets the title up 30 and the
            // subtitle down 40.
            t.rectTransform.sizeDelta = new Vector2(1400, 160);
            t.alignment = TextAlignmentOptions.Center;
            t.fontSize = size;
            t.richText = true;
            t.raycastTarget = false;
            t.characterSpacing = 8f;
            return t;
        }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        static void Style()
        {
            // styled is set only once a sample font is found, so each Enter retries until the
            // turret HUD exists.
            if (styled) return;
            var turret = TurretHud.Find();
            // unpoweredGroup is read by reflection through Harmony's Traverse.
            var unpowered = turret != null ? Traverse.Create(turret).Field("unpoweredGroup").GetValue<GameObject>() : null;
            var sample = unpowered != null ? unpowered.GetComponentInChildren<TMP_Text>(true) : null;
            if (sample != null)
            {
                foreach (var t in new[] { title, subtitle }) { t.font = sample.font; t.fontSharedMaterial = sample.fontSharedMaterial; }
                styled = true;
            }
        }
    }
}
