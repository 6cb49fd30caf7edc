namespace VoidDrones.Content
{
    using System;
    using System.Collections.Generic;
    using CG.Client.Player.HUD;
    using HarmonyLib;
    using UnityEngine;
    using UnityEngine.UI;
    
    /// <summary>
    /// Control of <see cref="DroneCockpitHud"/>'s UI frame - the game's own
    /// HUD underneath, which the cockpit image does not paint over.
    ///
    /// The shield/hull bars are part of the frame art and stay. The part that
    /// would mislead is the TARGETING one - the WeaponControlFrame's gizmos and
    /// the screen border. They are hidden while the overlay is up and come
    /// back when it goes.
    /// </summary>
    internal static class DroneHudFrame
    {
        /// <summary>
        /// Holds only the graphics this class turned off, so Restore never enables one that was
        /// already off.
        /// </summary>
        private static readonly List<Graphic> Hidden = new List<Graphic>();
        private static MonoBehaviour scannedHud;

        public static void SetHidden(MonoBehaviour hud, bool hide)
        {
            if (!hide)
            {
                // Cleared so that the next hide scans again, even for the same HUD.
                scannedHud = null;
                Restore();
                return;
            }
            // Only a different HUD is scanned again: repeated calls must not
            // grow `Hidden` or touch what is already hidden.
            if (Hidden.Count > 0 || hud == null || scannedHud == hud) return;
            scannedHud = hud;
            var targetingParts = new List<Transform>();
            foreach (var weaponFrame in hud.GetComponentsInChildren<WeaponControlFrame>(true))
            {
                // The gizmos are read by field name through Traverse. A null value is skipped.
                var t = Traverse.Create(weaponFrame);
                foreach (var gizmoField in new[] { "upGizmo", "rightGizmo", "downGizmo", "leftGizmo" })
                {
                    var gizmo = t.Field(gizmoField).GetValue<Transform>();
                    if (gizmo != null) targetingParts.Add(gizmo);
                }
            }
            foreach (var border in hud.GetComponentsInChildren<WeaponControlScreenBorder>(true))
                targetingParts.Add(border.transform);
            foreach (var part in targetingParts)
            {
                foreach (var graphic in part.GetComponentsInChildren<Graphic>(true))
                {
                    if (!graphic.enabled) continue;
                    graphic.enabled = false;
                    Hidden.Add(graphic);
                }
            }
        }

        private static void Restore()
        {
            foreach (var graphic in Hidden)
            {
                // Graphics destroyed since hiding are skipped.
                if (graphic != null) graphic.enabled = true;
            }
            Hidden.Clear();
        }

        private static readonly Type[] ReticleParts = { typeof(ReticleSpreadGizmo), typeof(ReticleHitGizmo), typeof(ReticleSpinUp), typeof(ReticleChargeUp), typeof(ReticleRayBeam) };
        /// <summary>
        /// Each moved reticle rect with its anchored position from before the first move. Every
        /// frame's offset starts from here, so offsets never pile up.
        /// </summary>
        private static readonly List<(RectTransform transform, Vector2 anchored)> Moved = new();
        private static readonly Dictionary<RectTransform, Vector3> MovedScale = new();
        private static readonly List<(RectTransform transform, Vector2 home)> Swayed = new();
        /// <summary>
        /// A support drone's marker is drawn at 1.5 times its saved scale, so a scale of 1 becomes
        /// 1.5.
        /// </summary>
        private const float SupportReticleScale = 1.5f;

        private static bool loggedReticle;
        private static MonoBehaviour aimHud;
        private static DroneController aimDrone;
        private static bool aimFirstPerson;
        private static Vector2 smoothedScreen;
        private static Vector2 smoothVelocity;
        private static bool smoothing;
        private const float ReticleSmoothTime = 0.05f;

        private static bool loggedSway;

        /// <summary>
        /// Move the game's own aim marker to where the drone's muzzle points,
        /// <c>CrosshairDistance</c> ahead (<c>SupportCrosshairDistance</c> for a
        /// support drone). In first person, or with no crosshair distance, it
        /// stays centred. A null drone or HUD puts the marker back.
        /// </summary>
        public static void AimReticle(MonoBehaviour hud, DroneController drone, bool firstPerson)
        {
            if (drone == null || hud == null)
            {
                aimDrone = null;
                RestoreReticle();
                return;
            }
            // Only stored here. LateTick applies it after the HUD has placed its marker.
            aimHud = hud;
            aimDrone = drone;
            aimFirstPerson = firstPerson;
        }

        // Called late in the frame, once the HUD has placed its own marker.
        internal static void LateTick()
        {
            if (aimDrone == null || aimHud == null) return;
            MonoBehaviour hud = aimHud;
            DroneController drone = aimDrone;
            var aimFirst = aimFirstPerson;
            // Cinemachine's camera when its updater exists, otherwise the main camera. With
            // neither, the marker is put back.
            var camera = CinemachineBrainUpdater.Instance != null
                ? CinemachineBrainUpdater.Instance.GetCamera()
                : Camera.main;
            // The marker moves only when lag is set, or in third person with a crosshair distance.
            var moveReticle = Plugin.ReticleLag.Value > 0f
                          || (!aimFirst && Plugin.CrosshairDistance.Value > 0f);
            if (drone == null || hud == null || camera == null || !moveReticle)
            {
                RestoreReticle();
                return;
            }
            // The reticle is looked up once and kept in Moved. If none is found, the next frame
            // tries again.
            if (Moved.Count == 0 && !FindReticle(hud)) return;
            var hudCentre = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector3 screen;
            if (aimFirst || Plugin.CrosshairDistance.Value <= 0f)
                screen = hudCentre;
            else
            {
                var distance = drone.Type == DroneType.Support ? Plugin.SupportCrosshairDistance.Value : Plugin.CrosshairDistance.Value;
                screen = camera.WorldToScreenPoint(drone.Muzzle.position + drone.Muzzle.forward * distance);
                if (screen.z <= 0f) return;   // aim point behind the camera: hold its place
            }
            // The marker rides the cockpit sway and lags a little behind the aim.
            var target = (Vector2)screen + DroneCockpitHud.SwayPixels;
            // The first frame after a restore snaps to the target instead of gliding from a stale
            // point.
            if (!smoothing)
            {
                smoothedScreen = target;
                smoothVelocity = Vector2.zero;
                smoothing = true;
            }
            // Takes about 0.05 s to catch up, with no speed limit.
            smoothedScreen = Vector2.SmoothDamp(smoothedScreen, target, ref smoothVelocity,
                ReticleSmoothTime, float.PositiveInfinity, Time.deltaTime);
            screen = smoothedScreen;
            foreach (var (rect, anchored) in Moved)
            {
                if (rect == null) continue;
                var parent = rect.parent as RectTransform;
                if (parent == null) continue;
                // An overlay canvas takes no camera; any other its own.
                var canvas = rect.GetComponentInParent<Canvas>();
                var canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                // Both points are mapped into the parent's space and subtracted, so canvas scale
                // is applied. At a scale factor of 0.5, 40 pixels right of centre become 80 local
                // units.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, hudCentre, canvasCamera, out var centreLocal);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, canvasCamera, out var aimLocal);
                rect.anchoredPosition = anchored + (aimLocal - centreLocal);
                if (MovedScale.TryGetValue(rect, out var scale))
                    rect.localScale = drone.Type == DroneType.Support ? scale * SupportReticleScale : scale;
            }
            // The rest of the HUD and the range overlay sway with the cockpit.
            SwayHud(hud, hudCentre);
            DroneRangeOverlay.ApplySway(DroneCockpitHud.SwayPixels);
        }

        // Every other HUD part moves by the sway offset, measured in its
        // parent's own space.
        private static void SwayHud(MonoBehaviour hud, Vector2 centre)
        {
            // Collected only after FindReticle has filled Moved, so the moved parts stay out of
            // the sway list.
            if (Swayed.Count == 0)
            {
                CollectSwayed(hud.transform);
                if (!loggedSway)
                {
                    loggedSway = true;
                    Plugin.Log.LogInfo($"HUD sway moves {Swayed.Count} turret HUD elements: {string.Join(", ", Swayed.ConvertAll(s => PathOf(s.transform, hud.transform)))}");
                }
            }
            // The sway offset is the gap between the screen centre and that centre shifted by
            // SwayPixels, measured in each parent's space.
            var hudCentre = centre + DroneCockpitHud.SwayPixels;
            foreach (var (rect, home) in Swayed)
            {
                if (rect == null) continue;
                var parent = rect.parent as RectTransform;
                if (parent == null) continue;
                var canvas = rect.GetComponentInParent<Canvas>();
                var canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, centre, canvasCamera, out var rest);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, hudCentre, canvasCamera, out var swayed);
                // Set from the saved home each frame, so sway does not accumulate.
                rect.anchoredPosition = home + (swayed - rest);
            }
        }

        // Each child that is not a moved reticle part sways whole; a child
        // holding a moved part is walked into instead.
        private static void CollectSwayed(Transform transform)
        {
            foreach (Transform child in transform)
            {
                if (!(child is RectTransform rect)) continue;
                var marker = Moved.Exists(m => m.transform == rect);
                if (!marker && Moved.Exists(m => m.transform != null && m.transform.IsChildOf(rect)))
                    CollectSwayed(rect);   // a mover's ancestor: only the mover's own branch sways
                else if (!marker)
                    Swayed.Add((rect, rect.anchoredPosition));
            }
        }

        private static void RestoreSway()
        {
            foreach (var (rect, home) in Swayed)
            {
                if (rect != null) rect.anchoredPosition = home;
            }
            Swayed.Clear();
            // The range overlay is put back at zero sway too.
            DroneRangeOverlay.ApplySway(Vector2.zero);
        }

        private static bool FindReticle(MonoBehaviour hud)
        {
            var found = new List<Transform>();
            foreach (var type in ReticleParts)
            {
                foreach (var part in hud.GetComponentsInChildren(type, true))
                    found.Add(part.transform);
            }
            // With no parts found, LateTick returns and tries again on the next frame.
            if (found.Count == 0) return false;
            // The parts' common ancestor: moving it moves all the reticle parts
            // as one, their relative layout intact.
            var root = found[0];
            // Climbs from the first part until it holds every other part. It ends at null if they
            // share no ancestor.
            foreach (var part in found)
            {
                while (root != null && !part.IsChildOf(root)) root = root.parent;
            }
            // Only when that ancestor is a rect of the reticle's own, not the
            // HUD itself nor anything holding the targeting frame; otherwise
            // each part moves by itself.
            var useCommonRoot = root != null
                && root != hud.transform
                && root.GetComponentInChildren<WeaponControlFrame>(true) == null   // not the targeting frame
                && root is RectTransform;
            var toMove = useCommonRoot ? new List<Transform> { root } : found;
            foreach (var t in toMove)
            {
                if (!(t is RectTransform rt)) continue;
                Moved.Add((rt, rt.anchoredPosition));
                // The base scale for the support enlargement and for restoring.
                MovedScale[rt] = rt.localScale;
            }
            if (!loggedReticle)
            {
                loggedReticle = true;
                Plugin.Log.LogInfo($"Third-person reticle: moving {(useCommonRoot ? $"its root {PathOf(root, hud.transform)}" : $"{Moved.Count} parts")} (parts: {string.Join(", ", found.ConvertAll(p => PathOf(p, hud.transform)))})");
            }
            return Moved.Count > 0;
        }

        private static void RestoreReticle()
        {
            // The next aim snaps instead of smoothing from where this one left off.
            smoothing = false;
            // Sway is emptied together with Moved, so both lists are rebuilt together. A stale
            // sway list could otherwise hold a rect that has since become a reticle part.
            RestoreSway();
            foreach (var (rect, anchored) in Moved)
            {
                if (rect != null)
                {
                    rect.anchoredPosition = anchored;
                    if (MovedScale.TryGetValue(rect, out var s)) rect.localScale = s;
                }
            }
            Moved.Clear();
            MovedScale.Clear();
        }

        /// <summary>
        /// Joins names from just below root down to the transform, so a Dot under Aim under root
        /// gives "Aim/Dot". Root itself is left out. If root is not an ancestor, the path runs to
        /// the top of the hierarchy.
        /// </summary>
        private static string PathOf(Transform transform, Transform root)
        {
            var path = transform.name;
            for (var parent = transform.parent; parent != null && parent != root; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

    }
}
