using CG.Client.Player.HUD;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VoidDrones.Content;
// While a drone is flown through the weapon HUD, the weapon frame's edge gizmos and the screen border are
// hidden, and the HUD's reticle is moved onto the drone's aim and swayed with the rest of the HUD.
internal static class DroneHudFrame
{
    /// <summary>
    /// Only the graphics this class itself disabled, so Restore re-enables exactly those.
    /// </summary>
    private static readonly List<Graphic> Hidden = new List<Graphic>();
    private static MonoBehaviour scannedHud;

    private static readonly Type[] ReticleParts =
    {
        typeof(ReticleSpreadGizmo), typeof(ReticleHitGizmo),
        typeof(ReticleSpinUp), typeof(ReticleChargeUp), typeof(ReticleRayBeam)
    };
    private static readonly List<(RectTransform Rect, Vector2 Base)> Moved = new List<(RectTransform, Vector2)>();

    /// <summary>Hides the weapon frame's edge gizmos and the screen border under a hud, or restores them.</summary>
    public static void SetHidden(MonoBehaviour hud, bool hide)
    {
        // Clearing scannedHud lets the same hud be scanned again next time hiding starts.
        if (!hide) { scannedHud = null; Restore(); return; }
        // Scan a hud only once, and not again while anything is still hidden.
        if (Hidden.Count > 0 || hud == null || scannedHud == hud) return;
        scannedHud = hud;

        var parts = new List<Transform>();
        foreach (WeaponControlFrame frame in hud.GetComponentsInChildren<WeaponControlFrame>(true))
        {
            // The gizmo fields are private on WeaponControlFrame and are read by reflection.
            Traverse t = Traverse.Create(frame);
            foreach (string field in new[] { "upGizmo", "rightGizmo", "downGizmo", "leftGizmo" })
            {
                Transform part = t.Field(field).GetValue<Transform>();
                if (part != null) parts.Add(part);
            }
        }
        foreach (WeaponControlScreenBorder border in hud.GetComponentsInChildren<WeaponControlScreenBorder>(true))
            parts.Add(border.transform);

        // Only graphics enabled now are tracked, so restoring leaves the already-disabled ones off.
        foreach (Transform part in parts)
        foreach (Graphic g in part.GetComponentsInChildren<Graphic>(true))
        {
            if (!g.enabled) continue;
            g.enabled = false;
            Hidden.Add(g);
        }
    }

    /// <summary>
    /// Sets the drone whose aim the hud's reticle follows: the screen centre in first person, the point ahead
    /// of the muzzle in third. With no drone or hud the reticle is put back.
    /// </summary>
    public static void AimReticle(MonoBehaviour hud, DroneController drone, bool firstPerson)
    {
        // Clearing aimDrone stops LateTick at once as well as putting the reticle back.
        if (drone == null || hud == null) { aimDrone = null; RestoreReticle(); return; }
        aimHud = hud;
        aimDrone = drone;
        aimFirstPerson = firstPerson;
    }

    private static MonoBehaviour aimHud;
    private static DroneController aimDrone;
    private static bool aimFirstPerson;
    private static bool loggedReticle;

    // Seconds for the reticle's SmoothDamp chase toward its target.
    private const float ReticleSmoothTime = 0.05f;
    private static Vector2 smoothedScreen;
    private static Vector2 smoothVelocity;
    private static bool smoothing;

    internal static void LateTick()
    {
        if (aimDrone == null || aimHud == null) return;
        MonoBehaviour hud = aimHud;
        DroneController drone = aimDrone;
        bool firstPerson = aimFirstPerson;
        Camera cam = CinemachineBrainUpdater.Instance != null ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
        // Only needed with reticle lag, or with a crosshair distance in third person.
        bool enabled = Plugin.ReticleLag.Value > 0f || (!firstPerson && Plugin.CrosshairDistance.Value > 0f);
        if (drone == null || hud == null || cam == null || !enabled)
        {
            RestoreReticle();
            return;
        }
        // Reticle roots are found once and reused while Moved holds entries.
        if (Moved.Count == 0 && !FindReticle(hud)) return;

        Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        Vector3 screen;
        if (firstPerson || Plugin.CrosshairDistance.Value <= 0f)
            screen = center;
        else
        {
            screen = cam.WorldToScreenPoint(drone.Muzzle.position + drone.Muzzle.forward * Plugin.CrosshairDistance.Value);
            // A point behind the camera projects with z at or below 0 and is skipped, so the
            // reticle keeps its last place.
            if (screen.z <= 0f) return;
        }
        Vector2 desired = (Vector2)screen + DroneCockpitHud.SwayPixels;
        // Starting right at the target stops the first frame from sliding in from a stale spot.
        if (!smoothing)
        {
            smoothedScreen = desired;
            smoothVelocity = Vector2.zero;
            smoothing = true;
        }
        // Ease toward it rather than taking it raw.
        smoothedScreen = Vector2.SmoothDamp(smoothedScreen, desired, ref smoothVelocity, ReticleSmoothTime, float.PositiveInfinity, Time.deltaTime);
        screen = smoothedScreen;
        // Shift each root by how far the target point moved from the screen centre: the children stay centred on
        // their parents, and animations riding the graphics read untouched.
        foreach ((RectTransform rt, Vector2 baseAnchored) in Moved)
        {
            if (rt == null) continue;
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) continue;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the screen-to-local conversion.
            Camera eventCam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, center, eventCam, out Vector2 origin);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, eventCam, out Vector2 target);
            // Taking the offset from the screen centre rather than the screen origin keeps it
            // right whatever the parent's pivot or scale.
            rt.anchoredPosition = baseAnchored + (target - origin);
        }
        SwayHud(hud, center);
        DroneRangeOverlay.ApplySway(DroneCockpitHud.SwayPixels);
    }

    // The rest of the hud's top-level elements move by the sway offset, each from its saved base position,
    // which restoring puts back.

    // Logs the swayed elements once.
    private static bool loggedSwayBinding;

    private static void SwayHud(MonoBehaviour hud, Vector2 screenCenter)
    {
        Vector2 swayPixels = DroneCockpitHud.SwayPixels;
        // Collected once per reticle session; RestoreSway clears the list so the next session
        // collects again.
        if (Swayed.Count == 0)
        {
            CollectSwayed(hud.transform);
            if (!loggedSwayBinding)
            {
                loggedSwayBinding = true;
                Plugin.Log.LogInfo($"HUD sway moves {Swayed.Count} turret HUD elements: {string.Join(", ", Swayed.ConvertAll(s => PathOf(s.Rect, hud.transform)))}");
            }
        }
        Vector2 swayedCenter = screenCenter + swayPixels;
        foreach ((RectTransform rt, Vector2 baseAnchored) in Swayed)
        {
            if (rt == null) continue;
            RectTransform parent = rt.parent as RectTransform;
            if (parent == null) continue;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            Camera eventCam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screenCenter, eventCam, out Vector2 origin);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, swayedCenter, eventCam, out Vector2 target);
            rt.anchoredPosition = baseAnchored + (target - origin);
        }
    }

    /// <summary>
    /// Adds each direct child except the reticle roots. A child that holds a reticle root is split
    /// open so its other children sway while the root is still moved only by LateTick.
    /// </summary>
    private static void CollectSwayed(Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child is not RectTransform rt) continue;
            bool alreadyMoved = Moved.Exists(m => m.Rect == rt);
            if (!alreadyMoved && Moved.Exists(m => m.Rect != null && m.Rect.IsChildOf(rt)))
            {
                CollectSwayed(rt);
                continue;
            }
            if (!alreadyMoved) Swayed.Add((rt, rt.anchoredPosition));
        }
    }

    private static void RestoreSway()
    {
        foreach ((RectTransform rt, Vector2 baseAnchored) in Swayed)
            if (rt != null) rt.anchoredPosition = baseAnchored;
        Swayed.Clear();
        DroneRangeOverlay.ApplySway(Vector2.zero);
    }

    private static readonly List<(RectTransform Rect, Vector2 Base)> Swayed = new List<(RectTransform, Vector2)>();

    private static bool FindReticle(MonoBehaviour hud)
    {
        var found = new List<Transform>();
        foreach (Type type in ReticleParts)
            foreach (Component c in hud.GetComponentsInChildren(type, true))
                found.Add(c.transform);
        if (found.Count == 0) return false;

        // Lowest common ancestor: the reticle root is the LCA of its parts, wherever the prefab nests it.
        Transform ancestor = found[0];
        // Climbs from the first part until it contains every part; null when they share no
        // ancestor.
        foreach (Transform t in found)
            while (ancestor != null && !t.IsChildOf(ancestor)) ancestor = ancestor.parent;

        // A missing root, the hud itself, a root that also holds the weapon frame or one that isn't a rect
        // would move the wrong things; move the parts one by one instead.
        bool bare = ancestor == null || ancestor == hud.transform || ancestor.GetComponentInChildren<WeaponControlFrame>(true) != null
                    || ancestor is not RectTransform;
        var roots = bare
            ? found
            : new List<Transform> { ancestor };

        // Save every path's current anchor so restore is exact.
        foreach (Transform t in roots)
            if (t is RectTransform rt) Moved.Add((rt, rt.anchoredPosition));

        if (!loggedReticle)
        {
            loggedReticle = true;
            Plugin.Log.LogInfo($"Third-person reticle: moving {(bare ? $"{Moved.Count} parts" : $"its root {PathOf(ancestor, hud.transform)}")} (parts: {string.Join(", ", found.ConvertAll(p => PathOf(p, hud.transform)))})");
        }
        // False when no part is a RectTransform, so LateTick tries the search again next frame.
        return Moved.Count > 0;
    }

    private static void RestoreReticle()
    {
        // The next aim restarts the easing from its target rather than from the old spot.
        smoothing = false;
        RestoreSway();
        foreach ((RectTransform rt, Vector2 baseAnchored) in Moved)
            if (rt != null) rt.anchoredPosition = baseAnchored;
        Moved.Clear();
    }

    private static string PathOf(Transform transform, Transform root)
    {
        string path = transform.name;
        for (Transform p = transform.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    // --- hiding ---

    private static void Restore()
    {
        foreach (Graphic g in Hidden)
            if (g != null) g.enabled = true;
        Hidden.Clear();
    }
}
