/*
 * Draws a full-screen drone bay menu on an overlay canvas and turns the player's keys and clicks
 * into a weapon choice. Update is called each frame with the occupied bay. It builds the canvas on
 * first use, gives it the HUD font once, rebuilds the rich text from MenuText, works out hover
 * from TMP link hit tests, and returns the chosen variant or null. A LAUNCH DRONE click is only
 * stored in a flag, which TakeLaunchClick reads and clears. All state is static and shared by
 * every bay: the canvas, the owning bay, the last hover and a stats cache that ship turrets refill
 * at most every five seconds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Gameplay.ShipControls.Input.Aim;
using CG.Game;
using CG.Ship.Modules;
using CG.Client.Player.HUD;

namespace VoidDrones.Content
{
    /// <summary>
    /// The launch screen the player sees while occupying a drone bay: the weapons the drone
    /// can be refitted with, rendered as a "SELECT WEAPON" panel, plus the cooldown and a
    /// LAUNCH DRONE button.
    /// </summary>
    static class DroneWeaponMenu
    {
        /// <summary>
        /// These colours are written straight into color tags, so they carry their own '#';
        /// TitleColour goes through ColorUtility.ToHtmlStringRGB, and the code adds the '#' to it.
        /// </summary>
        private const string LockedColour = "#6E7378"; // blueprint not found
        private const string CurrentColour = "#4DE6FF"; // installed
        /// <summary>
        /// Null until Create runs, then kept for the whole session; whether it is active decides if
        /// the menu is on screen.
        /// </summary>
        private static GameObject? root;
        private static TMP_Text? text;
        /// <summary>
        /// Set by the first Style call that finds the text created, and never cleared here, so font
        /// styling runs at most once.
        /// </summary>
        private static bool styled;
        /// <summary>
        /// The bay that last drove the menu. Hide calls from any other bay are ignored while this
        /// is set.
        /// </summary>
        private static DroneBayModule? owner;
        /// <summary>
        /// Unscaled time before which ScanShipTurrets does nothing.
        /// </summary>
        private static float nextStatScan;
        private static bool launchClicked;
        /// <summary>
        /// The hover key from the last frame, either a "wN" link id or "launch", so the tick sound
        /// plays only when it changes.
        /// </summary>
        private static string? lastHover;
        /// <summary>
        /// The text's bottom offset of 120 clears this button: 20 up plus 84 high leaves 16 spare.
        /// </summary>
        private const float LaunchHeight = 84f;
        private static RectTransform? launchButton;
        private static Image? launchFill;
        private static TMP_Text? launchLabel;
        /// <summary>
        /// Also places the divider 16 + 260 + 8 = 284 below the panel top; the text's top offset of
        /// -304 starts 20 below that.
        /// </summary>
        private const float PreviewHeight = 260f;
        private static RawImage? preview;
        private static Image? screen;
        private static RawImage? noise;
        private static RawImage? scanlines;
        /// <summary>
        /// Unscaled time before which FindFont does nothing.
        /// </summary>
        private static float nextFontSearch;

        /// <summary>The ship's own HUD font, once found.</summary>
        internal static TMP_FontAsset? Font;

        private static readonly Color TitleColour = new Color(0.933f, 0.486f, 0.102f);
        private static readonly Color TextColour = new Color(0.85f, 0.95f, 1f, 0.95f);
        internal static readonly Color ScreenColour = new Color(0.02f, 0.06f, 0.07f, 1f);
        private static readonly Color LaunchRed = new Color(0.9f, 0.12f, 0.1f, 1f);
        /// <summary>
        /// Labels that Style switches to the HUD font along with the main text; Create adds the
        /// launch label.
        /// </summary>
        private static readonly List<TMP_Text> buttonTexts = new List<TMP_Text>();

        // "[1]" at the front of a row is the key that picks it.
        private static readonly Key[] NumberKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        };

        /// <summary>
        /// Shows the menu for an occupied bay and returns the variant the player picked for
        /// the next flight, or null.
        /// </summary>
        public static ControllerVariant? Update(DroneBayModule bay)
        {
            // A bay with no installed variant gets no menu. Hide only acts if this bay owns the
            // menu or nobody does.
            ControllerVariant? current = bay.Variant;
            if (current == null)
            {
                Hide(bay);
                return null;
            }

            if (root == null)
            {
                Create();
            }

            // Called every frame, but it returns at once after its first successful run.
            Style();

            // The owner is set before the input check, so this bay's own Hide still works while
            // the menu is hidden for blocked input.
            owner = bay;
            // While input is blocked the canvas and 3D preview are hidden but ownership is kept,
            // and no pick is returned.
            if (Plugin.InputBlocked)
            {
                root!.SetActive(false);
                DroneMenuPreview.Hide();
                return null;
            }
            UpdatePreview(current.Type.Type);
            AnimateScreen();
            List<(ControllerVariant variant, bool unlocked)> options = DroneWeaponSwap.Options(current);
            ScanShipTurrets();
            // The hit test needs the canvas already visible, so on the frame the menu appears the
            // cursor is always -1.
            string? hovered = root!.activeSelf ? LinkUnderMouse() : null;
            // Row links have ids "w0", "w1", and so on. For example "w2" gives row 2, while any
            // other id or a failed parse gives -1.
            int cursor = hovered is { } link && link.StartsWith("w") && int.TryParse(link.Substring(1), out int idx) ? idx : -1;
            text!.text = MenuText(bay, options, seated: true, cursor);
            bool launchHovered = UpdateLaunchButton(bay);
            // The launch button takes priority over a row as the hover key.
            string? hover = launchHovered ? "launch" : cursor >= 0 ? hovered : null;
            // The tick plays only on a change to something hovered, and only if the menu was
            // already visible.
            if (hover != lastHover && hover != null && root.activeSelf)
            {
                AutopilotVoice.PlayEffect("menutick");
            }
            // Stored even when it is null, so leaving a row and coming back ticks again.
            lastHover = hover;
            root.SetActive(true);

            // Without a keyboard no input is handled at all, including the launch click.
            if (Plugin.InputBlocked || Keyboard.current == null)
            {
                return null;
            }

            bool clicked = Mouse.current?.leftButton.wasPressedThisFrame == true;
            // The click is only stored; the caller acts on it through TakeLaunchClick.
            if (clicked && launchHovered)
            {
                launchClicked = true;
                AutopilotVoice.PlayEffect("menuselect");
            }

            // Only the first nine options can be picked, one per number key. The loop returns on
            // the first match, so the lowest row wins if several keys are pressed in one frame.
            for (int i = 0; i < options.Count && i < NumberKeys.Length; i++)
            {
                if (Keyboard.current[NumberKeys[i]].wasPressedThisFrame || (clicked && cursor == i))
                {
                    (ControllerVariant variant, bool unlocked) = options[i];
                    // The select sound plays for all three outcomes below, including a locked
                    // weapon.
                    AutopilotVoice.PlayEffect("menuselect");
                    if (variant == current)
                    {
                        return current;      // back to the installed one
                    }
                    if (!unlocked)
                    {
                        // A locked choice only shows a notification and returns null, so the bay's
                        // pending weapon stays as it was.
                        VoidManager.Utilities.Messaging.Notification(StripMk(variant.WeaponName) + ": find its blueprint first", false);
                        return null;
                    }
                    return variant;          // install this next flight
                }
            }
            return null;
        }

        /// <summary>
        /// The firing numbers of each weapon, read from the composite weapon modules on the
        /// player's ship, so the menu can compare a choice with the installed weapon.
        /// </summary>
        private static readonly Dictionary<GUIDUnion, (float damage, float rate, float range)> SeenStats = new();

        /// <summary>
        /// Only positive damage and fire rate are stored, so DPS is never zero. A later record for
        /// the same recipe replaces the earlier one.
        /// </summary>
        internal static void RecordStats(GUIDUnion recipe, float damage, float rate, float range)
        {
            if (damage > 0f && rate > 0f)
            {
                SeenStats[recipe] = (damage, rate, range);
            }
        }

        /// <summary>
        /// Throttled to one pass every five unscaled seconds, since GetComponentsInChildren walks
        /// the whole ship.
        /// </summary>
        private static void ScanShipTurrets()
        {
            if (Time.unscaledTime < nextStatScan)
            {
                return;
            }
            nextStatScan = Time.unscaledTime + 5f;
            var ship = ClientGame.Current?.PlayerShip;
            if (ship == null)
            {
                return;
            }
            foreach (var weapon in ship.GetComponentsInChildren<Gameplay.CompositeWeapons.CompositeWeaponModule>())
            {
                // Modules on a drone bay object are skipped, and so are modules missing a recipe
                // or any stat.
                if (weapon == null || weapon.GetComponent<DroneBayModule>() != null || weapon.CompositeDataRef == null || weapon.CompositeDataRef.IsNull ||
                    weapon.Damage == null || weapon.FireRate == null || weapon.Range == null)
                {
                    continue;
                }
                // Keyed by the recipe asset guid and storing base values; StatsText looks these up
                // by each variant's BaseRecipeGuid.
                RecordStats(weapon.CompositeDataRef.AssetGuid, weapon.Damage.BaseValue, weapon.FireRate.BaseValue, weapon.Range.BaseValue);
            }
        }

        /// <summary>
        /// Returns an empty string for weapons never seen on the ship. For example, damage 40 at
        /// rate 2.5 gives "DPS 100"; against an installed weapon at 80 DPS it adds a green "
        /// (+20)".
        /// </summary>
        private static string StatsText(ControllerVariant variant, ControllerVariant current)
        {
            if (!SeenStats.TryGetValue(variant.BaseRecipeGuid, out (float damage, float rate, float range) stats))
            {
                return "";
            }
            float dps = stats.damage * stats.rate;
            string text = string.Format("  <size=65%>DPS {0:0}", dps);
            // Deltas are shown only for a different weapon whose installed counterpart has known
            // stats. Otherwise just the range is shown.
            if (variant != current && SeenStats.TryGetValue(current.BaseRecipeGuid, out (float damage, float rate, float range) now))
            {
                float nowDps = now.damage * now.rate;
                text += Delta(dps - nowDps, "0");
                text += string.Format("  RANGE {0:0}{1}", stats.range, Delta(stats.range - now.range, "0"));
            }
            else
            {
                text += string.Format("  RANGE {0:0}", stats.range);
            }
            return text + "</size>";
        }

        /// <summary>
        /// Differences under 0.5 would round to 0 in the "0" format, so they are dropped. A
        /// negative value prints its own minus sign, so only positive values get a '+'; for example
        /// -12.4 becomes " (-12)" in red.
        /// </summary>
        private static string Delta(float delta, string format)
        {
            if (Mathf.Abs(delta) < 0.5f)
            {
                return "";
            }
            return delta > 0f
                ? " <color=#3DDC5A>(+" + delta.ToString(format) + ")</color>"
                : " <color=#FF6A4D>(" + delta.ToString(format) + ")</color>";
        }

        /// <summary>True once per click of the LAUNCH DRONE button, then the request is consumed.</summary>
        public static bool TakeLaunchClick()
        {
            // Reads and clears in one call, so each click is reported once.
            bool clicked = launchClicked;
            launchClicked = false;
            return clicked;
        }

        /// <summary>
        /// The link id under the mouse, from TMP's own hit test, which handles rows that
        /// wrap over several lines.
        /// </summary>
        private static string? LinkUnderMouse()
        {
            // The overlay canvas has no camera, so the hit test is passed null.
            if (Mouse.current == null || text == null)
            {
                return null;
            }
            int index = TMP_TextUtilities.FindIntersectingLink(text, Mouse.current.position.ReadValue(), null);
            // The index is checked against linkCount, the number of links in the current text,
            // before linkInfo is read.
            if (index < 0 || index >= text.textInfo.linkCount)
            {
                return null;
            }
            return text.textInfo.linkInfo[index].GetLinkID();
        }

        /// <summary>
        /// The panel body as rich text.
        /// </summary>
        internal static string MenuText(DroneBayModule bay, List<(ControllerVariant variant, bool unlocked)> options, bool seated, int hovered = -1)
        {
            // Assumes the bay has a variant; Update checks this before calling, and any other
            // caller must too.
            ControllerVariant current = bay.Variant;
            System.Text.StringBuilder builder = new();
            // The tier starts at zero, so tier 0 shows as MK1.
            builder.Append(string.Format("<color=#{0}><b>{1}  MK{2}</b></color>\n",
                ColorUtility.ToHtmlStringRGB(TitleColour), current.Type.ControllerName.ToUpperInvariant(), current.Tier + 1));
            builder.Append(bay.Weapon.IsPowered
                ? "<size=80%><color=#4DE6FF>POWER ON</color></size>\n"
                : "<size=80%><color=#" + ColorUtility.ToHtmlStringRGB(TitleColour) + ">POWER OFF - SWITCH THE CONTROLLER ON TO LAUNCH</color></size>\n");
            HashSet<DroneUpgrade> upgrades = DroneUpgrades.Installed(bay);
            if (upgrades.Count > 0)
            {
                // Each upgrade is shown with "Drone " removed from its name, in upper case,
                // followed by its bonus in brackets.
                builder.Append("<size=80%><color=#4DE6FF>UPGRADES: " + string.Join(",  ", upgrades.Select(u => DroneUpgrades.NameOf(u).Replace("Drone ", "").ToUpperInvariant() + " (" + DroneUpgrades.BonusOf(u) + ")")) + "</color></size>\n");
            }
            Player? pilot = DroneFeed.OccupantOf(bay);
            // The kills line appears only when the occupant has kills; the local pilot's line has
            // no name in front.
            int kills = pilot != null ? DroneFeed.KillsOf(pilot.ActorNumber) : 0;
            if (kills > 0)
            {
                string who = pilot!.IsLocal ? "" : pilot.NickName.ToUpperInvariant() + ": ";
                builder.Append(string.Format("<size=80%><color=#FF6A4D>{0}DRONE KILLS THIS RUN: {1}</color></size>\n", who, kills));
            }
            builder.Append("<size=80%>SELECT WEAPON</size>\n\n");
            // Rows use the same limit of nine as Update, so row i, link "wi" and number key i + 1
            // always match.
            for (int i = 0; i < options.Count && i < NumberKeys.Length; i++)
            {
                (ControllerVariant variant, bool unlocked) = options[i];
                string name = StripMk(variant.WeaponName);
                // A link per row makes the whole row the hover and click target.
                builder.Append(string.Format("<link=\"w{0}\">", i));
                if (i == hovered)
                {
                    builder.Append("<mark=#FFFFFF22>");
                }
                // Checked in this order: installed, then pending, then unlocked, then locked.
                if (variant == current)
                {
                    builder.Append(string.Format("<color={0}>[{1}]  {2}  <size=80%>(INSTALLED)</size></color>\n", CurrentColour, i + 1, name));
                }
                else if (variant == bay.PendingWeapon)
                {
                    builder.Append(string.Format("<color=#{0}>[{1}]  {2}  <size=80%>(SELECTED - LEAVE SEAT TO INSTALL)</size></color>\n", ColorUtility.ToHtmlStringRGB(TitleColour), i + 1, name));
                }
                else if (unlocked)
                {
                    builder.Append(string.Format("[{0}]  {1}\n", i + 1, name));
                }
                else
                {
                    builder.Append(string.Format("<color={0}>[{1}]  {2}  <size=80%>(BLUEPRINT NOT FOUND)</size></color>\n", LockedColour, i + 1, name));
                }
                // Each insert goes just before the row's final newline, so the stats, then
                // </mark>, then </link> close the row in that order and the newline stays outside
                // the link.
                builder.Insert(builder.Length - 1, StatsText(variant, current));
                if (i == hovered)
                {
                    builder.Insert(builder.Length - 1, "</mark>");
                }
                builder.Insert(builder.Length - 1, "</link>");
            }
            // The cooldown is keyed by the controller's PhotonView id and shown in whole seconds.
            float remaining = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID);
            if (remaining > 0f)
            {
                builder.Append(string.Format("\n<color=#{0}><b>{1} {2:0} s</b></color>\n",
                    ColorUtility.ToHtmlStringRGB(TitleColour), DroneCooldowns.Repairing(bay) ? "REPAIRING DRONE - READY IN" : "NEXT DRONE READY IN", remaining));
            }
            // The seated flag picks the footer: how to pick a weapon, or a prompt to take the
            // seat.
            builder.Append(seated
                ? "\n<size=75%>Pick a weapon, then leave the seat: the controller is rebuilt at the same Mk\n(its ammo and mod sockets must be empty, as for an upgrade).</size>"
                : "\n<size=75%>Take the seat to pick a weapon and launch.</size>");
            return builder.ToString();
        }

        public static void Hide(DroneBayModule bay)
        {
            // The canvas is hidden but kept, so the next Update shows it again without rebuilding.
            if (root != null && (owner == bay || owner == null))
            {
                root.SetActive(false);
                owner = null;
                DroneMenuPreview.Hide();
            }
        }

        /// <summary>"Hardpoint Mk1" -> "Hardpoint".</summary>
        internal static string StripMk(string name)
        {
            // LastIndexOf with a case-insensitive match cuts only the last " Mk" suffix, so "Flak
            // MK2" becomes "Flak". A name with no such marker, or one that starts with it, is
            // returned as is.
            int marker = name.LastIndexOf(" Mk", StringComparison.OrdinalIgnoreCase);
            return marker > 0 ? name.Substring(0, marker) : name;
        }

        private static void Create()
        {
            root = new GameObject("VoidDrones_WeaponMenu");
            // Kept across scene loads; Update only calls Create while root is null, so there is
            // one canvas per session.
            UnityEngine.Object.DontDestroyOnLoad(root);

            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // Scaling to a 1080-high reference with matchWidthOrHeight at 1 follows height only,
            // so the 904-high panel fits at any aspect ratio.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            // Full-screen black backdrop: the ship's HUD is not visible while seated.
            Image backdrop = NewImage<Image>("Backdrop", root.transform);
            Stretch(backdrop.rectTransform);
            backdrop.color = Color.black;

            // The panel itself: a dark screen in the middle holding the drone, the text and
            // the launch button.
            Image panel = NewImage<Image>("Screen", root.transform);
            panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            // An 820 by 904 panel centred on the screen.
            panel.rectTransform.sizeDelta = new Vector2(820f, 904f);
            panel.color = ScreenColour;
            screen = panel;

            text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.rectTransform.SetParent(panel.rectTransform, false);
            text.rectTransform.anchorMin = Vector2.zero;
            text.rectTransform.anchorMax = Vector2.one;
            text.rectTransform.offsetMin = new Vector2(24f, 120f);       // room for the launch button
            text.rectTransform.offsetMax = new Vector2(-24f, -304f);
            // The drone preview at the top of the panel.
            preview = NewImage<RawImage>("DronePreview", panel.rectTransform);
            preview.rectTransform.anchorMin = preview.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            preview.rectTransform.pivot = new Vector2(0.5f, 1f);
            preview.rectTransform.sizeDelta = new Vector2(416f, PreviewHeight);
            preview.rectTransform.anchoredPosition = new Vector2(0f, -16f);
            // A quiet divider under the drone.
            Image divider = NewImage<Image>("Divider", panel.rectTransform);
            divider.rectTransform.anchorMin = divider.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            divider.rectTransform.sizeDelta = new Vector2(760f, 2f);
            divider.rectTransform.anchoredPosition = new Vector2(0f, -(16f + PreviewHeight + 8f));
            divider.color = new Color(TitleColour.r, TitleColour.g, TitleColour.b, 0.5f);

            // The launch button rides the bottom of the panel: a red frame around a fill
            // that turns red while the pointer is over it.
            Image button = NewImage<Image>("LaunchButton", panel.rectTransform);
            button.rectTransform.anchorMin = button.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            button.rectTransform.pivot = new Vector2(0.5f, 0f);
            button.rectTransform.sizeDelta = new Vector2(460f, LaunchHeight);
            button.rectTransform.anchoredPosition = new Vector2(0f, 20f);
            button.color = LaunchRed;
            launchButton = button.rectTransform;

            // A 5-unit inset leaves a frame of the button's colour showing around the fill.
            launchFill = NewImage<Image>("Fill", button.rectTransform);
            Stretch(launchFill.rectTransform);
            launchFill.rectTransform.offsetMin = new Vector2(5f, 5f);
            launchFill.rectTransform.offsetMax = new Vector2(-5f, -5f);

            launchLabel = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            launchLabel.rectTransform.SetParent(button.rectTransform, false);
            Stretch(launchLabel.rectTransform);
            launchLabel.alignment = TextAlignmentOptions.Center;
            launchLabel.fontSize = 40f;
            launchLabel.richText = true;
            // No graphic here receives raycasts; hover is worked out by hand from the mouse
            // position and TMP link tests.
            launchLabel.raycastTarget = false;
            buttonTexts.Add(launchLabel);

            text.alignment = TextAlignmentOptions.TopLeft;
            text.fontSize = 26f;
            text.color = TextColour;
            text.richText = true;
            text.raycastTarget = false;

            // The CRT treatment on top of the panel: a static texture tiled across with a
            // changing UV offset, and drifting scanlines.
            noise = NewImage<RawImage>("Static", root.transform);
            Stretch(noise.rectTransform);
            noise.texture = DroneRangeOverlay.CreateNoiseTexture();

            scanlines = NewImage<RawImage>("Scanlines", root.transform);
            Stretch(scanlines.rectTransform);
            scanlines.texture = ScanlineTexture;
            scanlines.color = new Color(1f, 1f, 1f, 0.35f);

            // MenuCursor lives on root, so its LateUpdate runs only while the menu is visible and
            // its OnDisable fires when the menu is hidden.
            root.AddComponent<MenuCursor>();
            root.SetActive(false);
        }

        /// <summary>
        /// The launch button: lit only when powered with the cooldown spent and no void jump
        /// under way, and labelled with what it is waiting for. Returns true while the mouse
        /// is over it.
        /// </summary>
        private static bool UpdateLaunchButton(DroneBayModule bay)
        {
            // Before Create has run there is no button, so nothing counts as hovered.
            if (launchButton == null)
            {
                return false;
            }
            float remaining = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID);
            bool powered = bay.Weapon.IsPowered;
            bool voidjump = HiveMindJump.JumpInProgress(ClientGame.Current?.PlayerShip);
            // Ready needs power, a spent cooldown and no void jump, all three together.
            bool ready = powered && remaining <= 0f && !voidjump;
            bool hovered = Mouse.current != null && RectTransformUtility.RectangleContainsScreenPoint(launchButton, Mouse.current.position.ReadValue(), null);
            // Red frame while ready, dimmed otherwise; the fill turns red under the pointer.
            launchButton.GetComponent<Image>().color = ready ? LaunchRed : new Color(LaunchRed.r * 0.45f, LaunchRed.g * 0.45f, LaunchRed.b * 0.45f, 1f);
            // The fill turns red only when the button is both hovered and ready. Hover is still
            // returned when not ready, so a click then still sets the launch flag and the caller
            // must check readiness.
            launchFill!.color = hovered && ready ? new Color(LaunchRed.r, LaunchRed.g, LaunchRed.b, 0.55f) : ScreenColour;
            string bind = $"<size=55%>  [{Plugin.LaunchKey.Value}]</size>";
            // Label order: void jump first, then power off, then the cooldown. For example, 7.4 s
            // left shows "READY IN 7 s".
            launchLabel!.text = ready ? "<b>LAUNCH DRONE</b>" + bind
                : voidjump ? "<b>VOID JUMP UNDER WAY</b>"
                : !powered ? "<b>POWER OFF</b>"
                : $"<b>READY IN {remaining:0} s</b>";
            launchLabel.color = ready ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            return hovered;
        }

        /// <summary>
        /// Animates what the panel draws on top of the screen: noise across everything,
        /// drifting scanlines, and a flicker in the brightness.
        /// </summary>
        private static void AnimateScreen()
        {
            // The config value is clamped to 0..1, and 0 switches the noise off.
            float strength = Mathf.Clamp01(Plugin.MenuStatic.Value);
            noise!.enabled = strength > 0f;
            // The noise alpha jitters between 75% and 125% of the strength each frame.
            noise.color = new Color(1f, 1f, 1f, strength * UnityEngine.Random.Range(0.75f, 1.25f));
            // A fresh random UV offset each frame, with the texture tiled 3 by 2, makes the static
            // move.
            noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 3f, 2f);
            // The texture is three texels high, so Screen.height / 3 repeats give one texel per
            // screen pixel row; 1080 pixels gives 360 repeats.
            float lines = Screen.height / 3f;
            // The offset scrolls 0.6 of a tile per second, so the lines drift upward.
            scanlines!.uvRect = new Rect(0f, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1f, lines);
            // The screen's own flicker.
            float flicker = 1f + ((UnityEngine.Random.value - 0.5f) * 0.12f * strength * 4f);
            screen!.color = new Color(ScreenColour.r * flicker, ScreenColour.g * flicker, ScreenColour.b * flicker, 1f);
            // The text and the drone art dim at random along with it.
            text!.alpha = Mathf.Lerp(1f, 0.85f + (UnityEngine.Random.value * 0.15f), strength * 4f);
            float artFlicker = Mathf.Lerp(1f, 0.85f + (UnityEngine.Random.value * 0.15f), strength * 4f);
            preview!.color = new Color(artFlicker, artFlicker, artFlicker, 1f);
        }

        private static void UpdatePreview(DroneType type)
        {
            // When the preview is switched off in the config, both the panel image and the 3D
            // preview are hidden.
            if (!Plugin.MenuPreview.Value)
            {
                preview!.enabled = false;
                DroneMenuPreview.Hide();
                return;
            }
            preview!.texture = DroneMenuPreview.Request(type);
            // The image stays hidden while no texture is ready yet.
            preview!.enabled = preview.texture != null;
        }

        /// <summary>
        /// The font of the ship's weapon control screen (its unpowered label), searched for
        /// at most every five seconds.
        /// </summary>
        private static void FindFont()
        {
            // Throttled to one search every five unscaled seconds. If nothing is found, Font is
            // set back to null.
            if (Time.unscaledTime < nextFontSearch)
            {
                return;
            }
            nextFontSearch = Time.unscaledTime + 5f;
            HUD_WeaponControlScreen? hud = TurretHud.Find();
            // Traverse reads the private unpoweredGroup field by reflection, and the search
            // includes inactive children.
            GameObject? group = hud != null ? Traverse.Create(hud).Field("unpoweredGroup").GetValue<GameObject>() : null;
            TMP_Text? label = group != null ? group.GetComponentInChildren<TMP_Text>(true) : null;
            Font = label != null ? label.font : null;
        }

        private static Texture2D? scanlineTexture;

        /// <summary>The menu's scanline texture, made once.</summary>
        internal static Texture2D ScanlineTexture
        {
            get
            {
                // Made on first access and then reused for the rest of the session.
                if (scanlineTexture == null)
                {
                    scanlineTexture = CreateScanlineTexture();
                }
                return scanlineTexture;
            }
        }

        /// <summary>
        /// The screen-line texture: a repeating row group - one opaque black row then two
        /// clear, at FilterMode.Point.
        /// </summary>
        private static Texture2D CreateScanlineTexture()
        {
            // Repeat wrapping is needed for the uvRect tiling, and Point filtering keeps the line
            // edges hard.
            Texture2D texture = new(1, 3, TextureFormat.RGBA32, false)
            {
                name = "VoidDrones_Scanlines",
                wrapMode = TextureWrapMode.Repeat,
                filterMode = FilterMode.Point,
            };
            texture.SetPixels32(new[]
            {
                new Color32(0, 0, 0, 255),
                new Color32(0, 0, 0, 0),
                new Color32(0, 0, 0, 0),
            });
            // Uploads without mipmaps and drops the CPU copy, so the pixels can't be read back
            // afterwards.
            texture.Apply(false, true);
            return texture;
        }

        private static T NewImage<T>(string name, Transform parent) where T : Graphic
        {
            T image = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
            image.rectTransform.SetParent(parent, false);
            // Turned off so none of these graphics takes pointer events.
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Fills the parent exactly; later lines may add offsets on top.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The menu shares the font the ship's own HUD uses, looked up once from the weapon
        /// control screen; before the menu exists, the font alone is searched for.
        /// </summary>
        internal static void Style()
        {
            if (styled || text == null)
            {
                // Before the menu exists, only the font is searched for, and only while none is
                // known yet.
                if (text == null && Font == null)
                {
                    FindFont();
                }
                return;
            }
            // Reads the same field as FindFont, but copies both the font and its shared material
            // onto every menu label.
            CG.Client.Player.HUD.HUD_WeaponControlScreen? hud = TurretHud.Find();
            GameObject? group = hud != null ? Traverse.Create(hud).Field("unpoweredGroup").GetValue<GameObject>() : null;
            TMP_Text? label = group != null ? group.GetComponentInChildren<TMP_Text>(true) : null;
            if (label != null)
            {
                text.font = label.font;
                text.fontSharedMaterial = label.fontSharedMaterial;
                foreach (TMP_Text button in buttonTexts)
                {
                    button.font = label.font;
                    button.fontSharedMaterial = label.fontSharedMaterial;
                }
                Font = label.font;
            }
            // Set even when no label is found, so the menu then keeps TMP's default font for the
            // rest of the session.
            styled = true;
        }

        /// <summary>
        /// Frees and shows the mouse cursor while the menu is up, and locks and hides it
        /// again when the menu goes away.
        /// </summary>
        private class MenuCursor : MonoBehaviour
        {
            private bool changed;

            private void LateUpdate()
            {
                // While input is blocked the cursor is left alone and changed stays as it was.
                if (Plugin.InputBlocked)
                {
                    return;
                }
                // Runs in LateUpdate, after the frame's Update calls, so these cursor settings are
                // the last ones made that frame.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                changed = true;
            }

            private void OnDisable()
            {
                // The cursor is locked again only if this component freed it and input isn't
                // blocked at the moment of hiding.
                if (changed && !Plugin.InputBlocked)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                    Cursor.visible = false;
                }
                changed = false;
            }
        }
    }
}
