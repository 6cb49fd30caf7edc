/*
 * Builds and runs a small radar screen that floats over a module and plots the player ship's
 * surroundings. Build renders a canvas through a TextScreenRig with a ring texture and an empty
 * blip layer, then places a quad in the decal's space. The quad sits above the brain meshes if any
 * are found, otherwise above the status display, and it can lean back about its base. Update shows
 * the screen while powered, keeps the rig active only when also near, and throttles Draw. Draw
 * reuses pooled blip icons to plot hostile craft, mission markers, own drones and the ship, then
 * hides leftover icons and writes the header text. The icon and ring textures are generated once
 * and cached in static fields shared by every map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VoidDrones.Content
{
    /// <summary>
    /// A top-down command map in a Hive Mind's brain jar: a radar centred on the player's ship,
    /// with the ship in the middle and every hostile, own drone and mission objective plotted by
    /// bearing and range. The range is set in the configuration.
    /// </summary>
    internal sealed class HiveMindCommandMap
    {
        /// <summary>
        /// Square canvas size in pixels. The rings texture is generated at the same size, so ring
        /// radii and blip positions line up.
        /// </summary>
        private const int Pixels = 512;
        /// <summary>
        /// Fraction of the canvas that full range reaches from the centre: 0.46 * 512 ≈ 235.5 px,
        /// leaving a margin inside the 256 px half-width.
        /// </summary>
        private const float Edge = 0.46f;

        private static readonly Color EnemyColour = new Color(1f, 0.25f, 0.20f, 1f);
        private static readonly Color MineColour = new Color(1f, 0.60f, 0.15f, 1f);
        private static readonly Color ObjectiveColour = new Color(0.72f, 0.45f, 1f, 1f);

        private TextScreenRig rig;
        private GameObject screen;
        /// <summary>
        /// Pooled blip icons, reused on every draw.
        /// </summary>
        private readonly List<RawImage> blips = new List<RawImage>();
        private RectTransform blipLayer;
        /// <summary>
        /// Unscaled time before which Update will not redraw.
        /// </summary>
        private float nextDraw;
        /// <summary>
        /// Cached lazily by the Dot, Triangle and Rings properties below and shared by all
        /// instances.
        /// </summary>
        private static Texture2D dot, triangle, rings;

        public void Build(GameObject module, Transform decal, Bounds box, Vector3 normal,
                          Vector3 up, Vector3 along, float alongSize, float upSize,
                          Vector3 statusCentre, float statusHeight, Material statusMaterial)
        {
            rig = new TextScreenRig("VoidDrones_HiveMindMap", Pixels, Pixels,
                new Color(0.02f, 0.01f, 0.04f, 1f));
            rig.FixedSize(22f, 0f);
            // The ring image is parented before the blip layer, so blips render over it as a later
            // sibling.
            RawImage compass = NewImage("Rings", rig.CanvasRect);
            Stretch(compass.rectTransform);
            compass.texture = Rings;
            compass.color = new Color(0.72f, 0.45f, 1f, 0.35f);
            GameObject holder = new GameObject("Blips", typeof(RectTransform));
            blipLayer = holder.GetComponent<RectTransform>();
            blipLayer.SetParent(rig.CanvasRect, false);
            Stretch(blipLayer);
            TextScreenRig.OnScreenLayer(compass.gameObject);
            TextScreenRig.OnScreenLayer(holder);
            rig.EffectsToFront();

            Material display = HiveMindVisuals.DisplayOf(module, rig.Texture, "HiveMindMap");
            // Sized in the decal's space, matching the add-on lights and decals.
            float size = alongSize * Plugin.HiveMindMapSize.Value;
            // By default the map stands above the status display.
            float along0 = Vector3.Dot(statusCentre, along);
            // The map keeps the status display's depth along the normal, so both sit on the same
            // surface.
            float depth = Vector3.Dot(statusCentre, normal);
            // up0 is the map's bottom edge: the top of the status display plus a gap of 2.5 *
            // upSize.
            float up0 = Vector3.Dot(statusCentre, up) + (statusHeight * 0.5f) + (upSize * 2.5f);
            // Stand it above the Hive Mind's brain when that brain is part of this module;
            // servos, wiring and housing are not anchor points.
            if (FindBrain(module, decal, normal, up, along, out float brainX, out float brainTop, out string brainName))
            {
                // A found brain overrides the horizontal position and the base height; depth still
                // comes from the status display.
                along0 = brainX;
                up0 = brainTop + Plugin.HiveMindMapGap.Value;
                Plugin.Log.LogInfo(string.Format("Hive Mind command map above {0} (top {1:0.000})",
                    brainName, brainTop));
            }
            // up0 is the base, so half the size is added to reach the quad's centre.
            Vector3 centre = along * along0 + up * (up0 + (size * 0.5f)) + normal * depth;

            screen = new GameObject("VoidDrones_HiveMindMapScreen") { layer = decal.gameObject.layer };
            screen.transform.SetParent(decal, false);
            screen.transform.localPosition = centre;
            // Points the quad's local z against the normal with its y along up, so the screen and
            // its backings share one orientation.
            screen.transform.localRotation = Quaternion.LookRotation(-normal, up);
            screen.transform.localScale = new Vector3(size, size, 1f);
            screen.AddComponent<MeshFilter>().sharedMesh = HiveMindVisuals.Quad;
            MeshRenderer renderer = screen.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = display;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Dark backing so the HDR map reads against a bright world - solid black plus a
            // dark surround.
            Vector3 mapCentre = centre - normal * 0.0015f;
            // Both backing layers sit behind the screen, each 0.0015 further back so they don't
            // z-fight. The black layer is 2% larger than the map and the frame is 6% larger,
            // leaving a thin dark border.
            Backing("VoidDrones_HiveMindMapBlack", decal, mapCentre, normal, up, size * 1.02f, size * 1.02f, new Color(0f, 0f, 0f, 1f));
            Backing("VoidDrones_HiveMindMapFrame", decal, mapCentre - normal * 0.0015f, normal, up, size * 1.06f, size * 1.06f, new Color(0.01f, 0.01f, 0.012f, 1f));
            // Lean it back, pivoting about its own base - wide at the bottom, top leaning away.
            float tilt = Plugin.HiveMindMapTilt.Value;
            // Tilts within 0.01 degrees of zero are treated as none.
            if (Mathf.Abs(tilt) > 0.01f)
            {
                Vector3 baseCentre = centre - up * (size * 0.5f);
                // up rotated toward the normal by the tilt angle; for example, 30 degrees gives
                // 0.866 * up + 0.5 * normal.
                Vector3 faceUp = (up * Mathf.Cos(tilt * Mathf.Deg2Rad))
                    + (normal * Mathf.Sin(tilt * Mathf.Deg2Rad));
                Quaternion lean = Quaternion.FromToRotation(up, faceUp);
                // Rotating the centre's offset from the base keeps the bottom edge fixed while the
                // top leans away.
                screen.transform.localPosition = baseCentre + lean * (centre - baseCentre);
                // The lean is applied on the parent's side of the existing rotation. The backings
                // were already reparented under the screen, so they lean with it.
                screen.transform.localRotation = lean * screen.transform.localRotation;
            }
            Plugin.Log.LogInfo(string.Format(
                "Hive Mind command map: {0:0.00} square (decal space), tilted {1:0} degrees", size, tilt));
        }

        /// <summary>
        /// Finds the Hive Mind's brain among the module's own meshes: its extent along and
        /// across the decal, and its top face, all in decal space so the rotated module is
        /// measured correctly.
        /// </summary>
        private static bool FindBrain(GameObject module, Transform decal, Vector3 normal, Vector3 up, Vector3 along,
                                       out float middle, out float top, out string name)
        {
            // Start values for a running min/max. If no mesh qualifies, name stays empty, the
            // method returns false and middle and top mean nothing.
            float minAlong = float.MaxValue, maxAlong = float.MinValue;
            top = float.MinValue;
            name = "";
            foreach (MeshFilter filter in module.GetComponentsInChildren<MeshFilter>(includeInactive: false))
            {
                Renderer r = filter.GetComponent<Renderer>();
                // Skips missing meshes, disabled renderers and objects whose names carry this
                // mod's own prefix.
                if (filter.sharedMesh == null || r == null || !r.enabled || filter.name.StartsWith("VoidDrones_")) continue;
                // Servos, wiring and housing are not the place for the map - only the brain jar.
                if (!UnderBrain(filter.transform, module.transform)) continue;
                Bounds b = filter.sharedMesh.bounds;
                // Visits the 8 bounding-box corners: bit 0 picks the x sign, bit 1 the y sign and
                // bit 2 the z sign. For example, i = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Mesh-local corner to world, then into decal space, so a rotated or scaled
                    // module is still measured along the decal's axes.
                    Vector3 p = decal.InverseTransformPoint(filter.transform.TransformPoint(local));
                    minAlong = Mathf.Min(minAlong, Vector3.Dot(p, along));
                    maxAlong = Mathf.Max(maxAlong, Vector3.Dot(p, along));
                    top = Mathf.Max(top, Vector3.Dot(p, up));
                }
                // Only the last qualifying mesh's name is kept; it serves for logging and as the
                // found flag.
                name = filter.name;
            }
            // The midpoint spans all qualifying meshes together, not just the last one.
            middle = (minAlong + maxAlong) * 0.5f;
            return name.Length > 0;
        }

        /// <summary>Whether this mesh belongs to the brain assembly itself, not cabling or housing.</summary>
        private static bool UnderBrain(Transform node, Transform root)
        {
            // Walks from the node itself up to, but not including, root, matching "Brain" in any
            // name case-insensitively. A node outside root's hierarchy walks all the way to the
            // scene root.
            for (Transform t = node; t != null && t != root; t = t.parent)
                if (t.name.IndexOf("Brain", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private void Backing(string name, Transform parent, Vector3 localPosition, Vector3 normal,
                              Vector3 up, float width, float height, Color colour)
        {
            GameObject holder = new GameObject(name) { layer = parent.gameObject.layer };
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localPosition;
            holder.transform.localRotation = Quaternion.LookRotation(-normal, up);
            holder.transform.localScale = new Vector3(width, height, 1f);
            holder.AddComponent<MeshFilter>().sharedMesh = HiveMindVisuals.Quad;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            // Each backing gets its own HDRP unlit material, hidden and not saved with the scene,
            // with its colour set through _UnlitColor.
            Material mat = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidDrones_HiveMindMapPart", hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_UnlitColor", colour);
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Reparenting with world position kept leaves the backing where it was placed but
            // makes it follow the screen's later tilt and SetActive.
            holder.transform.SetParent(screen.transform, true);
        }

        public void Destroy() => rig?.Destroy();

        public void Animate()
        {
            if (rig != null && rig.Active) rig.Animate();
        }

        /// <summary>
        /// The screen stays visible whenever powered; the rig renders only when the player is also
        /// near.
        /// </summary>
        public void Update(bool powered, bool near)
        {
            if (rig == null || screen == null) return;
            screen.SetActive(powered);
            rig.Active = powered && near;
            if (!rig.Active || Time.unscaledTime < nextDraw) return;
            // Redraws at most five times a second. Unscaled time keeps the map updating whatever
            // the game's time scale.
            nextDraw = Time.unscaledTime + 0.2f;
            Draw();
        }

        private void Draw()
        {
            // Restarts the pool so this draw fills icons from index 0.
            used = 0;
            CG.Space.PlayerControlledShip ship = CG.Game.ClientGame.Current?.PlayerShip;
            // Range is floored at 100 m, which also keeps the division in Blip away from zero.
            float range = Mathf.Max(100f, Plugin.HiveMindMapRange.Value);
            int enemies = 0, objectives = 0;
            if (ship != null)
            {
                Vector3 centre = ship.transform.position;
                var inverse = Quaternion.Inverse(ship.transform.rotation);
                // The whole sector's enemies, not just those ahead.
                var sector = GameSessionManager.ActiveSector;
                if (sector != null)
                {
                    foreach (CG.Space.OrbitObject orbit in sector.OrbitObjects)
                    {
                        // Skips empty entries, the player's own ship and this mod's drones.
                        if (orbit == null || orbit == ship || DroneController.IsDrone(orbit)) continue;
                        if (orbit is not CG.Space.SpaceObjects.ISpaceCraft craft) continue;
                        if (orbit is CG.Space.SpaceObjects.Weapons.IProjectile) continue;
                        // Only enemy-faction spacecraft that are not projectiles and not stealthed
                        // are plotted.
                        if (!craft.IsObjectFromEnemyFaction(ship) || craft.IsStealth) continue;
                        bool mine = orbit is CG.SpaceObjects.IProximityMine;
                        // The inverse ship rotation puts the offset into the ship's own axes.
                        // Mines draw as smaller orange dots.
                        Blip(inverse * (orbit.transform.position - centre), range, Dot,
                            mine ? MineColour : EnemyColour, mine ? 8f : 14f, 0f);
                        enemies++;
                    }
                }
                foreach (Vector3 point in Objectives(ship))
                {
                    // With no texture the icon is a plain coloured square, and the 45-degree turn
                    // shows it as a diamond.
                    Blip(inverse * (point - centre), range, null, ObjectiveColour, 14f, 45f);
                    objectives++;
                }
                // Own drones, each in its own product colour.
                foreach (DroneController drone in DroneController.ByBay.Values)
                {
                    if (drone == null || drone.Craft == null) continue;
                    // Own drones are plotted but not counted in the header.
                    Color own = DroneTypeDef.Get(drone.Type).Palette.StrongTint;
                    Blip(inverse * (drone.transform.position - centre), range, Dot, own, 16f, 0f);
                }
                // The ship sits at the exact centre as a triangle pointing fore.
                Blip(Vector3.zero, range, Triangle, Color.white, 26f, 0f);
            }

            // Hides icons left over from an earlier draw that plotted more blips.
            for (int i = used; i < blips.Count; i++)
                blips[i].enabled = false;

            // For example, 2500 shows as "2.5 km" and 800 as "800 m".
            string scale = range >= 1000f
                ? string.Format("{0:0.#} km", range / 1000f)
                : string.Format("{0:0} m", range);
            rig.SetText("<color=#B98CFF><b>COMMAND MAP</b></color>\n" + string.Format(
                "<size=16><color=#8A7FA8>EDGE {0}   ENEMIES {1}   OBJECTIVES {2}</color></size>",
                scale, enemies, objectives));
        }

        /// <summary>
        /// Every point the ship's own missions care about, read live from the mission
        /// behaviours that are currently active.
        /// </summary>
        private static IEnumerable<Vector3> Objectives(CG.Space.PlayerControlledShip ship)
        {
            // A lazy iterator: nothing is read until Draw enumerates it, so markers are live at
            // draw time.
            var missions = CG.Game.Missions.MissionManager.Instance?.ActiveMissions;
            if (missions == null) yield break;
            foreach (var mission in missions)
            {
                if (mission?.BehaviourStates == null) continue;
                foreach (var state in mission.BehaviourStates)
                {
                    List<Transform> markers = null;
                    try
                    {
                        if (state.Phase != CG.Game.Missions.MissionPhase.InProgress) continue;
                        if (state.Behaviour == null) continue;
                        // The behaviour fills markers through the ref argument. Any exception
                        // while reading a state skips only that state.
                        if (!state.Behaviour.TryGetTransformsForMarkers(ref markers)) continue;
                    }
                    catch { continue; }
                    foreach (Transform point in markers)
                    {
                        // Markers anywhere in the player ship's own hierarchy are left off the
                        // map.
                        if (point == null || point.IsChildOf(ship.transform.root)) continue;
                        yield return point.position;
                    }
                }
            }
        }

        /// <summary>
        /// <paramref name="relative"/> is in the ship's own axes: fore is +z, starboard is +x.
        /// The map reads the way a helmsman reads the world around him - fore ahead, port to the left.
        /// </summary>
        private void Blip(Vector3 relative, float range, Texture template,
                              Color colour, float size, float rotation)
        {
            // Starboard becomes canvas x and fore becomes canvas y, scaled so 1 is the rim. For
            // example, range 2000 and offset (500, 0, 1000) give (0.25, 0.5), then about (58.9,
            // 117.8) px.
            Vector2 p = new Vector2(relative.x, relative.z) / range;
            if (p.magnitude > 1f)
            {
                // Beyond the edge: pin it to the rim at lower weight.
                p = p.normalized;
                // Off-range blips keep their bearing but drop to 45% of their alpha and 70% of
                // their size.
                colour.a *= 0.45f;
                size *= 0.7f;
            }
            // Reuse a pooled icon, adding one when the pool runs out.
            if (used >= blips.Count)
            {
                RawImage fresh = NewImage("Blip", blipLayer);
                fresh.rectTransform.anchorMin = fresh.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                TextScreenRig.OnScreenLayer(fresh.gameObject);
                blips.Add(fresh);
            }
            RawImage graphic = blips[used++];
            graphic.enabled = true;
            graphic.texture = template;
            graphic.color = colour;
            graphic.rectTransform.sizeDelta = new Vector2(size, size);
            // Anchors at the canvas centre make anchoredPosition an offset from the ship.
            graphic.rectTransform.anchoredPosition = p * (Pixels * Edge);
            graphic.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotation);
        }

        /// <summary>
        /// How many pool entries the current draw has filled.
        /// </summary>
        private int used;

        // ---------- drawing ----------

        private static RawImage NewImage(string name, Transform parent)
        {
            RawImage image = new GameObject(name, typeof(RectTransform)).AddComponent<RawImage>();
            image.rectTransform.SetParent(parent, false);
            // Icons don't block UI raycasts.
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static Texture2D Dot => dot != null ? dot : dot = MakeTexture(32, (x, y) =>
        {
            // r runs from 0 at the centre to 1 at the texture edge. (1 - r) * 4, clamped, keeps
            // the dot solid up to r = 0.75, then fades to 0 at r = 1.
            float r = new Vector2(x - 0.5f, y - 0.5f).magnitude * 2f;
            return Mathf.Clamp01((1f - r) * 4f);
        });

        private static Texture2D Triangle => triangle != null ? triangle : triangle = MakeTexture(32, (x, y) =>
        {
            // Texture row 0 is the bottom, so the shape is widest at the bottom and narrows to an
            // apex at the top, pointing fore.
            float halfWidth = (1f - y) * 0.45f;
            return (y > 0.05f && y < 0.95f && Mathf.Abs(x - 0.5f) < halfWidth) ? 1f : 0f;
        });

        private static Texture2D Rings => rings != null ? rings : rings = MakeTexture(Pixels, (x, y) =>
        {
            // r is normalised so 1 equals the blip rim radius.
            float r = new Vector2(x - 0.5f, y - 0.5f).magnitude / Edge;
            float band = 0f;
            foreach (float fraction in new[] { 1f / 3f, 2f / 3f, 1f })
                band = Mathf.Max(band, Mathf.Clamp01(1f - Mathf.Abs(r - fraction) * (Pixels * Edge) / 1.5f));
            // A faint cross at 0.35 alpha, within 0.75 px of the centre lines, drawn only inside
            // the rim.
            float axis = (Mathf.Abs(x - 0.5f) * Pixels < 0.75f || Mathf.Abs(y - 0.5f) * Pixels < 0.75f) && r < 1f
                ? 0.35f : 0f;
            return Mathf.Max(band, axis);
        });

        private static Texture2D MakeTexture(int size, Func<float, float, float> alpha)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "VoidDrones_MapTexture" };
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Samples at pixel centres and stores alpha only. RGB stays white, so each
                    // image's colour tints it.
                    byte a = (byte)(Mathf.Clamp01(alpha((x + 0.5f) / size, (y + 0.5f) / size)) * 255f);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
            t.SetPixels32(pixels);
            // Uploads without mipmaps and frees the CPU copy, after which the texture's pixels can
            // no longer be read or written from script.
            t.Apply(false, makeNoLongerReadable: true);
            return t;
        }
    }
}
