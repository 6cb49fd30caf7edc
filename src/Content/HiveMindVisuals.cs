/*
 * Gives a controller module its look, working on a game object template. Three tile icons (target
 * ring, drone arrowhead, evasive zigzag) are drawn in code and put on the cabinet in one of three
 * ways: by swapping the sprites of UI images, by painting over matching colour patches in the
 * module's textures, or by covering a named decal with quads. ApplyColours sorts every renderer's
 * materials by name and path into black paint, silver or purple glow, and hands glows and lights
 * to a DroneTintKeeper. AddCrystals places four crystals around the machine's mesh bounds, turned
 * to face the lever. Each public method returns a diagnostic string, and the tile materials and
 * quad mesh are built once in static fields and shared by all later calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VoidDrones.Content
{
    /// <summary>
    /// Faces and skin for the Hive Mind controller: target, drone and evasive tiles on the
    /// cabinet, purple colours and purple crystals on the machine.
    /// </summary>
    internal static class HiveMindVisuals
    {
        /// <summary>
        /// One of the node names that Candidates looks up when it reports panel bounds.
        /// </summary>
        private const string PanelName = "Automechanic_LoadingBar_Panel";
        /// <summary>
        /// Side length in pixels of every drawn tile texture and of the pixel buffer ReadIcon
        /// returns. Repaint indexes icon pixels as a square of this size.
        /// </summary>
        private const int IconSize = 128;
        /// <summary>
        /// Indexed by mode: 0 target, 1 drone, 2 evasive. Each colour falls inside its own range in
        /// IsTileColour. For example, target (0.95, 0.72, 0.12) is about (242, 184, 31) in bytes,
        /// which passes r &gt; 200, g &gt; 150, b &lt; 90 and g &lt; r.
        /// </summary>
        private static readonly Color[] TileColours =
        {
            new Color(0.95f, 0.72f, 0.12f),
            new Color(0.95f, 0.50f, 0.10f),
            new Color(0.12f, 0.60f, 0.95f),
        };

        /// <summary>
        /// Puts the three mode tiles on the mechanic's face. Primary: swap the sprites of its UI
        /// images. Fallback, when there are none to swap: repaint the tile art in its textures.
        /// </summary>
        public static string ReplaceTileIcons(GameObject template)
        {
            // The sprite swap is tried first. Only when it did not swap are the textures
            // repainted, and the swap's diagnostic of UI graphics is then added after the repaint
            // report.
            var swapInfo = SwapUiTiles(template, out bool swapped);
            if (swapped) return swapInfo;
            return RepaintTileArt(template) + "; " + swapInfo;
        }

        /// <summary>
        /// Returns a diagnostic in every case. Sets swapped only once all three slots hold an image
        /// and have new sprites.
        /// </summary>
        private static string SwapUiTiles(GameObject template, out bool swapped)
        {
            // Every early return leaves this false, so ReplaceTileIcons falls back to repainting.
            swapped = false;
            var root = template.transform;
            var icons = new List<Image>();
            var found = new List<string>();
            // Inactive children are included. Every Graphic goes into the diagnostic, but only
            // Images that already have a sprite become candidates.
            foreach (var graphic in root.GetComponentsInChildren<Graphic>(true))
            {
                var image = graphic as Image;
                var sprite = image != null && image.sprite != null ? image.sprite.name : "-";
                found.Add(PathOf(graphic.transform, root) + " (" + graphic.GetType().Name + ", sprite " + sprite + ")");
                if (image != null && image.sprite != null) icons.Add(image);
            }
            var uiInfo = "UI graphics: [" + string.Join("; ", found) + "]";

            // By name when the game names its three icons; otherwise by left to right.
            var slot = new Image[3];
            foreach (var icon in icons)
            {
                // Sprite name and object name are joined so a keyword in either one matches. Has
                // ignores case.
                var name = icon.sprite.name + " " + icon.name;
                // Groups are tested in order and the first hit wins. "gear_repair" gives mode 0
                // because "repair" is checked before "gear". An icon that matches no group gets -1
                // and fills no slot.
                var mode = Has(name, "repair") || Has(name, "defect") || Has(name, "wrench") || Has(name, "fix") ? 0
                    : Has(name, "trim") || Has(name, "gear") || Has(name, "cog") ? 1
                    : Has(name, "thrust") || Has(name, "boost") ? 2 : -1;
                // The first icon found for a mode keeps the slot, and later duplicates are
                // ignored.
                if (mode >= 0 && slot[mode] == null) slot[mode] = icon;
            }
            var how = "sprite names";
            // If any mode is still missing, the name matches are all thrown away and the three
            // slots are chosen by layout instead.
            if (slot[0] == null || slot[1] == null || slot[2] == null)
            {
                // With fewer than three image candidates nothing is swapped and swapped stays
                // false.
                if (icons.Count < 3) return uiInfo;
                var lever = Find(root, LeverName);
                var centre = Vector3.zero;
                // The mean of the icon positions in root space, used as the origin for the
                // direction to the lever.
                foreach (var icon in icons) centre += root.InverseTransformPoint(icon.transform.position);
                centre /= icons.Count;
                // The lever sets which horizontal direction counts as "up" on the panel. Without a
                // lever, root +Z is used. Height is dropped so only the horizontal bearing counts.
                var side = lever != null ? root.InverseTransformPoint(lever.position) - centre : Vector3.forward;
                side.y = 0f;
                // Snaps to the larger horizontal component. For example, side (0.3, 0, -1.2)
                // becomes (0, 0, -1).
                var leverAxis = Mathf.Abs(side.x) > Mathf.Abs(side.z) ? new Vector3(Mathf.Sign(side.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(side.z));
                var down = -leverAxis;
                // Right is perpendicular to up and to the direction away from the lever. With
                // leverAxis (0, 0, 1), down is (0, 0, -1) and Cross(up, down) gives (-1, 0, 0).
                var right = Vector3.Cross(Vector3.up, down);
                // Sorts widest first by rect width times world x scale, so the three largest
                // images become the tiles and any smaller extras are left alone.
                icons.Sort((a, b) => (b.rectTransform.rect.width * b.transform.lossyScale.x).CompareTo(a.rectTransform.rect.width * a.transform.lossyScale.x));
                var three = icons.GetRange(0, 3);
                // Orders the three by their projection on right, smallest first, so slot 0 gets
                // the target tile, then drone, then evasive.
                three.Sort((a, b) => Vector3.Dot(root.InverseTransformPoint(a.transform.position), right)
                    .CompareTo(Vector3.Dot(root.InverseTransformPoint(b.transform.position), right)));
                slot = three.ToArray();
                how = "left to right";
            }
            // Drawn with the ui flag, so the corners outside the rounded square are transparent
            // rather than dark.
            var tiles = new[] { Reticle(true), Drone(true), Zigzag(true) };
            for (var mode = 0; mode < 3; mode++)
            {
                // The sprite covers the whole texture, has its pivot at the centre and uses 100
                // pixels per unit. This works on the non-readable tile textures because no CPU
                // pixel access is needed.
                var sprite = Sprite.Create(tiles[mode], new Rect(0, 0, tiles[mode].width, tiles[mode].height), new Vector2(0.5f, 0.5f), 100f);
                // FocusNames is indexed by the same mode order as the tiles.
                sprite.name = "VoidDrones_HiveMindTile_" + AutopilotAssets.FocusNames[mode];
                slot[mode].sprite = sprite;
                // Some UI sprites ship with a black Image tint; show the tile exactly as drawn.
                slot[mode].color = Color.white;
            }
            swapped = true;
            // Image names are listed in mode order so the diagnostic shows which image got which
            // tile.
            return "3 tile sprites swapped by " + how + " (" + string.Join(", ", Array.ConvertAll(slot, im => im.name))
                + "); " + uiInfo;
        }

        /// <summary>
        /// For every readable texture on the module, the largest patches of the three tile colours
        /// within the UV region its mesh uses are painted over with the target, drone and evasive
        /// tiles.
        /// </summary>
        private static string RepaintTileArt(GameObject template)
        {
            var root = template.transform;
            // A cache keyed by texture and pixel region. A texture shared by several materials or
            // renderers is processed once per region, and its result, including a null failure, is
            // reused.
            var replaced = new Dictionary<(Texture, RectInt), Texture2D>();
            var report = new List<string>();
            var materialsDone = 0;
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                var path = PathOf(renderer.transform, root);
                // Effect renderers and anything under a path containing "Defect" keep their
                // textures.
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer
                    || path.Contains("Defect") || renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null) continue;
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                // Only the part of the texture that the mesh's UVs cover is searched. Without a
                // readable mesh, the whole texture is searched.
                var uvRegion = mesh != null && mesh.isReadable ? UvBounds(mesh) : new Rect(0, 0, 1, 1);
                // renderer.materials returns per-renderer instances, so the textures set below
                // change only this renderer.
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    // The common HDRP and legacy colour slots. Each one that exists and holds a
                    // texture is handled on its own.
                    foreach (var propName in new[] { "_BaseColorMap", "_EmissiveColorMap", "_UnlitColorMap", "_MainTex" })
                    {
                        if (!material.HasProperty(propName)) continue;
                        // Textures that are not Texture2D, or are wider than 4096, are left as
                        // they are.
                        if (!(material.GetTexture(propName) is Texture2D original) || original.width > 4096) continue;
                        // UV bounds become pixels, with the start floored and the size ceiled. UV
                        // x from 0.25, width 0.5, on a 1024-wide texture gives x 256, width 512.
                        var region = new RectInt(
                            Mathf.FloorToInt(uvRegion.xMin * original.width),
                            Mathf.FloorToInt(uvRegion.yMin * original.height),
                            Mathf.CeilToInt(uvRegion.width * original.width),
                            Mathf.CeilToInt(uvRegion.height * original.height));
                        if (!replaced.TryGetValue((original, region), out var tex))
                        {
                            tex = Repaint(original, region, out var info);
                            replaced[(original, region)] = tex;
                            report.Add(renderer.name + "." + material.name + "." + propName + ": " + info);
                        }
                        // Null means the texture could not be read back or did not have all three
                        // colour patches. The slot is then left unchanged and not counted.
                        if (tex == null) continue;
                        material.SetTexture(propName, tex);
                        materialsDone++;
                    }
                }
            }
            return $"tile art repainted in {materialsDone} material slot(s); textures: [{string.Join("; ", report)}]";
        }

        /// <summary>
        /// Union of the UVs actually used on a mesh, clamped to the texture, or the whole texture
        /// when there are none.
        /// </summary>
        private static Rect UvBounds(Mesh mesh)
        {
            // Only UV channel 0 is read, since that is the channel the colour maps are sampled
            // with.
            var uvs = new List<Vector2>();
            mesh.GetUVs(0, uvs);
            if (uvs.Count == 0) return new Rect(0, 0, 1, 1);
            var min = uvs[0];
            var max = uvs[0];
            foreach (var uv in uvs) { min = Vector2.Min(min, uv); max = Vector2.Max(max, uv); }
            // UVs outside 0..1 are clamped. For example, UVs (-0.2, 0.1) and (0.6, 0.9) give the
            // rect from (0, 0.1) to (0.6, 0.9). A rect that collapses to zero width or height
            // falls back to the whole texture.
            min = Vector2.Max(min, Vector2.zero);
            max = Vector2.Min(max, Vector2.one);
            return max.x > min.x && max.y > min.y ? Rect.MinMaxRect(min.x, min.y, max.x, max.y) : new Rect(0, 0, 1, 1);
        }

        /// <summary>
        /// Returns a new texture with the three tiles painted over the largest patches of the tile
        /// colours, or null when readback fails or any colour has no usable patch. The diagnostic
        /// goes out in info either way.
        /// </summary>
        private static Texture2D Repaint(Texture2D source, RectInt region, out string info)
        {
            var w = source.width;
            var h = source.height;
            Color32[] pixels;
            try
            {
                // The source is copied through a temporary render target and read back from the
                // GPU, so this also works on textures without CPU-readable pixels. The active
                // render target is restored afterwards.
                var prev = RenderTexture.active;
                var tmp = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(source, tmp);
                RenderTexture.active = tmp;
                var readable = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                readable.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                readable.Apply(false);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                pixels = readable.GetPixels32();
                // The readback texture is only needed for its pixel array.
                Object.Destroy(readable);
            }
            catch (Exception e)
            {
                info = $"{source.name} {w}x{h} unreadable ({e.Message})";
                return null;
            }

            // Find the colour patches matching the three tile colours (yellow, orange and blue)
            // wherever they really sit, on a coarse grid within the region used by the mesh.
            var cell = Mathf.Max(1, Mathf.Max(w, h) / 256);
            var gw = w / cell;
            var gh = h / cell;
            var patches = new RectInt[3];
            var report = new string[3];
            for (var mode = 0; mode < 3; mode++)
            {
                var mask = new bool[gw * gh];
                for (var gy = 0; gy < gh; gy++)
                    for (var gx = 0; gx < gw; gx++)
                    {
                        // Each cell is judged by its single corner pixel, not an average.
                        var px = gx * cell;
                        var py = gy * cell;
                        // Cells outside the mesh's UV region stay false, so colours elsewhere in a
                        // shared atlas cannot be picked.
                        if (px < region.xMin || px >= region.xMax || py < region.yMin || py >= region.yMax) continue;
                        mask[gy * gw + gx] = IsTileColour(mode, pixels[py * w + px]);
                    }
                // The largest 4-connected group of matching cells, together with its bounding box.
                var patch = LargestPatch(mask, gw, gh, out var cells);
                // The box must have an aspect ratio between 1:2 and 2:1. A 10×4-cell patch, at
                // 2.5, is rejected.
                var roundish = patch.height > 0 && (float)patch.width / patch.height is >= 0.5f and <= 2f;
                // If any one colour fails, the whole texture is given up and nothing is painted,
                // so a texture never ends up with only some of the tiles.
                if (cells < 12 || !roundish)
                {
                    info = $"{source.name} {w}x{h} (region {region.x},{region.y} {region.width}x{region.height}): no {AutopilotAssets.FocusNames[mode]} tile colour patch ({cells} cells, {patch.width}x{patch.height})";
                    return null;
                }
                // Grid coordinates are scaled back to pixels, so the patch box is a multiple of
                // the cell size.
                patches[mode] = new RectInt(patch.x * cell, patch.y * cell, patch.width * cell, patch.height * cell);
                report[mode] = $"{patches[mode].x},{patches[mode].y} {patches[mode].width}x{patches[mode].height}";
            }

            var tiles = new[] { Reticle(true), Drone(true), Zigzag(true) };
            for (var mode = 0; mode < 3; mode++)
            {
                // The tile textures are finished as non-readable, so their pixels must come back
                // through the GPU.
                var icon = ReadIcon(tiles[mode]);
                var slot = patches[mode];
                for (var y = 0; y < slot.height; y++)
                    for (var x = 0; x < slot.width; x++)
                    {
                        // Nearest-neighbour scaling of the 128-pixel icon to the patch. For a
                        // patch 64 wide, x 10 samples icon column 20.
                        var sx = Mathf.Clamp(x * IconSize / slot.width, 0, IconSize - 1);
                        var sy = Mathf.Clamp(y * IconSize / slot.height, 0, IconSize - 1);
                        var p = icon[sy * IconSize + sx];
                        // The transparent corners of the tile are skipped, leaving the original
                        // pixels there, so the rounded square shape shows over the patch.
                        if (p.a < 128) continue;
                        var dx = slot.x + x;
                        var dy = slot.y + y;
                        // Keeps writes inside the texture bounds.
                        if (dx >= w || dy >= h) continue;
                        pixels[dy * w + dx] = new Color32(p.r, p.g, p.b, 255);
                    }
            }
            // The new texture has mipmaps and sRGB colour, and copies the source's sampling
            // settings so it looks the same on the mesh.
            var replacement = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = source.name + "_HiveMind" };
            replacement.wrapMode = source.wrapMode;
            replacement.filterMode = source.filterMode;
            replacement.anisoLevel = source.anisoLevel;
            // Keeps the generated texture from being unloaded while nothing references it during
            // asset cleanup.
            replacement.hideFlags = HideFlags.DontUnloadUnusedAsset;
            replacement.SetPixels32(pixels);
            // This builds the mipmaps and then frees the CPU copy. After this the texture can only
            // be read back through the GPU.
            replacement.Apply(true, true);
            info = $"{source.name} {w}x{h}: tiles at {string.Join(" / ", report)} repainted";
            return replacement;
        }

        private static bool IsTileColour(int mode, Color32 p)
        {
            // Byte thresholds for yellow, orange and blue. Orange (242, 128, 26) passes mode 1
            // because its green lies between 60 and 150, and it fails mode 0 because its green is
            // not above 150.
            return mode switch
            {
                0 => p.r > 200 && p.g > 150 && p.b < 90 && p.g < p.r,
                1 => p.r > 200 && p.g > 60 && p.g < 150 && p.b < 70,
                _ => p.b > 170 && p.r < 90 && p.g > 70 && p.g < p.b,
            };
        }

        /// <summary>
        /// Breadth-first flood fill over the boolean grid with four neighbours. Returns the
        /// bounding box of the largest group and its cell count through bestCells. An empty mask
        /// returns a zero rect with zero cells.
        /// </summary>
        private static RectInt LargestPatch(bool[] mask, int gw, int gh, out int bestCells)
        {
            var seen = new bool[mask.Length];
            var queue = new Queue<int>();
            var best = new RectInt();
            bestCells = 0;
            for (var i = 0; i < mask.Length; i++)
            {
                if (!mask[i] || seen[i]) continue;
                var cells = 0;
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                seen[i] = true;
                queue.Enqueue(i);
                while (queue.Count > 0)
                {
                    var c = queue.Dequeue();
                    var x = c % gw;
                    var y = c / gw;
                    cells++;
                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                    // The neighbours are left, right, below and above. A neighbour off the grid
                    // edge becomes -1, so the index never wraps onto the next row.
                    foreach (var n in new[] { x > 0 ? c - 1 : -1, x < gw - 1 ? c + 1 : -1, y > 0 ? c - gw : -1, y < gh - 1 ? c + gw : -1 })
                    {
                        if (n < 0 || !mask[n] || seen[n]) continue;
                        seen[n] = true;
                        queue.Enqueue(n);
                    }
                }
                // The size must be strictly greater, so among equal-sized patches the first one
                // found in scan order stays.
                if (cells > bestCells)
                {
                    bestCells = cells;
                    best = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
                }
            }
            return best;
        }

        /// <summary>
        /// The same GPU readback as Repaint. Blit also scales any icon to the IconSize square the
        /// caller indexes.
        /// </summary>
        private static Color32[] ReadIcon(Texture2D icon)
        {
            var prev = RenderTexture.active;
            var tmp = RenderTexture.GetTemporary(IconSize, IconSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(icon, tmp);
            RenderTexture.active = tmp;
            var readable = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false, false);
            readable.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0);
            readable.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(tmp);
            var pixels = readable.GetPixels32();
            Object.Destroy(readable);
            return pixels;
        }

        /// <summary>
        /// Hides the cabinet's 3 way tile decal and covers it, on both faces, with three quads
        /// showing the target, drone and evasive tiles, spaced by the configured tile spacing.
        /// </summary>
        public static string CoverTileDecal(GameObject module)
        {
            var root = module.transform;
            // Find returns the first node with this name in hierarchy order, including inactive
            // nodes.
            var decal = Find(root, TileDecalName);
            var filter = decal != null ? decal.GetComponent<MeshFilter>() : null;
            var renderer = decal != null ? decal.GetComponent<Renderer>() : null;
            if (filter == null || filter.sharedMesh == null || renderer == null)
                return TileDecalName + " not found";
            // Running this again on the same module does nothing, because the tile group from the
            // first call is found under the decal.
            if (decal.Find(TilesName) != null) return "already covered";
            // This hides only the decal's own renderer. The object stays active, so the child
            // quads made below still render.
            renderer.forceRenderingOff = true;

            // The decal's own axes: the thin one is its normal, of the two broad ones the longest
            // runs along the link control (left/right on the cabinet face) and the other up.
            var box = filter.sharedMesh.bounds;
            // The thinnest local axis is the normal. On ties, x wins over y and y over z.
            int normalAxis = box.size.x <= box.size.y && box.size.x <= box.size.z ? 0
                : box.size.y <= box.size.z ? 1 : 2;
            int a = (normalAxis + 1) % 3, b = (normalAxis + 2) % 3;
            // The three axis indices add up to 3, so up is the one left over. Size (0.9, 0.3,
            // 0.02) gives normal 2, along 0 and up 1.
            int along = box.size[a] >= box.size[b] ? a : b, up = 3 - normalAxis - along;
            var normal = Unit(normalAxis);
            var alongAxis = Unit(along);
            var upAxis = Unit(up);
            // Up is flipped if it points against the module's up in world space.
            if (Vector3.Dot(decal.TransformDirection(upAxis), root.up) < 0f) upAxis = -upAxis;
            var worldCentre = decal.TransformPoint(box.center);
            // A point on the module's own vertical axis, at the decal's height. The normal is
            // flipped so it points away from this point, out of the cabinet.
            var moduleCentre = root.TransformPoint(new Vector3(0f, decal.position.y - root.position.y, 0f));
            if (Vector3.Dot(decal.TransformDirection(normal), worldCentre - moduleCentre) < 0f) normal = -normal;
            // Right is worked out in world space from up and the inward normal. Along is flipped
            // to agree with it, so modes 0 to 2 follow the same direction on the face.
            var rightAxis = Vector3.Cross(decal.TransformDirection(upAxis), -decal.TransformDirection(normal));
            if (Vector3.Dot(decal.TransformDirection(alongAxis), rightAxis) < 0f) alongAxis = -alongAxis;

            var size = box.size[along];
            // Each tile is 90% of a third of the row length, but no more than 95% of the decal
            // height. Along 0.9 and up 0.25 give min(0.27, 0.2375) = 0.2375.
            var tile = Mathf.Min(size / 3f * 0.9f, box.size[up] * 0.95f);
            // Built from the first module that reaches this point and reused for every later
            // module. These icons are drawn without the ui flag, so their corners are dark rather
            // than transparent.
            if (tileMaterials == null)
            {
                // The display's own material with each tile on it, or a plain unlit one.
                var tileIcons = new[] { Reticle(), Drone(), Zigzag() };
                var display = DisplayMaterial(root, out _);
                tileMaterials = new Material[3];
                for (var i = 0; i < 3; i++)
                    tileMaterials[i] = display != null ? TileOn(display, tileIcons[i], AutopilotAssets.FocusNames[i])
                        : IconMaterial(tileIcons[i], AutopilotAssets.FocusNames[i]);
            }

            // Takes the decal's layer so the tiles are culled and lit with it. This named group is
            // what the check above finds on a second call.
            var group = new GameObject(TilesName) { layer = decal.gameObject.layer };
            group.transform.SetParent(decal, false);
            for (var mode = 0; mode < 3; mode++)
            {
                // Tile centres sit at -1, 0 and +1 times size × spacing along the row. Size 0.9
                // with a spacing of 0.3 gives offsets of -0.27, 0 and 0.27.
                var centre = box.center + alongAxis * ((mode - 1) * size * Plugin.HiveMindTileSpacing.Value);
                // One quad for each face of the decal: +1 on the outward side and -1 on the inward
                // side.
                foreach (var side in new[] { 1f, -1f })
                {
                    var quad = new GameObject("Tile_" + AutopilotAssets.FocusNames[mode]) { layer = decal.gameObject.layer };
                    quad.transform.SetParent(group.transform, false);
                    // Mesh plane normal is local +Z, matching the game's own displays.
                    quad.transform.localPosition = centre + normal * (side * (box.extents[normalAxis] + 0.003f));
                    // Each copy's forward axis is set opposite to the other copy's, so each faces
                    // away from its own side of the decal.
                    quad.transform.localRotation = Quaternion.LookRotation(-normal * side, upAxis);
                    // Scale is in the decal's local units, because the quad mesh is one unit
                    // across.
                    quad.transform.localScale = new Vector3(tile, tile, 1f);
                    // Every tile quad shares the one cached mesh.
                    quad.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
                    var quadRenderer = quad.AddComponent<MeshRenderer>();
                    quadRenderer.sharedMaterial = tileMaterials[mode];
                    quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            var worldSize = Vector3.Scale(box.size, decal.lossyScale);
            return $"decal hidden and covered: mesh {box.size} (world {worldSize}), row axis {along}, up axis {up}, tile {tile:0.000}";
        }

        /// <summary>
        /// Maps an axis index 0, 1 or 2 to the matching unit vector, with any other value giving
        /// forward.
        /// </summary>
        private static Vector3 Unit(int axis) => axis switch
        {
            1 => Vector3.up,
            0 => Vector3.right,
            _ => Vector3.forward,
        };

        /// <summary>
        /// A diagnostic: for those of four named nodes that have a mesh, their size and centre in
        /// root space, followed by counts of UI graphics and sprite renderers.
        /// </summary>
        private static string Candidates(Transform root)
        {
            var found = new List<string>();
            foreach (var candidate in new[] { "Automechanic_IconsPanel", PanelName, "Automechanic_LoadingBar", "GFX_Module_Automechanic_Machine_MainPanelPlacement" })
            {
                var t = Find(root, candidate);
                var f = t != null ? t.GetComponent<MeshFilter>() : null;
                if (f != null && f.sharedMesh != null)
                {
                    var b = BoundsInRoot(root, t, f.sharedMesh.bounds);
                    found.Add($"{candidate} {b.size} at {b.center}");
                }
            }
            found.Add($"{root.GetComponentsInChildren<Graphic>(true).Length} UI graphics, {root.GetComponentsInChildren<SpriteRenderer>(true).Length} sprite renderers");
            return string.Join("; ", found);
        }

        /// <summary>Bounds of a node's local mesh bounds expressed in the root's local space.</summary>
        private static Bounds BoundsInRoot(Transform root, Transform node, Bounds local)
        {
            // All eight corners are transformed and enclosed, so rotation and scale on the path
            // are handled. Corner i takes its sign in x from bit 0, y from bit 1 and z from bit 2,
            // so i = 5 gives (+, -, +).
            var b = new Bounds(root.InverseTransformPoint(node.TransformPoint(local.center)), Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                var corner = local.center + Vector3.Scale(local.extents, new Vector3(i % 2 == 0 ? -1 : 1, i % 4 < 2 ? -1 : 1, i < 4 ? -1 : 1));
                b.Encapsulate(root.InverseTransformPoint(node.TransformPoint(corner)));
            }
            return b;
        }

        public static readonly Color Purple = new Color(0.62f, 0.20f, 1.00f, 1f);
        /// <summary>
        /// The ramp this palette provides is used for the crystal material in AddCrystals.
        /// </summary>
        private static readonly DronePalette PurplePalette = new DronePalette
        {
            Hue = 0.78f,
            WhiteTint = new Color(0.80f, 0.60f, 1.00f, 1f),
            StrongTint = Purple,
            RampKeys = new[]
            {
                new Color(0.08f, 0.02f, 0.15f),
                new Color(0.45f, 0.12f, 0.90f),
                new Color(0.75f, 0.45f, 1.00f),
                new Color(0.95f, 0.88f, 1f),
            },
        };

        /// <summary>
        /// Turns the cabinet purple: its metalwork black or silver, its glowing parts and lights
        /// purple. The tint keeper holds on to the glows and lights so they can be reapplied.
        /// </summary>
        public static string ApplyColours(GameObject template)
        {
            // An existing keeper is reused, so running this again does not add a second component.
            var keeper = template.GetComponent<DroneTintKeeper>() ?? template.AddComponent<DroneTintKeeper>();
            keeper.Tint = Purple;
            int paints = 0, silvers = 0, glows = 0, lights = 0;
            foreach (var renderer in template.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer
                    || renderer.GetComponent<UnityEngine.VFX.VisualEffect>() != null || renderer.name.StartsWith("VoidDrones_")) continue;
                var path = PathOf(renderer.transform, template.transform);
                // Path keywords split the machine's own parts, which are sorted by material name
                // below, from all other parts, which may only glow.
                var machine = path.Contains("Module_AutoMechanic") || path.Contains("Item_BrainCanister")
                    || path.Contains(LeverName) || path.Contains("Module_Base1x1")
                    || path.Contains("Enhancement_StandingPanel/Module_GravityScoop");
                // These parts keep their look whether they belong to the machine or not.
                if (path.Contains("Defect") || path.Contains("ModulePowerSwitch") || path.Contains("Deconstruct")) continue;
                if (!machine)
                {
                    // Other parts: lit emissive materials glow purple; those with a light map are
                    // kept by the tint keeper as well.
                    foreach (var material in renderer.materials)
                    {
                        // Needs an emissive colour property. Diode materials outside the machine
                        // are never touched.
                        if (material == null || Has(material.name, "Diode") || !material.HasProperty("_EmissiveColor")) continue;
                        // A material counts as lit if any emissive channel is above 0.01.
                        bool lit = material.GetColor("_EmissiveColor").maxColorComponent > 0.01f;
                        bool lightMap = material.HasProperty("_EmissiveColorMap") && material.GetTexture("_EmissiveColorMap") != null;
                        if (lit) ControllerStyle.MakeGlow(material, Purple, emissionOnly: true);
                        // Unlit materials that have an emissive map are not recoloured but are
                        // still handed to the keeper.
                        if (lit || lightMap) { keeper.AddGlow(material, true); glows++; }
                    }
                    continue;
                }
                foreach (var material in renderer.materials)
                {
                    if (material == null) continue;
                    var name = material.name;
                    // Diodes are kept unless the name also says Brain, Floor or Side.
                    if (Has(name, "Diode") && !Has(name, "Brain") && !Has(name, "Floor") && !Has(name, "Side")) continue;
                    // Name groups are checked in order and the first match wins, so "GoldEmissive"
                    // becomes a glow, not silver. Materials that match no group keep their look.
                    if (Has(name, "Emissive") || Has(name, "Glow") || Has(name, "Lamp") || Has(name, "emissivering") || Has(name, "diodes"))
                    {
                        if (ControllerStyle.MakeGlow(material, Purple)) glows++;
                        // Handed to the keeper even when MakeGlow returns false, but counted only
                        // when it returns true.
                        keeper.AddGlow(material);
                    }
                    else if (Has(name, "Paneling") || Has(name, "Gold") || Has(name, "Brass") || Has(name, "Props")
                        || Has(name, "Crome") || Has(name, "SFM_wall"))
                    {
                        if (ControllerStyle.MakeSilver(material, false)) silvers++;
                    }
                    else if (Has(name, "Reactor_Panels") || Has(name, "Cables") || Has(name, "GreyDark") || Has(name, "Metal_Black") || Has(name, "PaintedRed"))
                    {
                        // Black metalwork; the base plate keeps the game's grain.
                        bool plate = path.Contains("LoadingBar_Panel") && !path.EndsWith("Automechanic_LoadingBar");
                        if (ControllerStyle.MakePaint(material, ControllerStyle.Black, metallic: 0.6f, smoothness: 0.55f, keepGrain: plate)) paints++;
                        // The icons panel glows purple too.
                        if (path.Contains("IconsPanel") && ControllerStyle.MakeGlow(material, Purple, emissionOnly: true))
                        {
                            glows++;
                            keeper.AddGlow(material);
                        }
                    }
                }
            }
            // Every light outside Defect and Diode paths turns purple, on the machine or not, and
            // is handed to the keeper.
            foreach (var light in template.GetComponentsInChildren<Light>(true))
            {
                var path = PathOf(light.transform, template.transform);
                if (path.Contains("Defect") || path.Contains("Diode")) continue;
                light.color = Purple;
                keeper.AddLight(light);
                lights++;
            }
            return $"{paints} black, {silvers} silver, {glows} purple glows, {lights} purple lights";
        }

        /// <summary>
        /// Four purple energy crystals around the machine's casing: two large ones at its foot and
        /// two small ones on top.
        /// </summary>
        public static string AddCrystals(GameObject template)
        {
            var root = template.transform;
            var machine = Find(root, "GFX_Module_Automechanic_Machine_Main_LOD0");
            var filter = machine != null ? machine.GetComponent<MeshFilter>() : null;
            // The energy drone's crystal material is the base. If the machine mesh or this
            // material is missing, no crystals are made.
            var material = ControllerStyle.CrystalMaterialOf(DroneType.Energy);
            if (filter == null || filter.sharedMesh == null || material == null)
                return $"crystals skipped (machine {filter != null}, crystal material {material != null})";

            // A copy, so changing the ramp and tint leaves the shared energy material as it was.
            var crystal = new Material(material) { name = "VoidDrones_HiveMindCrystal", hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (crystal.HasProperty("_Ramp")) crystal.SetTexture("_Ramp", PurplePalette.Ramp);
            if (crystal.HasProperty("_Ramp_Color_Tint")) crystal.SetColor("_Ramp_Color_Tint", Purple);

            // The machine's bounds are taken in root space, which is the space the crystal
            // positions below use.
            var box = BoundsInRoot(root, machine, filter.sharedMesh.bounds);
            var lever = Find(root, LeverName);
            var side = lever != null ? root.InverseTransformPoint(lever.position) - box.center : Vector3.forward;
            side.y = 0f;
            // The same lever-facing snap as in SwapUiTiles: front points toward the lever on the
            // larger horizontal axis, or along +Z when there is no lever.
            var front = Mathf.Abs(side.x) > Mathf.Abs(side.z) ? new Vector3(Mathf.Sign(side.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(side.z));
            var right = Vector3.Cross(Vector3.up, front);
            // Right is axis-aligned, so this picks out the half-size along it. For right (-1, 0,
            // 0), sideReach is extents.x.
            var sideReach = Mathf.Abs(Vector3.Dot(box.extents, new Vector3(Mathf.Abs(right.x), 0f, Mathf.Abs(right.z))));
            var forwardReach = Mathf.Abs(Vector3.Dot(box.extents, new Vector3(Mathf.Abs(front.x), 0f, Mathf.Abs(front.z))));
            // The size scales with machine height. A height of 2 gives 0.7, a height of 5 is
            // capped at 1.4, and a height of 1 is raised to 0.5.
            var large = Mathf.Clamp(box.size.y * 0.35f, 0.5f, 1.4f);
            var small = large * 0.5f;
            var bottom = box.min.y;
            var tilt = Quaternion.LookRotation(front, Vector3.up);
            // Large crystals sit outside each side at a height of bottom + 0.25 × large, a little
            // toward the front. Small ones sit on top, inward of the sides. The left and right
            // pairs mirror each other's roll and yaw.
            var entries = new List<(Vector3, Quaternion, float)>
            {
                (box.center + right * (sideReach + large * 0.45f) + front * (forwardReach * 0.3f) + Vector3.up * (bottom - box.center.y + large * 0.25f), tilt * Quaternion.Euler(0, 0, -18), large),
                (box.center - right * (sideReach + large * 0.45f) + front * (forwardReach * 0.3f) + Vector3.up * (bottom - box.center.y + large * 0.25f), tilt * Quaternion.Euler(0, 0, 18), large),
                (box.center + right * (sideReach * 0.75f) + Vector3.up * (box.extents.y + small * 0.2f), tilt * Quaternion.Euler(0, 40, -10), small),
                (box.center - right * (sideReach * 0.75f) + Vector3.up * (box.extents.y + small * 0.2f), tilt * Quaternion.Euler(0, -40, 10), small),
            };
            var holder = new GameObject("VoidDrones_HiveMindCrystals") { layer = machine.gameObject.layer };
            // The holder sits at the root's origin, so the root-space positions above line up with
            // the holder's local space.
            holder.transform.SetParent(root, false);
            var placed = ControllerStyle.PlaceCrystals(holder.transform, crystal, entries);
            return $"{placed} purple crystals (machine {box.size})";
        }

        /// <summary>
        /// Case-insensitive substring test, used for all the name and path matching here.
        /// </summary>
        private static bool Has(string text, string part) =>
            text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private static string PathOf(Transform node, Transform root)
        {
            var name = node.name;
            // Builds a slash-separated path up to but not including root. A node directly under
            // root gives just its own name.
            for (var p = node.parent; p != null && p != root; p = p.parent) name = p.name + "/" + name;
            return name;
        }

        private static Transform Find(Transform root, string name)
        {
            // Includes root itself and inactive nodes. With duplicate names, the first one in
            // hierarchy order is returned.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        private const string TileDecalName = "Panel3way_AutoMechanic";
        private const string LeverName = "Interactable_MultiSwitch_AutoMechanic";
        private const string TilesName = "VoidDrones_HiveMindTiles";
        /// <summary>
        /// Set once by the first CoverTileDecal call that gets past its checks, then shared by
        /// every module.
        /// </summary>
        private static Material[] tileMaterials;
        private static Mesh quadMesh;

        private static Mesh QuadMesh
        {
            get
            {
                // Built on first use and then reused. The flag keeps it from being unloaded while
                // nothing references it.
                if (quadMesh != null) return quadMesh;
                quadMesh = new Mesh { name = "VoidDrones_IconQuad", hideFlags = HideFlags.DontUnloadUnusedAsset };
                quadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
                quadMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                // Two triangles over the four corners, with UVs running from 0 at the bottom left
                // to 1 at the top right.
                quadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                quadMesh.RecalculateNormals();
                quadMesh.RecalculateBounds();
                return quadMesh;
            }
        }

        /// <summary>
        /// The material of the mechanic's 'InterfaceQuad_Available' display, which the tiles copy;
        /// info lists its shader and textures.
        /// </summary>
        private static Material DisplayMaterial(Transform root, out string info)
        {
            var display = Find(root, "InterfaceQuad_Available");
            var renderer = display != null ? display.GetComponent<Renderer>() : null;
            // This is the shared material, not an instance. Callers copy it in TileOn before
            // changing anything.
            var material = renderer != null ? renderer.sharedMaterial : null;
            if (material == null)
            {
                info = "display material not found, built-in unlit";
                return null;
            }
            var maps = new List<string>();
            // Only filled texture slots are listed in info.
            foreach (var property in material.GetTexturePropertyNames())
            {
                var tex = material.GetTexture(property);
                if (tex != null) maps.Add(property + "=" + tex.name);
            }
            info = "material from " + material.name + " [" + material.shader.name + "; " + string.Join(", ", maps) + "]";
            return material;
        }

        /// <summary>
        /// A copy of the mechanic's display material showing the given texture, or a standalone
        /// unlit material.
        /// </summary>
        internal static Material DisplayOf(GameObject module, Texture texture, string name)
        {
            var display = DisplayMaterial(module.transform, out _);
            // With no display material, a plain HDRP Unlit material is built that shows the
            // texture at full white.
            if (display != null) return TileOn(display, texture, name);
            var material = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidDrones_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            material.SetTexture("_UnlitColorMap", texture);
            material.SetColor("_UnlitColor", Color.white);
            return material;
        }

        /// <summary>Unit quad in the local XY plane: normal +Z, x right, y up.</summary>
        internal static Mesh Quad => QuadMesh;

        /// <summary>
        /// The 3 way tile decal's plane through the cabinet: its thin axis is the plane normal,
        /// of the two broad ones the longest runs along the link control (left/right on the
        /// cabinet face) and the other up. alongSize and upSize are its mesh edge lengths.
        /// </summary>
        internal static bool TryGetTileFrame(GameObject module, out Transform decal, out Bounds box,
            out Vector3 normal, out Vector3 up, out Vector3 along, out float alongSize, out float upSize, out float normalExtent)
        {
            // Works out the same axes as CoverTileDecal, but only needs the decal's mesh, not a
            // renderer.
            decal = Find(module.transform, TileDecalName);
            var filter = decal != null ? decal.GetComponent<MeshFilter>() : null;
            // All outputs are set first, so on a false return they are zero or default.
            box = default;
            along = normal = up = Vector3.zero;
            alongSize = upSize = normalExtent = 0f;
            if (filter == null || filter.sharedMesh == null) return false;
            box = filter.sharedMesh.bounds;
            var normalAxis = box.size.x <= box.size.y && box.size.x <= box.size.z ? 0
                : box.size.y <= box.size.z ? 1 : 2;
            var a = (normalAxis + 1) % 3;
            var b = (normalAxis + 2) % 3;
            var alongAxis = box.size[a] >= box.size[b] ? a : b;
            var upAxis = 3 - normalAxis - alongAxis;
            normal = Unit(normalAxis);
            along = Unit(alongAxis);
            up = Unit(upAxis);
            if (Vector3.Dot(decal.TransformDirection(up), module.transform.up) < 0f) up = -up;
            var worldCentre = decal.TransformPoint(box.center);
            var moduleCentre = module.transform.TransformPoint(new Vector3(0f, decal.position.y - module.transform.position.y, 0f));
            if (Vector3.Dot(decal.TransformDirection(normal), worldCentre - moduleCentre) < 0f) normal = -normal;
            var rightAxis = Vector3.Cross(decal.TransformDirection(up), -decal.TransformDirection(normal));
            // Along is flipped to agree with right in world space, as in CoverTileDecal.
            if (Vector3.Dot(decal.TransformDirection(along), rightAxis) < 0f) along = -along;
            alongSize = box.size[alongAxis];
            upSize = box.size[upAxis];
            normalExtent = box.extents[normalAxis];
            return true;
        }

        private static Material TileOn(Material display, Texture tile, string name)
        {
            // Copies the display so the game's shader and settings carry over to the tile.
            var material = new Material(display) { name = "VoidDrones_HiveMindTile_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            var baseTex = display.mainTexture;
            foreach (var property in display.GetTexturePropertyNames())
            {
                var tex = display.GetTexture(property);
                if (tex == null) continue;
                // The main texture, and any slot whose name contains Base, Main, Emissive or
                // Unlit, gets the tile. Scale and offset are reset so the tile fills the quad
                // once, whatever atlas tiling the display used.
                if (tex == baseTex || property.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("Main", StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0
                    || property.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    material.SetTexture(property, tile);
                    material.SetTextureScale(property, Vector2.one);
                    material.SetTextureOffset(property, Vector2.zero);
                }
            }
            material.mainTexture = tile;
            material.mainTextureScale = Vector2.one;
            material.mainTextureOffset = Vector2.zero;
            // The shader's _ST vectors are set directly as well, so scale and offset are reset
            // even when they are not reached through the texture property calls.
            foreach (var scale in new[] { "_UnlitColorMap_ST", "_EmissiveColorMap_ST", "_MainTex_ST", "_BaseColorMap_ST" })
                if (material.HasProperty(scale)) material.SetVector(scale, new Vector4(1, 1, 0, 0));
            return material;
        }

        private static Material IconMaterial(Texture2D icon, string name)
        {
            var material = new Material(Shader.Find("HDRP/Unlit")) { name = "VoidDrones_HiveMindTile_" + name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            material.SetTexture("_UnlitColorMap", icon);
            material.SetColor("_UnlitColor", Color.white);
            // HDRP material setup is run on the new material. A failure is only logged, and the
            // material is still returned.
            try { HDMaterial.ValidateMaterial(material); }
            catch (Exception e) { Plugin.Log.LogWarning("Hive Mind tile material not validated: " + e.Message); }
            return material;
        }

        /// <summary>Target tile: a ring with four ticks and a centre dot.</summary>
        private static Texture2D Reticle(bool ui = false) => Draw("Objectives", TileColours[0], ui, (x, y) =>
            Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) - 0.24f),
                Segment(x, y, 0.5f, 0.14f, 0.5f, 0.32f)), Segment(x, y, 0.5f, 0.68f, 0.5f, 0.86f)),
                Segment(x, y, 0.14f, 0.5f, 0.32f, 0.5f)), Segment(x, y, 0.68f, 0.5f, 0.86f, 0.5f)),
                Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) - 0.02f));

        /// <summary>Drone tile: an arrowhead pointing up with a centre line.</summary>
        private static Texture2D Drone(bool ui = false) => Draw("Drones", TileColours[1], ui, (x, y) =>
            Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Segment(x, y, 0.5f, 0.82f, 0.20f, 0.28f),
                Segment(x, y, 0.20f, 0.28f, 0.5f, 0.43f)),
                Segment(x, y, 0.5f, 0.43f, 0.80f, 0.28f)),
                Segment(x, y, 0.80f, 0.28f, 0.5f, 0.82f)),
                Segment(x, y, 0.5f, 0.43f, 0.5f, 0.68f)));

        /// <summary>Evasive tile: a zigzag ending in an arrow head.</summary>
        private static Texture2D Zigzag(bool ui = false) => Draw("Evasive", TileColours[2], ui, (x, y) =>
            Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Segment(x, y, 0.22f, 0.20f, 0.45f, 0.42f),
                Segment(x, y, 0.45f, 0.42f, 0.32f, 0.56f)),
                Segment(x, y, 0.32f, 0.56f, 0.74f, 0.80f)),
                Segment(x, y, 0.74f, 0.80f, 0.56f, 0.83f)),
                Segment(x, y, 0.74f, 0.80f, 0.68f, 0.62f)));

        /// <summary>
        /// Distance from point p to the segment from a to b. The projection is clamped to the
        /// segment's ends, and the 0.0001 floor avoids dividing by zero. Point (0.5, 0.5) and
        /// segment (0, 0)-(1, 0) give t = 0.5 and a distance of 0.5.
        /// </summary>
        private static float Segment(float x, float y, float ax, float ay, float bx, float by)
        {
            var p = new Vector2(x, y);
            var a = new Vector2(ax, ay);
            var b = new Vector2(bx, by) - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(0.0001f, b.sqrMagnitude));
            return Vector2.Distance(p, a + b * t);
        }

        /// <summary>
        /// Fills a 128-pixel square with a rounded tile in the given colour and draws the symbol in
        /// white. symbol returns a distance in 0..1 tile coordinates.
        /// </summary>
        private static Texture2D Draw(string name, Color tile, bool transparentOutside, Func<float, float, float> symbol)
        {
            // Has mipmaps. Apply below makes it non-readable, which is why readers go through the
            // GPU.
            var texture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, true) { name = "VoidDrones_HiveMindTile_" + name };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var colours = new Color32[IconSize * IconSize];
            for (var y = 0; y < IconSize; y++)
                for (var x = 0; x < IconSize; x++)
                {
                    // Samples at pixel centres in 0..1 coordinates.
                    var nx = (x + 0.5f) / IconSize;
                    var ny = (y + 0.5f) / IconSize;
                    // Rounded square tile; outside it transparent or dark.
                    var d = new Vector2(Mathf.Abs(nx - 0.5f) - 0.36f, Mathf.Abs(ny - 0.5f) - 0.36f);
                    // Signed distance to a square of half-size 0.36 with its corners rounded by
                    // 0.1, so the tile covers about 0.04 to 0.96 of the texture.
                    var rounded = Vector2.Max(d, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(d.x, d.y), 0f) - 0.1f;
                    if (rounded > 0)
                    {
                        colours[y * IconSize + x] = transparentOutside ? new Color32(0, 0, 0, 0) : new Color32(22, 24, 28, 255);
                        continue;
                    }
                    // Strokes are 0.05 wide on each side, with about one pixel of smoothing on
                    // each edge. A distance of 0.05 gives 0.5, and 0.0578 or more gives 0.
                    var mask = Mathf.Clamp01((0.05f - symbol(nx, ny)) * IconSize * 0.5f + 0.5f);
                    // Stroke pixels blend from the tile colour to white, so the symbol shows light
                    // on the coloured tile.
                    var lit = Color.Lerp(tile, Color.white, mask);
                    colours[y * IconSize + x] = new Color32((byte)(lit.r * 255), (byte)(lit.g * 255), (byte)(lit.b * 255), 255);
                }
            texture.SetPixels32(colours);
            texture.Apply(true, true);
            return texture;
        }
    }
}
