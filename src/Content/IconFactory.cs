/*
 * Draws white-on-transparent 256×256 icon sprites from distance functions and caches them by key.
 * Each public method hands Get a glyph function. For a point in the unit square, with y pointing
 * up, that function returns the distance to the nearest stroke, found by taking the minimum over
 * Seg, Ring, Arc and Missile shapes. Get adds the tile frame, plus the tier box for a positive
 * tier. It then turns distance into alpha, so every line has the same width and a soft edge. Later
 * calls with the same key return the cached sprite.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VoidDrones.Content
{
    /// <summary>
    /// Icons are drawn by distance fields rather than shipped as art so they render at any size with
    /// no blur: a ring, a plate outline and an arc are each a couple of lines of maths.
    /// </summary>
    internal static class IconFactory
    {
        /// <summary>
        /// Get looks up by key alone, so a key must name both the glyph and its tier.
        /// ControllerIcon puts the tier in its key, and the enum-based icons use the value's name.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private const int Size = 256;
        /// <summary>
        /// Half the line width in unit-square terms: with Size 256 this is about 5.6 pixels, so a
        /// stroke is about 11 pixels across.
        /// </summary>
        private const float Stroke = 0.022f;

        /// <summary>Controller with a tier box in the cleaved corner of its tile.</summary>
        public static Sprite ControllerIcon(int tier) => Get($"Controller{tier}", tier, (x, y) =>
            Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Seg(x, y, 0.47f, 0.70f, 0.24f, 0.36f), Seg(x, y, 0.24f, 0.36f, 0.40f, 0.40f)),
                Seg(x, y, 0.40f, 0.40f, 0.47f, 0.33f)), Seg(x, y, 0.47f, 0.33f, 0.54f, 0.40f)),
                Seg(x, y, 0.54f, 0.40f, 0.70f, 0.36f)), Seg(x, y, 0.70f, 0.36f, 0.47f, 0.70f)),
                Seg(x, y, 0.47f, 0.70f, 0.47f, 0.46f)), Arc(x, y, 0.47f, 0.70f, 0.09f, 40f, 140f)),
                Arc(x, y, 0.47f, 0.70f, 0.15f, 45f, 135f)));

        /// <summary>Hive Mind: a node with a ring of linked drones.</summary>
        public static Sprite HiveMindIcon() => Get("HiveMind", 0, (x, y) =>
        {
            Vector2 core = new Vector2(0.5f, 0.5f);
            float d = Ring(x, y, core.x, core.y, 0.05f);
            Vector2[] units = new Vector2[6];
            // Six nodes sit on a circle of radius 0.2 about the core, starting straight up and
            // stepping 60 degrees, so node 0 is at (0.5, 0.7).
            for (int i = 0; i < 6; i++)
            {
                float angle = Mathf.Deg2Rad * (90f + i * 60f);
                units[i] = core + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.2f;
            }
            for (int i = 0; i < 6; i++)
            {
                Vector2 a = units[i];
                // (i + 1) % 6 wraps the last node back to the first, which closes the hexagon of
                // links.
                Vector2 b = units[(i + 1) % 6];
                d = Mathf.Min(d, Ring(x, y, a.x, a.y, 0.035f));
                // Moving each end in by the node ring's radius makes the link stop at the ring's
                // edge instead of crossing into it.
                Vector2 trim = (b - a).normalized * 0.035f;
                d = Mathf.Min(d, Seg(x, y, a.x + trim.x, a.y + trim.y, b.x - trim.x, b.y - trim.y));
                // The spoke runs from the edge of this node's ring to the edge of the core ring,
                // which has radius 0.05.
                Vector2 step = (core - a).normalized;
                d = Mathf.Min(d, Seg(x, y, a.x + step.x * 0.035f, a.y + step.y * 0.035f,
                                            core.x - step.x * 0.05f, core.y - step.y * 0.05f));
            }
            return d;
        });

        /// <summary>Swarm Resonance: three chevrons about a ring.</summary>
        public static Sprite SwarmResonanceIcon() => Get("SwarmResonance", 0, (x, y) =>
        {
            // The chevron centres lie on this ring at 90, 210 and 330 degrees, so the ring runs
            // through each one.
            float d = Ring(x, y, 0.5f, 0.47f, 0.2f);
            for (int i = 0; i < 3; i++)
            {
                float angle = Mathf.Deg2Rad * (90f + i * 120f);
                float cx = 0.5f + Mathf.Cos(angle) * 0.2f;
                float cy = 0.47f + Mathf.Sin(angle) * 0.2f;
                // The first two segments make the outer arrowhead, with its tip 0.06 above the
                // centre. The next two meet at a notch 0.01 below the centre. Every chevron points
                // up, whatever its place on the ring.
                d = Mathf.Min(d, Seg(x, y, cx - 0.07f, cy - 0.04f, cx, cy + 0.06f));
                d = Mathf.Min(d, Seg(x, y, cx, cy + 0.06f, cx + 0.07f, cy - 0.04f));
                d = Mathf.Min(d, Seg(x, y, cx - 0.07f, cy - 0.04f, cx, cy - 0.01f));
                d = Mathf.Min(d, Seg(x, y, cx, cy - 0.01f, cx + 0.07f, cy - 0.04f));
            }
            return d;
        });

        /// <summary>Signal Amplifier: a mast with widening arcs.</summary>
        public static Sprite SignalAmplifierIcon() => Get("SignalAmplifier", 0, (x, y) =>
            Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Seg(x, y, 0.5f, 0.2f, 0.5f, 0.55f), Seg(x, y, 0.38f, 0.2f, 0.62f, 0.2f)),
                Seg(x, y, 0.5f, 0.42f, 0.40f, 0.2f)), Seg(x, y, 0.5f, 0.42f, 0.60f, 0.2f)),
                Ring(x, y, 0.5f, 0.6f, 0.035f)), Arc(x, y, 0.5f, 0.6f, 0.1f, 35f, 145f)),
                Arc(x, y, 0.5f, 0.6f, 0.17f, 40f, 140f)), Arc(x, y, 0.5f, 0.6f, 0.24f, 45f, 135f)));

        /// <summary>Upgrade marks, one silhouette per kind, so hulls read apart without words.</summary>
        public static Sprite UpgradeIcon(DroneUpgrade upgrade) => Get("Upgrade" + upgrade, 0, (x, y) =>
        {
            // These four segments form the arrowhead hull shared by all upgrades; each case below
            // adds the mark for one kind.
            float d = Seg(x, y, 0.5f, 0.6f, 0.32f, 0.34f);
            d = Mathf.Min(d, Seg(x, y, 0.32f, 0.34f, 0.5f, 0.4f));
            d = Mathf.Min(d, Seg(x, y, 0.5f, 0.4f, 0.68f, 0.34f));
            d = Mathf.Min(d, Seg(x, y, 0.68f, 0.34f, 0.5f, 0.6f));
            switch (upgrade)
            {
                case DroneUpgrade.Plating:
                    d = Mathf.Min(d, Seg(x, y, 0.5f, 0.82f, 0.22f, 0.7f));
                    d = Mathf.Min(d, Seg(x, y, 0.22f, 0.7f, 0.26f, 0.3f));
                    d = Mathf.Min(d, Seg(x, y, 0.26f, 0.3f, 0.5f, 0.16f));
                    d = Mathf.Min(d, Seg(x, y, 0.5f, 0.16f, 0.74f, 0.3f));
                    d = Mathf.Min(d, Seg(x, y, 0.74f, 0.3f, 0.78f, 0.7f));
                    d = Mathf.Min(d, Seg(x, y, 0.78f, 0.7f, 0.5f, 0.82f));
                    break;
                case DroneUpgrade.Wings:
                    d = Mathf.Min(d, Seg(x, y, 0.32f, 0.34f, 0.12f, 0.26f));
                    d = Mathf.Min(d, Seg(x, y, 0.12f, 0.26f, 0.4f, 0.50f));
                    d = Mathf.Min(d, Seg(x, y, 0.68f, 0.34f, 0.88f, 0.26f));
                    d = Mathf.Min(d, Seg(x, y, 0.88f, 0.26f, 0.6f, 0.5f));
                    break;
                // Every upgrade value without its own case gets these three trailing lines.
                default:
                    d = Mathf.Min(d, Seg(x, y, 0.42f, 0.32f, 0.38f, 0.14f));
                    d = Mathf.Min(d, Seg(x, y, 0.50f, 0.36f, 0.50f, 0.10f));
                    d = Mathf.Min(d, Seg(x, y, 0.58f, 0.32f, 0.62f, 0.14f));
                    break;
            }
            return d;
        });

        /// <summary>Equipment marks, one silhouette per fit, for the controller's equipment tiles.</summary>
        public static Sprite EquipmentIcon(Equipment equipment) => Get("Equipment" + equipment, 0, (x, y) =>
        {
            switch (equipment)
            {
                case Equipment.Mine:
                    // A ball with four spikes.
                    return Mathf.Min(Mathf.Min(Ring(x, y, 0.5f, 0.5f, 0.14f), Mathf.Min(Seg(x, y, 0.5f, 0.64f, 0.5f, 0.78f), Seg(x, y, 0.5f, 0.36f, 0.5f, 0.22f))),
                        Mathf.Min(Seg(x, y, 0.36f, 0.5f, 0.22f, 0.5f), Seg(x, y, 0.64f, 0.5f, 0.78f, 0.5f)));
                case Equipment.ClusterMissile:
                    return Mathf.Min(Mathf.Min(Missile(x, y, 0.32f, 0.44f, 0.12f, 0.03f), Missile(x, y, 0.5f, 0.56f, 0.12f, 0.03f)), Missile(x, y, 0.68f, 0.44f, 0.12f, 0.03f));
                case Equipment.EnergyMissile:
                    // The missile with a bolt beside it.
                    return Mathf.Min(Missile(x, y, 0.44f, 0.5f, 0.2f, 0.045f), Mathf.Min(Mathf.Min(Seg(x, y, 0.72f, 0.72f, 0.62f, 0.52f),
                        Seg(x, y, 0.62f, 0.52f, 0.72f, 0.5f)), Seg(x, y, 0.72f, 0.5f, 0.64f, 0.3f)));
                case Equipment.HeavyTorpedo:
                    return Missile(x, y, 0.5f, 0.5f, 0.22f, 0.08f);
                case Equipment.RepairPlate:
                    // A plate with a cross on it.
                    return Mathf.Min(Mathf.Min(Mathf.Min(Seg(x, y, 0.28f, 0.28f, 0.72f, 0.28f), Seg(x, y, 0.72f, 0.28f, 0.72f, 0.72f)),
                        Mathf.Min(Seg(x, y, 0.72f, 0.72f, 0.28f, 0.72f), Seg(x, y, 0.28f, 0.72f, 0.28f, 0.28f))),
                        Mathf.Min(Seg(x, y, 0.5f, 0.38f, 0.5f, 0.62f), Seg(x, y, 0.38f, 0.5f, 0.62f, 0.5f)));
                case Equipment.ShieldDevice:
                    return Mathf.Min(Mathf.Min(Mathf.Min(Seg(x, y, 0.3f, 0.72f, 0.7f, 0.72f), Seg(x, y, 0.3f, 0.72f, 0.3f, 0.46f)),
                        Mathf.Min(Seg(x, y, 0.7f, 0.72f, 0.7f, 0.46f), Seg(x, y, 0.3f, 0.46f, 0.5f, 0.24f))), Seg(x, y, 0.7f, 0.46f, 0.5f, 0.24f));
                // Any equipment value without its own case shows a plain missile.
                default:
                    return Missile(x, y, 0.5f, 0.5f, 0.2f, 0.045f);
            }
        });

        /// <summary>An upright missile: a capsule outline with two fins at its tail.</summary>
        private static float Missile(float x, float y, float cx, float cy, float half, float width) =>
            Mathf.Min(Mathf.Abs(Seg(x, y, cx, cy - half, cx, cy + half) - width),
                Mathf.Min(Seg(x, y, cx - width, cy - half + width, cx - width * 2.2f, cy - half - width),
                          Seg(x, y, cx + width, cy - half + width, cx + width * 2.2f, cy - half - width)));

        private static Sprite Get(string key, int tier, System.Func<float, float, float> glyph)
        {
            // Unity's == treats a destroyed object as null, so a cached sprite that has been
            // destroyed fails this check and is rebuilt and overwritten.
            if (Cache.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { name = "VoidDrones_Icon_" + key };
            texture.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset keeps the texture from being freed by an unused-asset sweep
            // while only the cache refers to it.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Color32[] pixels = new Color32[Size * Size];
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    // Sampling at pixel centres maps px 0 to 0.5/256 rather than 0. Row 0 is the
                    // bottom of a Texture2D, so y grows upward, as the glyphs assume.
                    float x = (px + 0.5f) / Size;
                    float y = (py + 0.5f) / Size;
                    // When tier > 0, the frame's lower-right corner is opened so the tier box can
                    // sit there without the two overlapping.
                    float d = Mathf.Min(glyph(x, y), Frame(x, y, tier > 0));
                    if (tier > 0) d = Mathf.Min(d, TierBox(x, y, tier));
                    // Alpha falls from 1 at d ≈ 0.0181 to 0.5 at the stroke edge (0.022) and to 0
                    // at d ≈ 0.0259. This gives a ramp two pixels wide, whatever the shape.
                    float alpha = Mathf.Clamp01((Stroke - d) * Size * 0.5f + 0.5f);
                    pixels[py * Size + px] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Apply builds the mipmaps and drops the CPU-side pixel copy, so the texture can't be
            // read or rewritten afterwards.
            texture.Apply(true, true);
            // With 100 pixels per unit and a centred pivot, the sprite is 2.56 units across in
            // world space.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = texture.name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Indexer assignment rather than Add, so an entry whose sprite was destroyed is
            // replaced without a duplicate-key error.
            Cache[key] = sprite;
            return sprite;
        }

        /// <summary>A Void chamfer, so tiles read like the station's own panels.</summary>
        private static float Frame(float x, float y, bool openCorner)
        {
            // Rounded-square distance: q measures how far the point lies outside an inner square
            // of half-size 0.33. Subtracting the 0.09 corner radius gives an outline of half-size
            // 0.42 centred on the tile, and Abs turns the filled shape into a line.
            Vector2 q = new Vector2(Mathf.Abs(x - 0.5f) - 0.33f, Mathf.Abs(y - 0.5f) - 0.33f);
            float sdf = Mathf.Abs(Vector2.Max(q, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - 0.09f);
            // Returning 1, far beyond any stroke width, blanks the frame across the whole region
            // right of 0.70 and below 0.30.
            if (openCorner && x > 0.70f && y < 0.30f) return 1f; // Cleaved: the tier box sits here.
            return sdf;
        }

        private static float TierBox(float x, float y, int tier)
        {
            // A box outline from 0.72 to 0.92 on x and 0.08 to 0.28 on y, inside the frame's
            // cut-away corner.
            float d = Mathf.Min(Mathf.Min(Seg(x, y, 0.72f, 0.08f, 0.92f, 0.08f), Seg(x, y, 0.92f, 0.08f, 0.92f, 0.28f)),
                                Mathf.Min(Seg(x, y, 0.92f, 0.28f, 0.72f, 0.28f), Seg(x, y, 0.72f, 0.28f, 0.72f, 0.08f)));
            // Tiers above 3 still draw three ticks. Get calls this only for tier > 0, so the lower
            // clamp is never reached from there.
            int count = Mathf.Clamp(tier, 1, 3);
            const float width = 0.20f;
            for (int i = 0; i < count; i++)
            {
                // The ticks split the box width into count + 1 equal gaps. For tier 2 they land at
                // 0.72 + 0.2/3 ≈ 0.787 and 0.72 + 0.4/3 ≈ 0.853.
                float t = 0.72f + width * (i + 1) / (count + 1);
                // Subtracting 0.0066 from the distance widens each tick by that much on both
                // sides.
                d = Mathf.Min(d, Seg(x, y, t, 0.125f, t, 0.235f) - 0.0066f);
            }
            return d;
        }

        private static float Seg(float x, float y, float ax, float ay, float bx, float by)
        {
            Vector2 p = new Vector2(x, y), a = new Vector2(ax, ay), v = new Vector2(bx, by) - a;
            // t is the point's projection onto the segment, clamped to its ends. The 0.0001 floor
            // stops a zero-length segment from dividing by zero and yields the distance to its
            // single point.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, v) / Mathf.Max(0.0001f, v.sqrMagnitude));
            return Vector2.Distance(p, a + v * t);
        }

        /// <summary>
        /// Distance to a circle's outline: zero on the circle and growing both inside and outside
        /// it.
        /// </summary>
        private static float Ring(float x, float y, float cx, float cy, float radius) =>
            Mathf.Abs(Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy)) - radius);

        private static float Arc(float x, float y, float cx, float cy, float radius, float from, float to)
        {
            Vector2 p = new Vector2(x - cx, y - cy);
            float angle = Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg;
            // Atan2 gives -180 to 180, and adding 360 to negatives maps the angle to 0 to 360. So
            // from and to must lie in that range with from ≤ to, and an arc can't cross 0 degrees.
            if (angle < 0f) angle += 360f;
            if (angle >= from && angle <= to) return Mathf.Abs(p.magnitude - radius);
            // Outside the swept angles, the nearest point of the arc is one of its two end points.
            Vector2 ca = new Vector2(Mathf.Cos(from * Mathf.Deg2Rad), Mathf.Sin(from * Mathf.Deg2Rad)) * radius;
            Vector2 cb = new Vector2(Mathf.Cos(to * Mathf.Deg2Rad), Mathf.Sin(to * Mathf.Deg2Rad)) * radius;
            return Mathf.Min(Vector2.Distance(p, ca), Vector2.Distance(p, cb));
        }
    }
}
