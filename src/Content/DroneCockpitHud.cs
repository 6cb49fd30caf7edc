using System.Collections.Generic;
using CG.Client.Player.HUD;
using CG.Game;
using Gameplay.Space;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VoidDrones.Content;

/// <summary>
/// A cockpit display drawn on a screen-space canvas centred on the camera.
/// The pitch ladder follows the player ship's horizon as seen from the camera.
/// The flight path marker shows where the drone is actually moving. The speed
/// and hull readouts sit on a "glass" that sways with the drone's turn rate.
/// </summary>
internal static class DroneCockpitHud
{
    private const float LadderStep = 10f;
    private const int LadderRungs = 6;
    private const float LadderLimit = 330f;
    private const float SwayPerDegree = 0.35f;
    private const float SwayLimit = 70f;
    private const float SwayTime = 0.15f;

    private static GameObject root;
    private static RectTransform rootRect, glass, horizon, flightPath;
    private static CanvasGroup flightPathAlpha;
    private static readonly List<(RectTransform rect, float pitch)> Rungs = new();
    private static readonly List<Graphic> Tinted = new();
    private static Color tint = Color.white;
    private static Vector3 smoothedVelocity;
    private static Vector3 velocitySpring;
    private static bool velocitySmoothing;
    private const float VelocitySmoothTime = 0.08f;
    private static GameObject reverseMark;
    private static TMP_Text speed, hull;
    private static bool styled;

    /// <summary>The inertial sway, in screen pixels.</summary>
    public static Vector2 SwayPixels { get; private set; }

    private static Vector2 sway;
    private static DroneController cockpitDrone, swayDrone;
    private static Vector2 swayVelocity;

    public static bool Active =>
        root != null && root.activeSelf;

    public static void Show(DroneController drone)
    {
        // When the setting is off or there is no drone, this behaves as a Hide, so a stale cockpit
        // is never left on screen.
        if (!Plugin.CockpitHud.Value || drone == null) { Hide(); return; }
        cockpitDrone = drone;

        EnsureDriver();
    }

    /// <summary>A persistent object that hosts the late-frame update for the
    /// sway and the display.</summary>
    private static GameObject driver;

    private static void EnsureDriver()
    {
        if (driver == null)
        {
            driver = new GameObject("VoidDrones_HudLateDriver");
            // The driver and the canvas both survive scene loads. They are made once and reused.
            Object.DontDestroyOnLoad(driver);
            driver.AddComponent<LateDriver>();
        }
    }

    /// <summary>Runs late in the frame: advances the sway, then draws or hides
    /// the display, then ticks the HUD frame.</summary>
    [DefaultExecutionOrder(30000)]
    private class LateDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            TickSway();
            // The execution order of 30000 makes this run after most other LateUpdates, so the
            // camera has already moved for the frame before the display is placed against it.
            if (cockpitDrone != null) Draw(cockpitDrone);
            else if (Active) Hide();

            DroneHudFrame.LateTick();
        }
    }

    private static void Draw(DroneController drone)
    {
        var camera = CinemachineBrainUpdater.Instance != null
            ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
        if (camera == null) { Hide(); return; }

        if (root == null) Create();
        // This is retried every frame until the turret HUD's font can be found, and stops once it
        // has been applied.
        Style();
        SetTint(DroneTypeDef.Get(drone.Type).Palette.StrongTint);

        // With the scaler matching height, the canvas is 1080 units tall, so on a 2160-pixel
        // screen this is 2. Before the first layout the height can be zero, so 1 is used instead
        // of dividing by it.
        float scale = rootRect.rect.height > 0f
            ? Screen.height / rootRect.rect.height : 1f;
        glass.anchoredPosition = sway;

        UpdateHorizon(camera, scale);
        UpdateFlightPath(drone, camera, scale);

        speed.text = $"SPD\n<size=140%>{drone.Craft.Velocity.magnitude:0}</size>{(drone.Boosting ? "\n<size=80%>BOOST</size>" : "")}";
        float max = drone.Craft.MaxHitPoints.Value;
        // A zero or negative maximum would divide by zero, so the hull then reads full.
        float fraction = max > 0f
            ? Mathf.Clamp01(drone.Craft.HitPoints / max) : 1f;
        // Below a quarter of hull, the reading blinks twice per second: visible for 0.25 s, then
        // dimmed for 0.25 s.
        bool critical = fraction < 0.25f && Mathf.Repeat(Time.unscaledTime * 2f, 1f) < 0.5f;
        hull.text = $"HULL\n<size=140%>{(critical ? "<alpha=#40>" : "")}{fraction * 100f:0}%</size>";

        root.SetActive(true);
    }

    /// <summary>Sets the drone whose angular velocity drives the sway; null
    /// stops and resets it.</summary>
    public static void UpdateSway(DroneController drone)
    {
        // The sway is kept separately from the cockpit drone, so it can keep running while the
        // display is hidden.
        swayDrone = drone;
        if (drone == null)
        {
            // Kill the springs too: a re-show must not resume mid-sway.
            sway = Vector2.zero;
            swayVelocity = Vector2.zero;
            SwayPixels = Vector2.zero;
            return;
        }
        EnsureDriver();
    }

    /// <summary>Advances the sway toward the drone's current turn rate.</summary>
    private static void TickSway()
    {
        if (swayDrone == null) return;
        var av = swayDrone.AngularVelocity;
        // The yaw rate moves the glass sideways and the pitch rate moves it vertically. Example: a
        // yaw of 100°/s with a lag of 1 targets -35 pixels. The total offset is limited to 70.
        var target = Vector2.ClampMagnitude(
            new Vector2(-av.y, av.x) * SwayPerDegree * Plugin.ReticleLag.Value,
            SwayLimit);
        // Time.deltaTime is passed explicitly because this runs from LateUpdate. The unlimited max
        // speed leaves SwayTime alone to set the response.
        sway = Vector2.SmoothDamp(sway, target, ref swayVelocity, SwayTime,
            float.PositiveInfinity, Time.deltaTime);

        // In actual pixels (the reference height is 1080).
        SwayPixels = sway * (Screen.height / 1080f);
    }

    public static void Hide()
    {
        // Hide leaves the sway state alone; only UpdateSway(null) resets it.
        cockpitDrone = null;
        velocitySmoothing = false;
        if (root != null) root.SetActive(false);
    }

    /// The world horizon, from the player craft's own "up" against the camera:
    /// its angle on the view plane rolls the plate, and its elevation above the
    /// nose slides the ladder so zero is the horizon itself.
    private static void UpdateHorizon(Camera camera, float scale)
    {
        var ship = ClientGame.Current?.PlayerShip;
        if (ship == null)
        {
            horizon.gameObject.SetActive(false);
            return;
        }
        horizon.gameObject.SetActive(true);

        var up = ship.transform.up;
        var view = camera.transform;
        var roll = new Vector2(Vector3.Dot(up, view.right), Vector3.Dot(up, view.up));
        // When the ship's up points almost along the view axis, its projection onto the view plane
        // is tiny and its angle is unstable. In that case the plate keeps its last roll.
        if (roll.sqrMagnitude > 1e-4f)
            horizon.localRotation = Quaternion.Euler(0f, 0f,
                Mathf.Atan2(-roll.x, roll.y) * Mathf.Rad2Deg);

        // Asin of the nose's dot with the ship's up gives the nose's elevation above the ship's
        // horizon plane. The clamp keeps rounding just past ±1 from turning into NaN.
        float pitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(view.forward, up), -1f, 1f)) * Mathf.Rad2Deg;
        // Degrees to points on this canvas: screen pixels per degree, divided
        // by the display-to-reference scale.
        float perDegree = Screen.height
            / Mathf.Max(1f, camera.fieldOfView) / scale;

        foreach (var (rect, degrees) in Rungs)
        {
            // Example: on a 1080-pixel screen with a 60° field of view, the scale is 1 and
            // perDegree is 18. At zero pitch the 10° rung then sits 180 points up, and rungs
            // beyond about ±18° fall outside LadderLimit and are hidden.
            float y = (degrees - pitch) * perDegree;
            rect.anchoredPosition = new Vector2(0f, y);
            rect.gameObject.SetActive(Mathf.Abs(y) < LadderLimit);
        }

    }

    /// The flight path marker: velocity projected onto the screen, with a mark
    /// when the craft is travelling away from where it looks. Placed against
    /// the plain screen centre, not the swaying glass.
    private static void UpdateFlightPath(DroneController drone, Camera camera, float scale)
    {
        // Smoothed, so per-frame jitter in the velocity does not shake the
        // marker.
        var raw = drone.Craft.Velocity;
        // The first frame after a Hide snaps the smoothing to the current velocity, so the marker
        // does not sweep in from a stale value.
        if (!velocitySmoothing)
        {
            smoothedVelocity = raw;
            velocitySpring = Vector3.zero;
            velocitySmoothing = true;
        }
        smoothedVelocity = Vector3.SmoothDamp(smoothedVelocity, raw,
            ref velocitySpring, VelocitySmoothTime, float.PositiveInfinity,
            Time.deltaTime);
        var velocity = smoothedVelocity;
        float speed = velocity.magnitude;
        Vector2 position = Vector2.zero;
        bool behind = false;

        // Below 1 unit per second the direction is too noisy to mean anything, so the marker sits
        // at the centre.
        if (speed >= 1f)
        {
            var direction = velocity / speed;
            behind = Vector3.Dot(direction, camera.transform.forward) < 0f;
            // When moving away from the view, the reversed direction is projected instead so the
            // point lands in front of the camera. The marker then sits where the craft is
            // retreating from, and the reverse cross is shown on it.
            var point = camera.transform.position
                + (behind ? -direction : direction) * 1000f;

            var screen = camera.WorldToScreenPoint(point);
            // A point behind the camera would project mirrored, so in that case the marker stays
            // centred.
            if (screen.z > 0f)
            {
                // Converts from pixels measured from the bottom-left corner to canvas units
                // measured from the centre.
                position = new Vector2(screen.x - Screen.width * 0.5f, screen.y - Screen.height * 0.5f) / scale;
            }
        }

        // Clamped to the canvas bounds, with a margin so the ring stays on
        // screen.
        var confine = rootRect.rect.size * 0.5f - new Vector2(40f, 40f);
        position = new Vector2(
            Mathf.Clamp(position.x, -confine.x, confine.x),
            Mathf.Clamp(position.y, -confine.y, confine.y));
        flightPath.anchoredPosition = position;
        // The marker fades in with speed: 0.35 at 1 unit per second, about 0.68 at 8, and fully
        // opaque from 15.
        flightPathAlpha.alpha = Mathf.Lerp(0.35f, 1f,
            Mathf.InverseLerp(1f, 15f, speed));
        reverseMark.SetActive(behind);
        flightPath.gameObject.SetActive(true);
    }

    private static void SetTint(Color colour)
    {
        // Skips the loop over every tinted graphic when the palette colour has not changed.
        if (colour == tint) return;
        tint = colour;
        foreach (var graphic in Tinted)
        {
            var current = graphic.color;
            // Only the hue changes; each graphic keeps the alpha it was built with.
            graphic.color = new Color(colour.r, colour.g, colour.b, current.a);
        }
    }

    private static void Create()
    {
        root = new GameObject("VoidDrones_CockpitHud");
        Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 45;
        var scaler = root.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Match by height, so the ladder keeps its scale at any aspect ratio.
        scaler.matchWidthOrHeight = 1f;

        rootRect = root.GetComponent<RectTransform>();
        horizon = New<RectTransform>("Horizon", rootRect);
        horizon.sizeDelta = Vector2.zero;
        for (int i = -LadderRungs; i <= LadderRungs; i++)
        {
            float pitch = i * LadderStep;
            var rung = New<RectTransform>($"Rung{pitch:0}", horizon);
            rung.sizeDelta = Vector2.zero;
            // The horizon line is wider and brighter than the other rungs;
            // each non-zero rung gets an end tick and a degree label.
            // The horizon line runs from 90 to 330 points out on each side. The other rungs run
            // from 70 to 110.
            float inner = i == 0 ? LadderLimit : 110f;
            float gapInner = i == 0 ? 90f : SwayLimit;
            float alpha = i == 0 ? 0.6f : 0.4f;
            foreach (float side in new[] { -1f, 1f })
            {
                // Below the horizon the rungs are dashed.
                if (i < 0)
                {
                    const int segments = 3;
                    // Example: (110 - 70) / 3 gives segments of about 13.3 points. Each dash
                    // covers 60% of its segment, about 8 points.
                    float width = (inner - gapInner) / segments;
                    for (int seg = 0; seg < segments; seg++)
                        Line(rung, new Vector2(0.5f, 0.5f),
                            new Vector2(side * (gapInner + width * (seg + 0.5f)), 0f),
                            new Vector2(width * 0.6f, 2f), alpha);
                }
                else
                {
                    Line(rung, new Vector2(0.5f, 0.5f),
                        new Vector2(side * (gapInner + inner) * 0.5f, 0f),
                        new Vector2(inner - gapInner, 2f), alpha);
                }
                if (i != 0)
                {
                    // The end tick points toward the horizon: downward on rungs above it and
                    // upward on rungs below it.
                    Line(rung, new Vector2(0.5f, 0.5f),
                        new Vector2(side * inner, i > 0 ? -7f : 7f),
                        new Vector2(2f, 14f), alpha);
                    var label = Text(rung, $"Label{(side < 0 ? -1 : 1)}",
                        new Vector2(side * (inner + 26f), 0f),
                        new Vector2(50f, 24f), 16f);
                    label.text = $"{Mathf.Abs(pitch):0}";
                    label.color = new Color(1f, 1f, 1f, alpha);
                }
            }
            Rungs.Add((rung, pitch));
        }

        // The flight path marker: a ring with side wings and a short vertical,
        // plus the reverse indicator.
        flightPath = New<RectTransform>("FlightPath", rootRect);
        flightPath.sizeDelta = new Vector2(30, 30);
        var ring = New<RawImage>("Ring", flightPath);
        ring.rectTransform.sizeDelta = new Vector2(30, 30);
        ring.texture = RingTexture();
        ring.color = new Color(1f, 1f, 1f, 0.9f);
        Tinted.Add(ring);
        Line(flightPath, new Vector2(0.5f, 0.5f), new Vector2(-27f, 0f), new Vector2(24f, 2f), 0.9f);
        Line(flightPath, new Vector2(0.5f, 0.5f), new Vector2(27f, 0f), new Vector2(24f, 2f), 0.9f);
        Line(flightPath, new Vector2(0.5f, 0.5f), new Vector2(0f, 22f), new Vector2(2f, 14f), 0.9f);
        flightPathAlpha = flightPath.gameObject.AddComponent<CanvasGroup>();
        flightPathAlpha.interactable = flightPathAlpha.blocksRaycasts = false;

        var reverse = New<RectTransform>("Reverse", flightPath);
        reverse.sizeDelta = Vector2.zero;
        Line(reverse, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 2f), 0.9f)
            .rectTransform.localRotation = Quaternion.Euler(0, 0, 45f);
        Line(reverse, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 2f), 0.9f)
            .rectTransform.localRotation = Quaternion.Euler(0, 0, -45f);
        reverseMark = reverse.gameObject;
        reverseMark.SetActive(false);

        // The glass: speed and hull readouts with two side marks, shifted by
        // the sway.
        glass = New<RectTransform>("Glass", rootRect);
        glass.sizeDelta = Vector2.zero;

        speed = Text(glass, "Speed", new Vector2(-250f, 0f), new Vector2(140f, 110f), 22f);
        speed.alignment = TextAlignmentOptions.Right;
        hull = Text(glass, "Hull", new Vector2(250f, 0f), new Vector2(140f, 110f), 22f);
        hull.alignment = TextAlignmentOptions.Left;
        Line(glass, new Vector2(0.5f, 0.5f), new Vector2(-170f, 0f), new Vector2(2f, SwayLimit), 0.6f);
        Line(glass, new Vector2(0.5f, 0.5f), new Vector2(170f, 0f), new Vector2(2f, SwayLimit), 0.6f);

        // The canvas is created inactive. Draw activates it only after everything on it has been
        // positioned.
        root.SetActive(false);
    }

    private static T New<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // New GameObjects are created with a RectTransform already attached, so that one is
        // returned rather than adding another.
        if (typeof(T) == typeof(RectTransform)) return rect as T;
        var component = go.AddComponent<T>();
        // Non-raycast graphics keep the HUD from catching pointer input meant for the game.
        if (component is Graphic graphic) graphic.raycastTarget = false;
        return component;
    }

    private static Image Line(RectTransform parent, Vector2 anchor,
        Vector2 position, Vector2 size, float alpha)
    {
        var image = New<Image>("Line", parent);
        image.rectTransform.anchorMin = image.rectTransform.anchorMax = anchor;
        image.rectTransform.anchoredPosition = position;
        image.rectTransform.sizeDelta = size;
        image.color = new Color(tint.r, tint.g, tint.b, alpha);
        Tinted.Add(image);
        return image;
    }

    private static TMP_Text Text(RectTransform parent, string name,
        Vector2 position, Vector2 size, float fontSize)
    {
        var text = New<TextMeshProUGUI>(name, parent);
        text.rectTransform.anchoredPosition = position;
        text.rectTransform.sizeDelta = size;
        text.alignment = TextAlignmentOptions.Center;
        text.fontSize = fontSize;
        text.richText = true;
        text.color = new Color(tint.r, tint.g, tint.b, 0.9f);
        Tinted.Add(text);
        return text;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// Borrow the turret screen's font, so this canvas reads as the same
    /// instrumentation as the game's HUD.
    private static void Style()
    {
        if (styled) return;
        var turret = TurretHud.Find();
        var group = turret != null
            ? Traverse.Create(turret).Field("unpoweredGroup").GetValue<GameObject>() : null;
        var sample = group != null ? group.GetComponentInChildren<TMP_Text>(true) : null;
        if (sample == null) return;

        foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
        {
            text.font = sample.font;
            text.fontSharedMaterial = sample.fontSharedMaterial;
        }
        styled = true;
    }

    /// A thin ring, drawn at runtime.
    private static Texture2D RingTexture()
    {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "VoidDrones_Ring",
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f));
                // The ring has a radius of 26 pixels, centred on pixel-centre coordinates. Alpha
                // falls to zero 3.5 pixels either side of that radius, giving a soft band about 7
                // pixels wide.
                float a = Mathf.Clamp01(1f - Mathf.Abs(r - 26f) / 3.5f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
        texture.SetPixels32(pixels);
        // Passing true releases the CPU-side pixel copy, so the texture cannot be read or
        // rewritten after this.
        texture.Apply(false, true);
        return texture;
    }
}
