/*
 * Keeps one screen-space text tag for each drone in DroneController.ByBay except the one this
 * client pilots, and is meant to be called every frame. Each call lazily builds a persistent
 * overlay canvas, creates a tag for any drone that lacks one, projects a point above the drone
 * onto the screen and updates the tag's text and size, then destroys tags whose drone was not seen
 * this pass. The static root and Tags dictionary carry this state from call to call and survive
 * scene loads.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using CG;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Profiling;

namespace VoidDrones.Content
{
    // Compact tag above each drone: pilot name and range. It shrinks with
    // distance and is hidden beyond 2500 units.
    internal static class DroneNameTags
    {
        private static GameObject root;
        private static readonly Dictionary<DroneController, TMP_Text> Tags = new Dictionary<DroneController, TMP_Text>();

        public static void Update()
        {
            DroneFeed.TrackPilots();
            if (root == null)
            {
                root = new GameObject("VoidDrones_DroneNameTags");
                Object.DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Sorting order 40 keeps these tags beneath the first-use hint canvas, which uses
                // 60.
                canvas.sortingOrder = 40;
            }

            var camera = CinemachineBrainUpdater.Instance != null
                ? CinemachineBrainUpdater.Instance.GetCamera() : Camera.main;
            // Drones handled this pass; any Tags key missing from it is destroyed at the end,
            // including a drone that has just become LocalPiloted.
            var alive = new HashSet<DroneController>();

            foreach (var drone in DroneController.ByBay.Values)
            {
                if (drone == null || drone.Craft == null || drone.View == null) continue;
                if (drone == DroneController.LocalPiloted) continue; // no tag on the drone this client flies
                alive.Add(drone);

                // The null check catches a tag whose Unity object was destroyed while its
                // dictionary entry remained, so a new one is built.
                if (!Tags.TryGetValue(drone, out var tag) || tag == null)
                {
                    tag = new GameObject("Tag", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    tag.rectTransform.SetParent(root.transform, false);
                    // Anchoring at the bottom-left corner makes anchoredPosition equal raw screen
                    // pixels from WorldToScreenPoint, and the bottom-centre pivot puts the text
                    // just above the anchor point.
                    tag.rectTransform.anchorMin = tag.rectTransform.anchorMax = Vector2.zero;
                    tag.rectTransform.pivot = new Vector2(0.5f, 0f);
                    tag.rectTransform.sizeDelta = new Vector2(400, 40);
                    tag.alignment = TextAlignmentOptions.Bottom;
                    tag.raycastTarget = false;
                    if (DroneWeaponMenu.Font != null) tag.font = DroneWeaponMenu.Font;
                    Tags[drone] = tag;
                }

                var anchor = drone.transform.position + Vector3.up * 9f;
                // Without a camera, Vector3.back gives z = -1 and distance becomes MaxValue, so
                // the tag is hidden.
                var screen = camera != null ? camera.WorldToScreenPoint(anchor) : Vector3.back;
                float distance = camera != null ? Vector3.Distance(camera.transform.position, anchor) : float.MaxValue;
                // A z that is not positive means the point lies behind the camera, where the
                // projected position would be mirrored.
                bool show = !Plugin.InputBlocked && screen.z > 0f && distance < 2500f;
                tag.enabled = show;
                if (!show) continue;

                tag.rectTransform.anchoredPosition = new Vector2(screen.x, screen.y);
                // At 1250 units t is 0.5, giving 18, then scaled by screen height: 18 on a
                // 1080-high screen, 36 on 2160.
                tag.fontSize = Mathf.Lerp(22f, 14f, distance / 2500f) * Screen.height / 1080f;
                var tint = DroneTypeDef.Get(drone.Type).Palette.StrongTint;
                var pilot = drone.View.Owner?.NickName ?? "DRONE";
                // Distance is rounded to whole units, so 1234.6 is shown as "1235 m" at 70% size
                // after the tinted pilot name.
                tag.text = $"<color=#{ColorUtility.ToHtmlStringRGB(tint)}>{pilot}</color>  <size=70%>{distance:0} m</size>";
            }

            // Drones that despawned.
            var stale = new List<DroneController>();
            // Removals are gathered into stale first because the dictionary cannot be changed
            // while it is being enumerated.
            foreach (var pair in Tags)
                if (!alive.Contains(pair.Key))
                {
                    if (pair.Value != null) Object.Destroy(pair.Value.gameObject);
                    stale.Add(pair.Key);
                }
            foreach (var drone in stale) Tags.Remove(drone);
        }
    }
}
