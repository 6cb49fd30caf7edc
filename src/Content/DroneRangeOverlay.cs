using System;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VoidDrones.Content
{
    // The pilot's readout while remote-flying a drone: the ship distance, the drone's own boost and
    // mine state, a "come back" warning as the ship runs out of range, and a marker pointing at the
    // ship once it is off-screen - so a player outside cockpit view always knows where it is.
    internal static class DroneRangeOverlay
    {
        private const int NoiseSize = 256;
        private const float EdgeMargin = 60f;
        private static readonly Color PanelColour = new Color(0.85f, 0.95f, 1f, 0.95f);
        private static readonly Color ReadyColour = new Color(0.3f, 0.9f, 1f, 1f);
        private static readonly Color CooldownColour = new Color(0.6f, 0.6f, 0.6f, 1f);

        private static GameObject root;
        private static RectTransform rootRect;
        private static RawImage noise;
        private static TMP_Text warning;
        // The telemetry - the warning sits in the middle of the screen rather than on top of it.
        private static TMP_Text panel;
        private static RectTransform marker;
        private static Image markerIcon;
        private static TMP_Text markerLabel;
        private static bool styled;

        // Hides the telemetry panel, its ship marker, the jump banner and the hull warning while a
        // drone is remote-flown.
        public static bool HudHidden;
        private static readonly Vector2 PanelPosition = new Vector2(0f, 150f);
        private static CanvasGroup panelGroup;
        private static CanvasGroup markerGroup;

        // The hull warning - a flashing red wash around the screen edges and a blinking line when
        // the hull is critical.
        private static RawImage hullEdge;
        private static TMP_Text hullText;
        private static bool hullCalled;
        private static Texture2D edgeTexture;

        // The readout's font+colour, sniffed once from the left readout the turret screen builds.
        private static Color warningColour = new Color(0.933f, 0.486f, 0.102f);
        // The hive mind's jump banner, flashing while a jump is offered, prepping or ready.
        private static TMP_Text jumpBanner;

        // The panel's per-line reveal is driven by when it started showing. -1 = not showing.
        private static float shownAt = -1f;

        // The signal-loss formula, on its own so it can be tested.
        //
        // The drone's camera has infinite range; the signal does not. What the pilot cannot see is
        // NOISE - it climbs gently up to the cap and steeply beyond it, so the drone becomes hard to
        // fly well before the hard limit. Everything here is a fraction of max range, so the curve
        // holds at any range.
        public static float SignalLoss(float distance)
        {
            // Floored at 1 so a zero or negative configured range cannot divide by zero below or
            // put the cap past the limit.
            float max = Mathf.Max(1f, DroneRelics.MaxRange);
            // The cap is kept inside [1, max-1], so both the quadratic below it and the span (max
            // - cap) above it stay non-zero. With max 1000 and a fraction of 0.5, the cap sits at
            // 500 m.
            float cap = Mathf.Clamp(Plugin.NoiseCapFraction.Value * max, 1f, max - 1f);
            // The loss reached exactly at the cap, held to 0..1.
            float capAt = Mathf.Clamp01(Plugin.NoiseCap.Value);

            if (distance <= cap)
            {
                // Quadratic up to the cap: at half the cap distance the loss is a quarter of
                // capAt, so the static stays faint for most of the close range.
                float t = distance / cap;
                return capAt * t * t * DroneRelics.StaticFactor;
            }

            // Beyond the cap the curve restarts from capAt and climbs quadratically to the
            // configured maximum. u is clamped, so past max range the loss holds at that maximum
            // rather than growing.
            float u = Mathf.Clamp01((distance - cap) / (max - cap));
            // Kept no lower than capAt, so the curve never drops after crossing the cap.
            float maxLoss = Mathf.Clamp(Plugin.NoiseMax.Value, capAt, 1f);
            return (capAt + (maxLoss - capAt) * u * u) * DroneRelics.StaticFactor;
        }

        public static void Show(DroneController drone)
        {
            if (root == null) Create();
            StyleFromHud();
            ApplyHudHidden();

            float distance = drone.DistanceToShip;
            float max = Mathf.Max(1f, DroneRelics.MaxRange);

            float loss = SignalLoss(distance);

            DroneStaticEffect.SetSignalLoss(loss);
            // The static's own hiss, rising with the same break-up - set where the visual one is
            // driven, which runs only for the drone being flown.
            AutopilotVoice.SetLoop(
                "signalstatic",
                // Held back until the break-up is well under way.
                Mathf.Clamp01((distance / max - 0.6f) / 0.4f) * 0.8f);
            // The overlay's alpha is the same loss value that drives the camera effect, so the
            // screen static and the picture break-up move together.
            noise.color = new Color(1f, 1f, 1f, loss);
            // A random UV offset every frame makes the fixed texture flicker. The 2x2 UV span with
            // Repeat wrap tiles it twice in each direction.
            noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 2f, 2f);

            // Negative once the drone is past max range; the readout below clamps it to 0 for
            // display.
            float remaining = max - distance;
            bool warn = remaining <= Plugin.WarningFraction.Value * max;
            warning.gameObject.SetActive(warn);
            if (warn)
            {
                warning.text = $"SIGNAL FAILING\nTURN BACK NOW\n{Mathf.Max(0f, remaining):0} m";
                // Flash it - the one readout in this HUD meant to be looked at.
                Color w = warningColour;
                // A 2 Hz blink, on for 60% of each half-second cycle.
                w.a = Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.6f ? 1f : 0.2f;
                warning.color = w;
            }

            // Stamped on the first frame after a Hide, so every session replays the reveal from
            // the start.
            if (shownAt < 0f) shownAt = Time.unscaledTime;
            // With the link switched off the reveal animation is skipped.
            float shown = DroneLink.Enabled ? Time.unscaledTime - shownAt : 10f;
            panel.text =
                $"{Reveal(shown, 0.5f)}SHIP  {distance:0} m    {HullText(drone)}\n" +
                $"{Reveal(shown, 0.75f)}{BoostLine(drone)}\n" +
                $"{Reveal(shown, 1.0f)}{MineLine(drone)}\n" +
                $"{Reveal(shown, 1.0f)}{CallsLine()}";
            UpdateJumpBanner();
            UpdateHullWarning(drone);
            UpdateShipMarker(distance);

            // The marker fades in as the report appears.
            marker.localScale = Vector3.one * Mathf.Clamp01((shown - 1.2f) / 0.2f);
            root.SetActive(true);
        }

        // Each line holds, then fades in - the way a status readout composes.
        private static string Reveal(float shown, float at)
        {
            // Zero before `at`, then a linear ramp to 255 over 0.2 s. The value is written as two
            // hex digits into the TMP alpha tag.
            int alpha = Mathf.RoundToInt(Mathf.Clamp01((shown - at) / 0.2f) * 255f);
            return $"<alpha=#{alpha:X2}>";
        }

        // The camera sway: the drone camera sways while the overlay canvas is screen space, so the
        // panel and the warning are moved by the same translation, pixel for pixel, to stay with the
        // view.
        public static void ApplySway(Vector2 pixels)
        {
            if (root == null) return;
            Canvas canvas = root.GetComponent<Canvas>();
            // The sway is in screen pixels, but anchoredPosition is in canvas units, so it is
            // divided by the scaler's factor. The floor keeps a zero scale from dividing by zero.
            Vector2 offset = pixels / Mathf.Max(0.01f, canvas != null ? canvas.scaleFactor : 1f);
            // The panel keeps its base position plus the sway. The warning is centre-anchored, so
            // its base position is zero.
            panel.rectTransform.anchoredPosition = PanelPosition + offset;
            warning.rectTransform.anchoredPosition = offset;
        }

        private static void ApplyHudHidden()
        {
            // Does nothing until Create has built the panel and marker. The canvas groups are
            // added lazily on first use.
            if (panel == null || marker == null) return;
            if (panelGroup == null) panelGroup = panel.gameObject.AddComponent<CanvasGroup>();
            if (markerGroup == null) markerGroup = marker.gameObject.AddComponent<CanvasGroup>();
            // Done with alpha rather than SetActive, so the per-frame text and marker updates
            // carry on unseen.
            panelGroup.alpha = markerGroup.alpha = HudHidden ? 0f : 1f;
        }

        public static void Hide()
        {
            // Resets the reveal and silences the static loop, so the next Show starts fresh.
            shownAt = -1f;
            AutopilotVoice.SetLoop("signalstatic", 0f);
            if (root != null) root.SetActive(false);
            // The hull warning belongs to the same session, so it drops with it - going back upstairs
            // must not leave the screen flashing.
            if (hullEdge != null)
            {
                hullEdge.enabled = false;
                hullText.gameObject.SetActive(false);
            }
        }

        private static string BoostLine(DroneController drone)
        {
            string key = KeyLabel(Plugin.KeyBoost.Value);
            if (drone.Boosting)
                return $"<color=#{ColorUtility.ToHtmlStringRGB(warningColour)}>[{key}] BOOST  ACTIVE {drone.BoostRemaining:0.0}s</color>";
            if (drone.CooldownRemaining > 0f)
                return $"<color=#{ColorUtility.ToHtmlStringRGB(CooldownColour)}>[{key}] BOOST  RECHARGING {drone.CooldownRemaining:0.0}s</color>";
            return $"<color=#{ColorUtility.ToHtmlStringRGB(ReadyColour)}>[{key}] BOOST  READY</color>";
        }

        // The SPOT hotkey, plus the CALL hotkey only when it works: the ship's cruise control is
        // locked and an autopilot is powered on.
        private static string CallsLine()
        {
            string line = $"<size=75%><color=#9AA4AE>[{KeyLabel(Plugin.SpotKey.Value)}] SPOT";

            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            CruiseControlModule cruise = ship != null ? ship.GetModule<CruiseControlModule>() : null;
            // Offered only while the cruise velocity is locked and an autopilot is powered on.
            if (cruise != null && cruise.VelocityLocked.Value && DroneAutopilot.AnyPoweredOn(ship))
                line += $"    <color=#B98CFF>[{KeyLabel(Plugin.CallKey.Value)}] CALL THE SHIP</color>";

            return line + "</color></size>";
        }

        // The mine drop key, reading the shared cooldown timer rather than keeping a second clock
        // that could drift.
        private static string MineLine(DroneController drone)
        {
            string key = KeyLabel(Plugin.MineDropKey.Value);
            string name = DroneEquipment.NameOf(DroneEquipment.Selected(drone.BayViewId, drone.Type), drone.Type).ToUpperInvariant();
            float remaining = DroneCooldowns.Remaining(CooldownKind.Mine, drone.BayViewId);
            if (remaining > 0f)
                return $"<color=#{ColorUtility.ToHtmlStringRGB(CooldownColour)}>[{key}] {name}  RECHARGING {remaining:0}s</color>";
            return $"<color=#{ColorUtility.ToHtmlStringRGB(ReadyColour)}>[{key}] {name}  READY</color>";
        }

        private static string KeyLabel(UnityEngine.InputSystem.Key key)
        {
            string label = key.ToString();
            // Strips a leading "Left" from key names so a left-hand modifier prints by its short
            // name. The length check leaves a bare "Left" as it is.
            if (label.StartsWith("Left") && label.Length > 4) label = label.Substring(4);
            return label.ToUpperInvariant();
        }

        // Projects the ship's CURRENT position every frame: the camera moves with the drone and the
        // ship moves with its orbit, so the marker cannot be positioned once.
        private static void UpdateShipMarker(float distance)
        {
            PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
            Camera cam = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
            if (ship == null || cam == null)
            {
                marker.gameObject.SetActive(false);
                return;
            }
            marker.gameObject.SetActive(true);

            Vector3 screen = cam.WorldToScreenPoint(ship.WorldPosition);
            // Behind the lens the projection flips rather than clamping - mirror it, so the marker
            // runs off the edge the ship is actually behind.
            bool behind = screen.z < 0f;
            if (behind)
            {
                screen.x = Screen.width - screen.x;
                screen.y = Screen.height - screen.y;
            }

            RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, screen, null, out Vector2 local);
            Vector2 bound = rootRect.rect.size * 0.5f - new Vector2(EdgeMargin, EdgeMargin);
            bool offscreen = behind || Mathf.Abs(local.x) > bound.x || Mathf.Abs(local.y) > bound.y;
            if (offscreen)
            {
                // A point within 5 px of the centre has no usable direction, so it is pointed
                // straight down instead.
                if (local.sqrMagnitude < 25f) local = new Vector2(0f, -1f);
                // Scales the direction until it meets the nearer of the two bounds, pinning the
                // marker to the margin rectangle.
                float scale = Mathf.Min(bound.x / Mathf.Max(0.001f, Mathf.Abs(local.x)),
                                        bound.y / Mathf.Max(0.001f, Mathf.Abs(local.y)));
                // When the ship is behind the camera, the marker is always pushed out to the edge,
                // even if the mirrored point lands inside. In front, it is only ever pulled
                // inward.
                local *= behind ? scale : Mathf.Min(1f, scale);
            }

            marker.anchoredPosition = local;
            markerLabel.text = $"SHIP\n{distance:0} m";
            // Dimmer while it is only pointing rather than on screen.
            markerIcon.color = offscreen ? new Color(ReadyColour.r, ReadyColour.g, ReadyColour.b, 0.7f) : ReadyColour;
        }

        private static void Create()
        {
            root = new GameObject("VoidDrones_PilotHud");
            UnityEngine.Object.DontDestroyOnLoad(root);

            // Over the game HUD: this is a readout that has to be glanceable mid-dogfight.
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts above canvases with a lower sortingOrder.
            canvas.sortingOrder = 50;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching on height means that on any aspect ratio, the layout scales with screen
            // height.
            scaler.matchWidthOrHeight = 1f;
            rootRect = root.GetComponent<RectTransform>();

            // The static: a full-screen rect of drifting one-pixel dots.
            noise = NewChild<RawImage>("Noise");
            Stretch(noise.rectTransform);
            noise.texture = CreateNoiseTexture();
            noise.raycastTarget = false;

            warning = NewText("Warning", new Vector2(0.5f, 0.5f), new Vector2(900f, 260f), 48f);
            warning.gameObject.SetActive(false);

            // Bottom-centre, over the game's own lower flight readouts rather than beside the cockpit
            // meters.
            panel = NewText("Panel", new Vector2(0.5f, 0f), new Vector2(700f, 125f), 26f);
            panel.rectTransform.anchoredPosition = PanelPosition;
            panel.color = PanelColour;

            // The ship marker: a diamond and the distance.
            marker = new GameObject("ShipMarker", typeof(RectTransform)).GetComponent<RectTransform>();
            marker.SetParent(root.transform, false);
            marker.sizeDelta = new Vector2(20f, 20f);
            markerIcon = new GameObject("Diamond", typeof(RectTransform)).AddComponent<Image>();
            markerIcon.rectTransform.SetParent(marker, false);
            markerIcon.rectTransform.sizeDelta = new Vector2(16f, 16f);
            markerIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            markerIcon.raycastTarget = false;
            // TMP rather than UGUI Text: the sniffed HUD font is SDF and it renders invisible on
            // UGUI's bitmap Text path.
            markerLabel = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            markerLabel.rectTransform.SetParent(marker, false);
            markerLabel.rectTransform.sizeDelta = new Vector2(160f, 50f);
            markerLabel.rectTransform.anchoredPosition = new Vector2(0f, -34f);
            markerLabel.alignment = TextAlignmentOptions.Center;
            markerLabel.fontSize = 18f;
            markerLabel.color = PanelColour;
            markerLabel.raycastTarget = false;

            // Starts hidden; Show turns it on each frame it is called.
            root.SetActive(false);
        }

        private static T NewChild<T>(string name) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(root.transform, false);
            return go.AddComponent<T>();
        }

        private static TMP_Text NewText(string name, Vector2 anchor, Vector2 size, float fontSize)
        {
            TextMeshProUGUI text = NewChild<TextMeshProUGUI>(name);
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = anchor;
            text.rectTransform.sizeDelta = size;
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = fontSize;
            text.color = warningColour;
            text.richText = true;
            text.raycastTarget = false;
            return text;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        // The static texture: one-pixel grey dots, the look of a dying analogue link.
        internal static Texture2D CreateNoiseTexture()
        {
            Texture2D tex = new Texture2D(NoiseSize, NoiseSize, TextureFormat.RGBA32, false) { name = "VoidDrones_Static" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Point;
            Color32[] pixels = new Color32[NoiseSize * NoiseSize];
            // A fixed seed gives the same dot pattern every time the texture is built.
            System.Random rng = new System.Random(1234);
            for (int i = 0; i < pixels.Length; i++)
            {
                // The floor of 20 keeps every dot from going fully black.
                byte v = (byte)rng.Next(20, 256);
                pixels[i] = new Color32(v, v, v, 255);
            }
            tex.SetPixels32(pixels);
            // The second argument makes the texture no longer readable, freeing its CPU-side copy
            // once it is uploaded.
            tex.Apply(false, true);
            return tex;
        }

        // Read the game's own look off its HUD, so the readout matches the in-game UI. Sniffed once,
        // with the hardcoded values above as the fallback for when the HUD has not been built yet.
        private static void StyleFromHud()
        {
            // Runs only once, whether or not a source was found. A HUD built later is never
            // sampled, so the fallback colour and font stay.
            if (styled) return;
            var screen = TurretHud.Find();
            // Reads a private field by reflection. If the field is missing, group ends up null and
            // the defaults remain.
            GameObject group = screen != null ? Traverse.Create(screen).Field("unpoweredGroup").GetValue<GameObject>() : null;
            TMP_Text source = group != null ? group.GetComponentInChildren<TMP_Text>(true) : null;
            if (source != null)
            {
                warningColour = source.color;
                // Our own elements, so the fonts are ours to set - the game's labels already share
                // these SDF atlases.
                foreach (TMP_Text t in new[] { warning, panel, markerLabel })
                {
                    t.font = source.font;
                    t.fontSharedMaterial = source.fontSharedMaterial;
                }
                Plugin.Log.LogInfo($"Pilot HUD styled from '{source.text}' ({source.color})");
            }
            // Set even on failure, so the reflection lookup is not retried every frame.
            styled = true;
        }

        // The screen-edge wash texture: clear in the middle, opaque at the borders, so the middle of
        // the screen is never covered.
        private static Texture2D EdgeTexture()
        {
            if (edgeTexture != null) return edgeTexture;
            // Cached, so later calls return this same texture.
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "VoidDrones_HullEdge" };
            edgeTexture = t;
            Color32[] px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = Mathf.Abs(x / 127f - 0.5f) * 2f;
                    float dy = Mathf.Abs(y / 127f - 0.5f) * 2f;
                    // Clear across the middle, rising toward the edges.
                    float a = Mathf.Clamp01((Mathf.Max(dx, dy) - 0.7f) / 0.3f);
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * a * 255));
                }
            t.SetPixels32(px);
            t.Apply(false, true);
            return t;
        }

        // Top-centre, above the telemetry and the lower readouts, in a pulsing violet so it reads as
        // nothing else on screen.
        private static void UpdateJumpBanner()
        {
            if (jumpBanner == null)
            {
                // Built on first use, after Create, so it is added last among the siblings and
                // draws above the earlier elements.
                jumpBanner = NewText("JumpBanner", new Vector2(0.5f, 1f), new Vector2(900f, 60f), 34f);
                jumpBanner.rectTransform.anchoredPosition = new Vector2(0f, -90f);
                if (panel != null) { jumpBanner.font = panel.font; jumpBanner.fontSharedMaterial = panel.fontSharedMaterial; }
            }

            // Offered, prepping or ready; when ready, the first press arms it and the second jumps.
            bool ready = HiveMindJump.JumpReady;
            // Ready takes precedence, then offered, then prepping, so exactly one state drives the
            // text.
            bool offer = !ready && HiveMindJump.PrepOffer;
            bool prepping = !ready && !offer && HiveMindJump.PrepUnderway;
            bool show = (ready || offer || prepping) && !HudHidden;
            // SetActive is called only when the state changes.
            if (jumpBanner.gameObject.activeSelf != show)
                jumpBanner.gameObject.SetActive(show);
            if (!show) return;

            float pulse = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
            Color c = new Color(0.62f, 0.35f, 1f, pulse);
            jumpBanner.text = offer
                ? $"<color=#{ColorUtility.ToHtmlStringRGBA(c)}><b>[{KeyLabel(Plugin.RemoteJumpKey.Value)}] PREP THE VOID JUMP</b>  <size=70%>(VOID HIVE MIND)</size></color>"
                : prepping
                    ? $"<color=#{ColorUtility.ToHtmlStringRGBA(new Color(c.r, c.g, c.b, 0.6f))}><b>PREPPING THE VOID JUMP...</b></color>"
                    : (HiveMindJump.Armed
                        ? $"<color=#{ColorUtility.ToHtmlStringRGBA(c)}><b>[{KeyLabel(Plugin.RemoteJumpKey.Value)}] PRESS AGAIN TO JUMP</b>  <size=70%>(IS EVERYONE ABOARD?)</size></color>"
                        : $"<color=#{ColorUtility.ToHtmlStringRGBA(c)}><b>[{KeyLabel(Plugin.RemoteJumpKey.Value)}] VOID JUMP  READY</b>  <size=70%>(PRESS TWICE)</size></color>");
        }

        // The hull readout line: plain when healthy, in the warning colour under half, blinking
        // under a quarter.
        private static string HullText(DroneController drone)
        {
            float max = drone.Craft.MaxHitPoints.Value;
            // A maximum of zero or less reads as full hull rather than dividing by zero.
            float hull = max > 0f ? Mathf.Clamp01(drone.Craft.HitPoints / max) : 1f;
            string line = $"HULL  {hull * 100f:0}%";
            if (hull < 0.25f)
            {
                bool on = Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.6f;
                return $"<color=#{ColorUtility.ToHtmlStringRGB(on ? warningColour : CooldownColour)}>{line}</color>";
            }
            if (hull < 0.5f)
                return $"<color=#{ColorUtility.ToHtmlStringRGB(warningColour)}>{line}</color>";
            return line;
        }

        // The screen-edge wash and the HULL CRITICAL line below 30% hull, plus the voice call.
        private static void UpdateHullWarning(DroneController drone)
        {
            if (hullEdge == null)
            {
                hullEdge = NewChild<RawImage>("HullEdge");
                Stretch(hullEdge.rectTransform);
                hullEdge.texture = EdgeTexture();
                hullEdge.raycastTarget = false;
                // Just above the noise, under the telemetry text (which keeps its clean line).
                hullEdge.transform.SetSiblingIndex(1);

                hullText = NewText("HullCritical", new Vector2(0.5f, 1f), new Vector2(700f, 50f), 30f);
                hullText.rectTransform.anchoredPosition = new Vector2(0f, -150f);
                if (panel != null) { hullText.font = panel.font; hullText.fontSharedMaterial = panel.fontSharedMaterial; }
            }

            // Unlike HullText, this also guards against a missing Craft. In that case hull reads
            // as full and no warning shows.
            float max = drone.Craft != null ? drone.Craft.MaxHitPoints.Value : 0f;
            float hull = max > 0f ? Mathf.Clamp01(drone.Craft.HitPoints / max) : 1f;

            // The nav computer's own call - once when it dips under 30%, re-armed at 35% so a hit
            // hovering on the boundary cannot chatter it.
            if (hull < 0.3f && !hullCalled) { hullCalled = true; AutopilotVoice.Say("dronehull"); }
            else if (hull > 0.35f) hullCalled = false;
            // Own switch: the screen effect can be turned off while the voice call stays.
            // HudHidden takes it down too.
            bool critical = Plugin.DamageEffects.Value && hull < 0.3f && !HudHidden;
            hullEdge.enabled = critical;
            hullText.gameObject.SetActive(critical);
            if (!critical) return;

            // More severe with depth: faster, brighter, more opaque towards 0.
            float depth = (0.3f - hull) / 0.3f;
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.Lerp(4f, 10f, depth));
            float alpha = Mathf.Lerp(0.25f, 0.75f, depth);
            hullEdge.color = new Color(1f, 0.05f, 0.05f, alpha * (0.5f + 0.5f * pulse));
            hullText.text = $"<color=#{ColorUtility.ToHtmlStringRGBA(new Color(1f, 0.15f, 0.1f, 0.5f + 0.5f * pulse))}><b>HULL CRITICAL  {hull:P0}</b></color>";
        }
    }
}
