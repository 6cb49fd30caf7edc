/*
 * Builds and drives a full-screen overlay menu for a drone bay. Each call to Update lazily creates
 * the canvas, styles it with a font taken from the turret HUD, animates CRT static, and rebuilds
 * the rich-text weapon list, the equipment tiles and the launch button. Hover is found from
 * TextMeshPro link boxes and RectTransform hit tests rather than UI raycasts, and number keys map
 * first to weapons, then to equipment. Update returns the weapon picked, equipment picks go
 * straight to DroneEquipment, and a launch-button click is held until TakeLaunchClick reads it.
 * All state is static, so one menu is shared, and owner records the bay that last drew it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CG.Client.Player.HUD;
using CG.Game;
using CG.Ship.Modules;
using CG.Space;
using Gameplay.CompositeWeapons;
using HarmonyLib;
using ResourceAssets;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VoidManager.Utilities;

namespace VoidDrones.Content;

/// <summary>The drone operator's weapon and equipment menu, drawn as an animated CRT screen in the turret HUD's own TextMeshPro font.</summary>
internal static class DroneWeaponMenu
{
	/// <summary>
	/// Hex colours written straight into rich-text color tags, so they keep their leading '#'.
	/// </summary>
	private const string LockedColour = "#6E7378";
	private const string CurrentColour = "#4DE6FF";

	/// <summary>Amber title colour - plain colour rather than monochrome: the static and scanlines supply the texture.</summary>
	private static readonly Color TitleColour = new Color(0.933f, 0.486f, 0.102f);
	private static readonly Color TextColour = new Color(0.85f, 0.95f, 1f, 0.95f);

	/// <summary>Keys 1-9.</summary>
	private static readonly Key[] NumberKeys =
	{
		Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
		Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
	};

	/// <summary>
	/// The overlay's root object, created once by Create and kept across scene loads; null until
	/// the first Update with a variant.
	/// </summary>
	private static GameObject root;
	private static TMP_Text text;
	/// <summary>
	/// True once Style has run its one styling pass over the menu texts.
	/// </summary>
	private static bool styled;
	/// <summary>
	/// The bay that last drew the menu; Hide ignores calls from any other bay while this is set.
	/// </summary>
	private static DroneBayModule owner;

	/// <summary>Each recipe's stats as read from a live composite turret, kept for the session.</summary>
	private static readonly Dictionary<GUIDUnion, (float Damage, float Rate, float Range)> SeenStats = new();
	/// <summary>
	/// Unscaled time before which ScanShipTurrets does nothing.
	/// </summary>
	private static float nextStatScan;

	/// <summary>Set by a click on the on-screen button.</summary>
	private static bool launchClicked;

	/// <summary>What the cursor was over last frame, so a hover sound plays once per link.</summary>
	private static string lastHover;

	/// <summary>The equipment tiles below the weapon list - child RectTransforms of the screen, which inherit its scale.</summary>
	private const float TileArea = 176f;
	/// <summary>
	/// Tiles are 240 wide and 142 high, laid out 256 apart, which leaves a 16 gap between them.
	/// </summary>
	private const float TileWidth = 240f;
	private const float TileHeight = 142f;
	private const float TileTextTop = 54f;
	private static RectTransform tileRow;
	private static TMP_Text tileHeader;

	/// <summary>
	/// Pool of tiles, grown by UpdateTiles and never shrunk; unused tiles are only deactivated.
	/// </summary>
	private static List<Tile> Tiles { get; } = new();

	/// <summary>The on-screen red launch button.</summary>
	private const float LaunchHeight = 84f;
	private static RectTransform launchButton;
	private static Image launchFill;
	private static TMP_Text launchLabel;
	private static readonly Color LaunchRed = new Color(0.9f, 0.12f, 0.1f, 1f);
	/// <summary>
	/// Texts besides the main list that Style gives the borrowed font; tile texts are not in it and
	/// get the font in UpdateTiles.
	/// </summary>
	private static readonly List<TMP_Text> buttonTexts = new();

	/// <summary>
	/// Draws the menu for one frame and handles its input. It returns the chosen weapon variant,
	/// which is the installed one if that is picked again, or null when nothing is picked, the pick
	/// is locked, or an equipment tile was chosen instead.
	/// </summary>
	public static ControllerVariant Update(DroneBayModule bay)
	{
		ControllerVariant variant = bay.Variant;
		if (variant == null)
		{
			Hide(bay);
			return null;
		}

		// Create must run before Style, since Style only styles once the main text exists.
		if (root == null)
		{
			Create();
		}
		Style();
		owner = bay;

		/// The pause menu or chat is open - invisible, no input taken.
		if (Plugin.InputBlocked)
		{
			root.SetActive(false);
			DroneMenuPreview.Hide();
			return null;
		}

		UpdatePreview(variant.Type.Type);
		AnimateScreen();

	 List<(ControllerVariant Item, bool Unlocked)> options = DroneWeaponSwap.Options(variant);
		ScanShipTurrets();
		// Link boxes are only read while the menu was already visible, so a menu that is only now
		// appearing reports no hover.
		string hovered = root.activeSelf ? LinkUnderMouse() : null;
		// Weapon links have ids like "w3", which parses to option 3; anything else gives -1.
		int hoveredOption = hovered != null && hovered.StartsWith("w") && int.TryParse(hovered.Substring(1), out int hIndex) ? hIndex : -1;
		// Tiles are laid out before the text is built and the button is updated, and weapons fill
		// the first keys, so the tile key labels start after options.Count.
		int hoveredEquipment = UpdateTiles(bay, options.Count);
		text.text = MenuText(bay, options, seated: true, hoveredOption);
		bool hoveringButton = UpdateLaunchButton(bay);

		/// The button eclipses links under it, so distinguish it by its own hover mark.
		string hoverNow = hoveringButton ? "launch" : hoveredOption >= 0 ? hovered : hoveredEquipment >= 0 ? $"e{hoveredEquipment}" : null;
		// Comparing with root.activeSelf before SetActive(true) stops a tick on the frame the menu
		// opens; a change to null plays nothing.
		if (hoverNow != lastHover && hoverNow != null && root.activeSelf)
		{
			AutopilotVoice.PlayEffect("menutick");
		}
		lastHover = hoverNow;

		root.SetActive(true);

		// Keyboard.current is null when no keyboard device exists, so input is skipped but the
		// menu stays drawn.
		if (Plugin.InputBlocked || Keyboard.current == null)
		{
			return null;
		}
		/// The TextMeshProUGUI under the menu isn't raycast-visible, so a link click is read from the mouse against the same text's own link boxes.
		bool clicked = Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame;
		// A click on the button only raises launchClicked, even while it reads not ready;
		// launching is left to whoever calls TakeLaunchClick.
		if (clicked && hoveringButton)
		{
			launchClicked = true;
			AutopilotVoice.PlayEffect("menuselect");
		}
		// Only the first nine weapons get a key or a line, matching the loop in MenuText.
		for (int i = 0; i < options.Count && i < NumberKeys.Length; i++)
		{
			if (Keyboard.current[NumberKeys[i]].wasPressedThisFrame || (clicked && hoveredOption == i))
			{
				(ControllerVariant item, bool unlocked) = options[i];
				AutopilotVoice.PlayEffect("menuselect");
				// Picking the installed weapon returns it unchanged, so the caller sees a pick
				// rather than null.
				if (item == variant)
				{
					return variant;
				}
				if (!unlocked)
				{
					Messaging.Notification($"{StripMk(item.WeaponName)}: find its blueprint first");
					return null;
				}
				return item;
			}
		}
		// Equipment is checked only when no weapon was picked this frame, because the weapon loop
		// returns first.
		Equipment[] shelf = DroneEquipment.OptionsFor(variant.Type.Type);
		for (int j = 0; j < shelf.Length; j++)
		{
			// Equipment j uses the key after the weapons: with three weapons, tile 0 is index 3 in
			// NumberKeys, which is Digit4; tiles past the ninth key can only be clicked.
			int key = options.Count + j;
			if (key < NumberKeys.Length && Keyboard.current[NumberKeys[key]].wasPressedThisFrame || (clicked && hoveredEquipment == j))
			{
				AutopilotVoice.PlayEffect("menuselect");
				if (!DroneEquipment.IsUnlocked(shelf[j], variant.Type.Type))
				{
					Messaging.Notification($"{DroneEquipment.NameOf(shelf[j], variant.Type.Type)}: needs the Fabricator at level {DroneEquipment.LevelOf(shelf[j])}");
					return null;
				}
				// Equipment is set on the bay directly and not returned, so the weapon result
				// stays null.
				DroneEquipment.Select(bay, shelf[j]);
				return null;
			}
		}
		return null;
	}

	/// <summary>Files a recipe's stats, ignoring any without damage or fire rate.</summary>
	internal static void RecordStats(GUIDUnion recipe, float damage, float rate, float range)
	{
		// A zero damage or rate would give a DPS of 0, so such readings never replace a stored
		// entry.
		if (damage > 0f && rate > 0f)
		{
			SeenStats[recipe] = (damage, rate, range);
		}
	}

	/// <summary>Reads the stats of the ship's own composite turrets (drone bays excluded), at most every five seconds, so turrets streamed in later are picked up.</summary>
	private static void ScanShipTurrets()
	{
		// Throttled on unscaled time, so it still rescans while time is scaled or paused.
		if (Time.unscaledTime < nextStatScan)
		{
			return;
		}
		nextStatScan = Time.unscaledTime + 5f;
		PlayerControlledShip ship = ClientGame.Current?.PlayerShip;
		if (ship == null)
		{
			return;
		}
		foreach (CompositeWeaponModule composite in ship.GetComponentsInChildren<CompositeWeaponModule>())
		{
			// Drone bays also carry a CompositeWeaponModule; they are skipped so only the ship's
			// own turrets supply stats.
			if (composite == null || composite.GetComponent<DroneBayModule>() != null)
			{
				continue;
			}
			ResourceAssetRef recipeRef = composite.CompositeDataRef;
			if (recipeRef == null || recipeRef.IsNull || composite.Damage == null || composite.FireRate == null || composite.Range == null)
			{
				continue;
			}
			// The base values are stored, keyed by the recipe's asset GUID, the same key StatsText
			// looks up through BaseRecipeGuid.
			RecordStats(recipeRef.AssetGuid, composite.Damage.BaseValue, composite.FireRate.BaseValue, composite.Range.BaseValue);
		}
	}

	/// <summary>The option's DPS and range, with what swapping to it changes.</summary>
	private static string StatsText(ControllerVariant variant, ControllerVariant current)
	{
		// An option whose recipe has not yet been seen on a live turret shows no stats at all.
		if (!SeenStats.TryGetValue(variant.BaseRecipeGuid, out (float Damage, float Rate, float Range) stats))
		{
			return "";
		}
		// DPS is damage times fire rate: damage 20 at rate 2.5 gives DPS 50.
		float dps = stats.Damage * stats.Rate;
		string text = $"  <size=65%>DPS {dps:0}";
		// Deltas against the installed weapon are shown only for other options, and only when the
		// installed one's stats are known too.
		if (variant != current && SeenStats.TryGetValue(current.BaseRecipeGuid, out (float Damage, float Rate, float Range) cur))
		{
			text += Delta(dps - cur.Damage * cur.Rate, "0");
			text += $"  RANGE {stats.Range:0}{Delta(stats.Range - cur.Range, "0")}";
		}
		else
		{
			text += $"  RANGE {stats.Range:0}";
		}
		return text + "</size>";
	}

	/// <summary>
	/// Formats a change in green with a plus or in red with its minus sign; changes under 0.5 would
	/// round to 0 with format "0", so they show nothing. For example 12.3 gives "(+12)" and -7.8
	/// gives "(-8)".
	/// </summary>
	private static string Delta(float delta, string format) =>
		Mathf.Abs(delta) < 0.5f ? "" :
		delta > 0f ? " <color=#3DDC5A>(+" + delta.ToString(format) + ")</color>" :
		" <color=#FF6A4D>(" + delta.ToString(format) + ")</color>";

	/// <summary>
	/// Reads and clears the click flag, so each click is reported once.
	/// </summary>
	public static bool TakeLaunchClick()
	{
		bool clicked = launchClicked;
		launchClicked = false;
		return clicked;
	}

	/// <summary>The link id under the mouse, if any - null when not over the menu text.</summary>
	private static string LinkUnderMouse()
	{
		if (Mouse.current == null || text == null)
		{
			return null;
		}
		// The camera is null because the canvas is a screen-space overlay.
		int index = TMP_TextUtilities.FindIntersectingLink(text, Mouse.current.position.ReadValue(), null);
		// The index is bounds-checked against linkCount because linkInfo can be longer than the
		// number of links in use.
		if (index < 0 || index >= text.textInfo.linkCount)
		{
			return null;
		}
		return text.textInfo.linkInfo[index].GetLinkID();
	}

	/// <summary>
	/// Builds the rich-text body of the menu. The seated flag switches between the in-seat list and
	/// the equipment line plus seat prompt, and hovered is the option index to highlight, or -1 for
	/// none.
	/// </summary>
	internal static string MenuText(DroneBayModule bay, List<(ControllerVariant Item, bool Unlocked)> options, bool seated, int hovered = -1)
	{
		ControllerVariant current = bay.Variant;
		StringBuilder sb = new();
		// Tier is zero-based, so tier 0 reads MK1.
		sb.Append($"<color=#{ColorUtility.ToHtmlStringRGB(TitleColour)}><b>{current.Type.ControllerName.ToUpperInvariant()}  MK{current.Tier + 1}</b></color>\n");
		sb.Append(bay.Weapon.IsPowered
			? "<size=80%><color=#4DE6FF>POWER ON</color></size>\n"
			: $"<size=80%><color=#{ColorUtility.ToHtmlStringRGB(TitleColour)}>POWER OFF - SWITCH THE CONTROLLER ON TO LAUNCH</color></size>\n");
		/// The bay's installed upgrades.
		HashSet<DroneUpgrade> upgrades = DroneUpgrades.Installed(bay);
		if (upgrades.Count > 0)
		{
			// Upgrade names drop the word "Drone " and are joined on one line with their bonus,
			// such as NAME (BONUS).
			sb.Append("<size=80%><color=#4DE6FF>UPGRADES: "
				+ string.Join(",  ", upgrades.Select(u => DroneUpgrades.NameOf(u).Replace("Drone ", "").ToUpperInvariant() + " (" + DroneUpgrades.BonusOf(u) + ")"))
				+ "</color></size>\n");
		}
		/// The seated player's drone kills this run, named when it isn't the local player.
		Photon.Realtime.Player occupant = DroneFeed.OccupantOf(bay);
		// With no occupant the count is 0 and the line is left out.
		int runKills = occupant != null ? DroneFeed.KillsOf(occupant.ActorNumber) : 0;
		if (runKills > 0)
		{
			// The local player's own line gets no name prefix.
			string who = occupant.IsLocal ? "" : occupant.NickName.ToUpperInvariant() + ": ";
			sb.Append($"<size=80%><color=#FF6A4D>{who}DRONE KILLS THIS RUN: {runKills}</color></size>\n");
		}
		sb.Append("<size=80%>SELECT WEAPON</size>\n\n");
		for (int i = 0; i < options.Count && i < NumberKeys.Length; i++)
		{
			(ControllerVariant item, bool unlocked) = options[i];
			string name = StripMk(item.WeaponName);
			// The link id "w{i}" is what Update parses back into hoveredOption.
			sb.Append($"<link=\"w{i}\">");
			if (i == hovered)
			{
				sb.Append("<mark=#FFFFFF22>");
			}
			if (item == current)
			{
				/// The installed weapon always reads as installed, never as not found.
				sb.Append($"<color={CurrentColour}>[{i + 1}]  {name}  <size=80%>(INSTALLED)</size></color>\n");
			}
			else if (item == bay.PendingWeapon)
			{
				sb.Append($"<color=#{ColorUtility.ToHtmlStringRGB(TitleColour)}>[{i + 1}]  {name}  <size=80%>(SELECTED - LEAVE SEAT TO INSTALL)</size></color>\n");
			}
			else if (unlocked)
			{
				sb.Append($"[{i + 1}]  {name}\n");
			}
			else
			{
				sb.Append($"<color={LockedColour}>[{i + 1}]  {name}  <size=80%>(BLUEPRINT NOT FOUND)</size></color>\n");
			}
			// Each option line ends in '\n', so inserting at Length - 1 puts stats, then the mark
			// close, then the link close in order before that newline, leaving the tags nested
			// inside one line.
			sb.Insert(sb.Length - 1, StatsText(item, current));
			if (i == hovered)
			{
				sb.Insert(sb.Length - 1, "</mark>");
			}
			sb.Insert(sb.Length - 1, "</link>");
		}
		// Only the unseated view shows the selected equipment and its drop key, since seated
		// players have the tiles.
		if (!seated)
		{
			DroneType type = current.Type.Type;
			sb.Append($"\n<size=80%>EQUIPMENT [{Plugin.MineDropKey.Value}]: <color={CurrentColour}>{DroneEquipment.NameOf(DroneEquipment.Selected(bay), type).ToUpperInvariant()}</color></size>\n");
		}

		// The cooldown is keyed by the bay weapon's Photon view id, the same key
		// UpdateLaunchButton reads.
		float remaining = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID);
		if (remaining > 0f)
		{
			sb.Append($"\n<color=#{ColorUtility.ToHtmlStringRGB(TitleColour)}><b>{(DroneCooldowns.Repairing(bay) ? "REPAIRING DRONE - READY IN" : "NEXT DRONE READY IN")} {remaining:0} s</b></color>\n");
		}
		// Seated with one option or fewer, there is nothing to swap, so no footer is added.
		sb.Append(!seated
			? "\n<size=75%>Take the seat to pick a weapon and launch.</size>"
			: options.Count <= 1 ? "" : seated
				? "\n<size=70%>A new weapon is fitted when you leave the seat (the controller is rebuilt at the same Mk; its ammo and mod sockets must be empty).</size>"
				: "\n<size=75%>Take the seat to pick a weapon and launch.</size>");
		return sb.ToString();
	}

	public static void Hide(DroneBayModule bay)
	{
		// Hiding is skipped when another bay owns the menu, so one bay cannot close a menu another
		// bay is drawing.
		if (root == null || (owner != bay && owner != null))
		{
			return;
		}
		root.SetActive(false);
		owner = null;
		DroneMenuPreview.Hide();
	}

	internal static string StripMk(string name)
	{
		// Cuts at the last " Mk" in any case: "Autocannon Mk2" gives "Autocannon". A match at
		// index 0 leaves the name whole, so the result is never empty.
		int mk = name.LastIndexOf(" Mk", StringComparison.OrdinalIgnoreCase);
		return mk > 0 ? name.Substring(0, mk) : name;
	}

	/// <summary>The screen colour - nearly black with a faint teal cast.</summary>
	internal static readonly Color ScreenColour = new Color(0.02f, 0.06f, 0.07f, 1f);
	private static RawImage noise;
	private static RawImage scanlines;

	private static Image screen;
	/// <summary>The selected drone's preview picture above the list.</summary>
	private const float PreviewHeight = 260f;
	private static RawImage preview;
	private static float nextFontSearch;

	/// <summary>The classic scanline mask - a 1x3 texture (black line / two clear rows), tiled over the whole background.</summary>
	private static Texture2D scanlineTexture;
	/// <summary>
	/// Created on first use and cached afterwards.
	/// </summary>
	internal static Texture2D ScanlineTexture => scanlineTexture != null ? scanlineTexture : scanlineTexture = CreateScanlineTexture();
	private static Texture2D CreateScanlineTexture()
	{
		Texture2D texture = new Texture2D(1, 3, TextureFormat.RGBA32, false) { name = "VoidDrones_Scanlines" };
		texture.wrapMode = TextureWrapMode.Repeat;
		texture.filterMode = FilterMode.Point;
		// Rows are black and opaque, then two clear: one dark line every three pixels once tiled.
		texture.SetPixels32(new Color32[] { new Color32(0, 0, 0, 255), new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0) });
		// The second argument frees the CPU copy of the pixels, so the texture cannot be read or
		// edited afterwards.
		texture.Apply(false, true);
		return texture;
	}

	/// <summary>The turret HUD's font, once found.</summary>
	internal static TMP_FontAsset Font;
	private static void FindFont()
	{
		/// Borrows the font of the turret HUD's unpowered screen, looking at most every five seconds.
		if (Time.unscaledTime < nextFontSearch)
		{
			return;
		}
		nextFontSearch = Time.unscaledTime + 5f;
		HUD_WeaponControlScreen hud = TurretHud.Find();
		// unpoweredGroup is read through Harmony's Traverse, by field name.
		GameObject unpoweredGroup = hud != null ? Traverse.Create(hud).Field("unpoweredGroup").GetValue<GameObject>() : null;
		// The true argument includes inactive children, since the unpowered group may be hidden
		// while the turret has power.
		TMP_Text donor = unpoweredGroup != null ? unpoweredGroup.GetComponentInChildren<TMP_Text>(true) : null;
		Font = donor != null ? donor.font : null;
	}

	/// <summary>Builds the overlay once: a black backdrop, the screen with the preview, divider, weapon list, launch button and equipment tiles, and the static and scanlines over it all.</summary>
	private static void Create()
	{
		root = new GameObject("VoidDrones_WeaponMenu");
		// Kept across scene loads, so Create is only ever needed once.
		UnityEngine.Object.DontDestroyOnLoad(root);
		Canvas canvas = root.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// sortingOrder 50 draws this canvas above overlay canvases with lower orders.
		canvas.sortingOrder = 50;
		CanvasScaler scaler = root.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920f, 1080f);
		// matchWidthOrHeight 1 scales by height alone, so at 2160 pixels high everything is drawn
		// at twice its size.
		scaler.matchWidthOrHeight = 1f;

		Image backdrop = NewImage<Image>("Backdrop", root.transform);
		Stretch(backdrop.rectTransform);
		backdrop.color = Color.black;

		Image panel = NewImage<Image>("Screen", root.transform);
		panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
		panel.rectTransform.sizeDelta = new Vector2(820f, 1040f);
		panel.color = ScreenColour;
		screen = panel;

		text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
		text.rectTransform.SetParent(panel.rectTransform, false);
		text.rectTransform.anchorMin = Vector2.zero;
		text.rectTransform.anchorMax = Vector2.one;
		// The bottom inset of 296 clears the tile row, which runs from 114 to 290, and the button
		// below it, which runs from 20 to 104.
		text.rectTransform.offsetMin = new Vector2(24f, 296f);
		// The top inset of 304 clears the preview, 16 to 276 from the top, and the divider at 284.
		text.rectTransform.offsetMax = new Vector2(-24f, -304f);

		preview = NewImage<RawImage>("DronePreview", panel.rectTransform);
		preview.rectTransform.anchorMin = preview.rectTransform.anchorMax = new Vector2(0.5f, 1f);
		preview.rectTransform.pivot = new Vector2(0.5f, 1f);
		preview.rectTransform.sizeDelta = new Vector2(416f, PreviewHeight);
		preview.rectTransform.anchoredPosition = new Vector2(0f, -16f);

		Image divider = NewImage<Image>("Divider", panel.rectTransform);
		divider.rectTransform.anchorMin = divider.rectTransform.anchorMax = new Vector2(0.5f, 1f);
		divider.rectTransform.sizeDelta = new Vector2(760f, 2f);
		divider.rectTransform.anchoredPosition = new Vector2(0f, -284f);
		divider.color = new Color(TitleColour.r, TitleColour.g, TitleColour.b, 0.5f);

		Image button = NewImage<Image>("LaunchButton", panel.rectTransform);
		button.rectTransform.anchorMin = button.rectTransform.anchorMax = new Vector2(0.5f, 0f);
		button.rectTransform.pivot = new Vector2(0.5f, 0f);
		button.rectTransform.sizeDelta = new Vector2(460f, LaunchHeight);
		button.rectTransform.anchoredPosition = new Vector2(0f, 20f);
		button.color = LaunchRed;
		launchButton = button.rectTransform;
		// The fill is inset 5 on each side, so the button's own colour shows as a 5-pixel border
		// around it.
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
		launchLabel.raycastTarget = false;
		buttonTexts.Add(launchLabel);

		// The tile row is anchored bottom-centre; its tiles are positioned from its middle.
		tileRow = new GameObject("EquipmentTiles", typeof(RectTransform)).GetComponent<RectTransform>();
		tileRow.SetParent(panel.rectTransform, false);
		tileRow.anchorMin = tileRow.anchorMax = new Vector2(0.5f, 0f);
		tileRow.pivot = new Vector2(0.5f, 0f);
		tileRow.sizeDelta = new Vector2(780f, TileArea);
		tileRow.anchoredPosition = new Vector2(0f, 114f);
		tileHeader = new GameObject("Header", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
		tileHeader.rectTransform.SetParent(tileRow, false);
		tileHeader.rectTransform.anchorMin = new Vector2(0f, 1f);
		tileHeader.rectTransform.anchorMax = new Vector2(1f, 1f);
		tileHeader.rectTransform.pivot = new Vector2(0.5f, 1f);
		tileHeader.rectTransform.sizeDelta = new Vector2(0f, 26f);
		tileHeader.fontSize = 20f;
		tileHeader.alignment = TextAlignmentOptions.Left;
		tileHeader.raycastTarget = false;
		tileHeader.richText = true;
		buttonTexts.Add(tileHeader);

		text.alignment = TextAlignmentOptions.TopLeft;
		text.fontSize = 26f;
		text.color = TextColour;
		text.richText = true;
		text.raycastTarget = false;

		// Static and scanlines are added after the screen, so they draw over everything, and
		// NewImage keeps them from catching clicks.
		noise = NewImage<RawImage>("Static", root.transform);
		Stretch(noise.rectTransform);
		noise.texture = DroneRangeOverlay.CreateNoiseTexture();
		scanlines = NewImage<RawImage>("Scanlines", root.transform);
		Stretch(scanlines.rectTransform);
		scanlines.texture = ScanlineTexture;
		scanlines.color = new Color(1f, 1f, 1f, 0.35f);

		// MenuCursor lives on root, so it only runs while the menu is active.
		root.AddComponent<MenuCursor>();
		// The menu starts hidden; Update shows it once it has content.
		root.SetActive(false);
	}

	private static void UpdatePreview(DroneType type)
	{
		if (!Plugin.MenuPreview.Value)
		{
			preview.enabled = false;
			DroneMenuPreview.Hide();
			return;
		}
		// The preview is only enabled once DroneMenuPreview returns a texture.
		preview.texture = DroneMenuPreview.Request(type);
		preview.enabled = preview.texture != null;
	}

	/// <summary>Sets the on-screen button's colour and label; returns whether the cursor is over it.</summary>
	private static bool UpdateLaunchButton(DroneBayModule bay)
	{
		if (launchButton == null)
		{
			return false;
		}
		float remaining = DroneCooldowns.Remaining(bay.Weapon.photonView.ViewID);
		bool powered = bay.Weapon.IsPowered;
		bool jumping = HiveMindJump.JumpInProgress(ClientGame.Current?.PlayerShip);
		// Ready needs power, a finished cooldown and no jump in progress.
		bool ready = powered && remaining <= 0f && !jumping;
		bool hovering = Mouse.current != null && RectTransformUtility.RectangleContainsScreenPoint(launchButton, Mouse.current.position.ReadValue());
		// When not ready the border is dimmed to 45% of the launch red.
		launchButton.GetComponent<Image>().color = ready
			? LaunchRed
			: new Color(LaunchRed.r * 0.45f, LaunchRed.g * 0.45f, LaunchRed.b * 0.45f, 1f);
		// The fill turns translucent red only when hovered and ready; otherwise it matches the
		// screen, so only the border shows red.
		launchFill.color = hovering && ready ? new Color(LaunchRed.r, LaunchRed.g, LaunchRed.b, 0.55f) : ScreenColour;
		string key = $"<size=55%>  [{Plugin.LaunchKey.Value}]</size>";
		// Label priority: a void jump first, then power off, then the countdown.
		launchLabel.text = ready
			? $"<b>LAUNCH DRONE</b>{key}"
			: jumping ? "<b>VOID JUMP UNDER WAY</b>" : !powered ? "<b>POWER OFF</b>" : $"<b>READY IN {remaining:0} s</b>";
		launchLabel.color = ready ? Color.white : new Color(1f, 1f, 1f, 0.45f);
		return hovering;
	}

	/// <summary>Static, scrolling scanlines and flicker at the configured static strength.</summary>
	private static void AnimateScreen()
	{
		float snow = Mathf.Clamp01(Plugin.MenuStatic.Value);
		noise.enabled = snow > 0f;
		// Static alpha is the strength times a random 0.75 to 1.25 each frame, so a strength of
		// 0.4 gives 0.3 to 0.5.
		noise.color = new Color(1f, 1f, 1f, snow * UnityEngine.Random.Range(0.75f, 1.25f));
		// A random offset each frame with 3x2 tiling makes the noise shimmer.
		noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 3f, 2f);
		/// The scanline mask is tiled down the screen at a third of its height, so the lines stay evenly spaced.
		float band = Screen.height / 3f;
		// Tiling the 3-row texture Screen.height / 3 times gives about one texel per screen row:
		// at 1080 high, 360 repeats make 1080 rows. The offset scrolls and wraps every 1 / 0.6
		// seconds.
		scanlines.uvRect = new Rect(0f, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1f, band);
		// Flicker spreads by ±0.24 times the strength: at 0.25 the screen brightness varies by
		// ±6%.
		float flicker = 1f + (UnityEngine.Random.value - 0.5f) * 0.12f * snow * 4f;
		screen.color = new Color(ScreenColour.r * flicker, ScreenColour.g * flicker, ScreenColour.b * flicker, 1f);
		// The lerp factor is clamped, so any strength from 0.25 up gives the full 0.85 to 1.0
		// alpha swing.
		text.alpha = Mathf.Lerp(1f, 0.85f + UnityEngine.Random.value * 0.15f, snow * 4f);
		/// The preview image flickers with the same strength.
		float previewDim = Mathf.Lerp(1f, 0.85f + UnityEngine.Random.value * 0.15f, snow * 4f);
		preview.color = new Color(previewDim, previewDim, previewDim, 1f);
	}

	/// <summary>The strip of equipment slots under the list - icon, name, description, a lock when the Fabricator hasn't reached its level; returns the tile under the mouse, if any.</summary>
	private static int UpdateTiles(DroneBayModule bay, int weaponCount)
	{
		if (tileRow == null)
		{
			return -1;
		}
		DroneType type = bay.Variant.Type.Type;
		Equipment[] shelf = DroneEquipment.OptionsFor(type);
		Equipment selected = DroneEquipment.Selected(bay);
		tileHeader.text = $"<color=#{ColorUtility.ToHtmlStringRGB(TitleColour)}>EQUIPMENT</color>  <size=80%>[{Plugin.MineDropKey.Value}] WHILE FLYING</size>";
		int hovered = -1;
		// With no mouse, the point (-1, -1) is off screen and hovers nothing.
		Vector2 mouse = Mouse.current != null ? Mouse.current.position.ReadValue() : new Vector2(-1f, -1f);
		// Total row width: three tiles give 3 × 240 + 2 × 16 = 752.
		float width = shelf.Length * TileWidth + (shelf.Length - 1) * 16f;
		// Runs over the larger of pool and shelf, adding tiles as needed and hiding the spares.
		for (int i = 0; i < Mathf.Max(Tiles.Count, shelf.Length); i++)
		{
			if (i >= Tiles.Count)
			{
				Tiles.Add(NewTile());
			}
			Tile tile = Tiles[i];
			bool used = i < shelf.Length;
			tile.Rect.gameObject.SetActive(used);
			if (!used)
			{
				continue;
			}
			// Centres the row: with 752 width, tile 0 sits at -376 + 120 = -256, tile 1 at 0 and
			// tile 2 at 256.
			tile.Rect.anchoredPosition = new Vector2(-width * 0.5f + 120f + i * 256f, 0f);
			bool unlocked = DroneEquipment.IsUnlocked(shelf[i], type);
			bool active = shelf[i] == selected;
			bool over = RectTransformUtility.RectangleContainsScreenPoint(tile.Rect, mouse);
			// Tiles do not overlap, so at most one can hold the mouse.
			if (over)
			{
				hovered = i;
			}
			Color border = active ? new Color(0.3f, 0.9f, 1f, 1f) : unlocked ? new Color(0.5f, 0.55f, 0.6f, 1f) : new Color(0.25f, 0.27f, 0.3f, 1f);
			tile.Border.color = border;
			tile.Fill.color = over && unlocked ? new Color(0.08f, 0.2f, 0.24f, 1f) : ScreenColour;
			tile.Icon.sprite = IconFactory.EquipmentIcon(shelf[i]);
			tile.Icon.color = unlocked ? (active ? new Color(0.3f, 0.9f, 1f, 1f) : Color.white) : new Color(1f, 1f, 1f, 0.3f);
			// Matches Update's key mapping: with two weapons, tile 0 shows [3].
			int key = weaponCount + i + 1;
			tile.Title.text = $"<b>{DroneEquipment.NameOf(shelf[i], type).ToUpperInvariant()}</b>  <size=75%>[{key}]</size>";
			tile.Title.color = unlocked ? Color.white : new Color(1f, 1f, 1f, 0.4f);
			tile.Info.text = !unlocked
				? $"<color={LockedColour}>FABRICATOR LEVEL {DroneEquipment.LevelOf(shelf[i])}</color>"
				: active
					? $"<color={CurrentColour}>SELECTED</color>  " + DroneEquipment.DescriptionOf(shelf[i], type).ToUpperInvariant()
					: DroneEquipment.DescriptionOf(shelf[i], type).ToUpperInvariant();
			/// The repair plate tile shows how many plates are left on the shelf.
			int plates = shelf[i] == Equipment.RepairPlate ? DroneSupport.PlatesOnShelf(bay) : -1;
			if (plates >= 0)
			{
				tile.Info.text += $"\n<color={(plates > 0 ? CurrentColour : "#FF6A4D")}>PLATES ON SHELF {plates}/{2}</color>";
			}
			/// The turret HUD's font, once found.
			if (Font != null)
			{
				// Applied every frame, which also reaches tiles added after Style ran.
				tile.Title.font = tile.Info.font = Font;
			}
		}
		return hovered;
	}

	/// <summary>
	/// Builds a tile under tileRow: a border image, an inset fill, an icon at the top left, a title
	/// across the top and info text to the right of the icon.
	/// </summary>
	private static Tile NewTile()
	{
		Tile tile = new();
		tile.Border = NewImage<Image>("Tile", tileRow);
		tile.Rect = tile.Border.rectTransform;
		tile.Rect.anchorMin = tile.Rect.anchorMax = new Vector2(0.5f, 0f);
		tile.Rect.pivot = new Vector2(0.5f, 0f);
		tile.Rect.sizeDelta = new Vector2(TileWidth, TileHeight);
		tile.Fill = NewImage<Image>("Fill", tile.Rect);
		Stretch(tile.Fill.rectTransform);
		tile.Fill.rectTransform.offsetMin = new Vector2(3f, 3f);
		tile.Fill.rectTransform.offsetMax = new Vector2(-3f, -3f);

		tile.Icon = NewImage<Image>("Icon", tile.Rect);
		tile.Icon.rectTransform.anchorMin = tile.Icon.rectTransform.anchorMax = new Vector2(0f, 1f);
		tile.Icon.rectTransform.pivot = new Vector2(0f, 1f);
		tile.Icon.rectTransform.sizeDelta = new Vector2(72f, 72f);
		// The icon starts TileTextTop below the top, level with the top of the info text.
		tile.Icon.rectTransform.anchoredPosition = new Vector2(8f, -TileTextTop);
		tile.Icon.preserveAspect = true;

		tile.Title = new GameObject("Title", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
		tile.Title.rectTransform.SetParent(tile.Rect, false);
		tile.Title.rectTransform.anchorMin = new Vector2(0f, 1f);
		tile.Title.rectTransform.anchorMax = new Vector2(1f, 1f);
		tile.Title.rectTransform.pivot = new Vector2(0.5f, 1f);
		tile.Title.rectTransform.sizeDelta = new Vector2(-16f, 44f);
		tile.Title.rectTransform.anchoredPosition = new Vector2(0f, -6f);
		tile.Title.fontSize = 18f;
		tile.Title.alignment = TextAlignmentOptions.Center;
		tile.Title.enableWordWrapping = true;
		tile.Title.enableAutoSizing = true;
		tile.Title.fontSizeMin = 13f;
		tile.Title.fontSizeMax = 18f;
		tile.Title.verticalAlignment = VerticalAlignmentOptions.Middle;
		tile.Title.overflowMode = TextOverflowModes.Ellipsis;

		tile.Info = new GameObject("Info", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
		tile.Info.rectTransform.SetParent(tile.Rect, false);
		tile.Info.rectTransform.anchorMin = new Vector2(0f, 0f);
		tile.Info.rectTransform.anchorMax = new Vector2(1f, 1f);
		/// Under the title, right of the icon.
		tile.Info.rectTransform.offsetMin = new Vector2(86f, 8f);
		tile.Info.rectTransform.offsetMax = new Vector2(-8f, -TileTextTop);
		tile.Info.fontSize = 13f;
		tile.Info.alignment = TextAlignmentOptions.TopLeft;
		tile.Info.color = TextColour;
		TMP_Text[] tileTexts = { tile.Title, tile.Info };
		foreach (TMP_Text t in tileTexts)
		{
			t.richText = true;
			t.raycastTarget = false;
		}
		return tile;
	}

	/// <summary>
	/// Creates a named UI graphic under parent, keeping local layout, with raycasts off so it never
	/// blocks the mouse.
	/// </summary>
	private static T NewImage<T>(string name, Transform parent) where T : Graphic
	{
		T image = new GameObject(name, typeof(RectTransform)).AddComponent<T>();
		image.rectTransform.SetParent(parent, false);
		image.raycastTarget = false;
		return image;
	}

	/// <summary>
	/// Fills the parent completely.
	/// </summary>
	private static void Stretch(RectTransform rect)
	{
		rect.anchorMin = Vector2.zero;
		rect.anchorMax = Vector2.one;
		rect.offsetMin = rect.offsetMax = Vector2.zero;
	}

	/// <summary>
	/// Styles the menu texts once in the turret HUD's font; before the menu exists, it only looks
	/// for the font. Called each Update, and styled is set after the first pass, so the donor
	/// lookup runs once.
	/// </summary>
	internal static void Style()
	{
		/// Styles the menu texts once in the turret HUD's font; before the menu exists, only looks for the font.
		if (styled || text == null)
		{
			if (text == null && Font == null)
			{
				FindFont();
			}
			return;
		}
		HUD_WeaponControlScreen hud = TurretHud.Find();
		GameObject unpoweredGroup = hud != null ? Traverse.Create(hud).Field("unpoweredGroup").GetValue<GameObject>() : null;
		TMP_Text donor = unpoweredGroup != null ? unpoweredGroup.GetComponentInChildren<TMP_Text>(true) : null;
		// With no donor, the texts keep their default font.
		if (donor != null)
		{
			text.font = donor.font;
			text.fontSharedMaterial = donor.fontSharedMaterial;
			foreach (TMP_Text t in buttonTexts)
			{
				t.font = donor.font;
				t.fontSharedMaterial = donor.fontSharedMaterial;
			}
			Font = donor.font;
		}
		styled = true;
	}

	/// <summary>Frees and shows the cursor while the menu is up, and locks and hides it again when the menu closes.</summary>
	private class MenuCursor : MonoBehaviour
	{
		/// <summary>
		/// Records that this component unlocked the cursor, so OnDisable only relocks a cursor it
		/// freed.
		/// </summary>
		private bool changed;

		/// <summary>
		/// Runs in LateUpdate so the unlock comes after cursor changes made in other Update calls.
		/// </summary>
		private void LateUpdate()
		{
			if (Plugin.InputBlocked)
			{
				return;
			}
			Cursor.lockState = CursorLockMode.None;
			Cursor.visible = true;
			changed = true;
		}

		/// <summary>
		/// Relocking is skipped while input is blocked, leaving the pause menu or chat in charge of
		/// the cursor.
		/// </summary>
		private void OnDisable()
		{
			if (changed && !Plugin.InputBlocked)
			{
				Cursor.lockState = CursorLockMode.Locked;
				Cursor.visible = false;
			}
			changed = false;
		}
	}

	/// <summary>
	/// References to one equipment tile's parts; Rect is the Border image's own RectTransform.
	/// </summary>
	private sealed class Tile
	{
		public RectTransform Rect;
		public Image Border;
		public Image Fill;
		public Image Icon;
		public TMP_Text Title;
		public TMP_Text Info;
	}
}
