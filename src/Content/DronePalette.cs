/*
 * Colour data for each drone type, plus the static table of the three types. DronePalette bakes
 * its four ramp keys into a 256-pixel texture on first access and caches it. It also recolours any
 * colour to its own hue. DroneTypeDef binds a type to its label, recipe prefix, weapons, GUIDs and
 * palette, and Get looks an entry up by the enum's integer value.
 */
using CG;
using ResourceAssets;
using UnityEngine;

namespace VoidDrones.Content
{
    /// Colours for one drone type.
    internal sealed class DronePalette
    {
        /// Hue that HueShift moves colours to.
        public float Hue;

        public Color WhiteTint, StrongTint;

        /// Four-key colour ramp.
        public Color[] RampKeys;

        /// <summary>
        /// Cache for the ramp texture. Ramp builds it lazily and returns the same object
        /// afterwards.
        /// </summary>
        Texture2D ramp;

        /// 256x1 texture of the colour ramp.
        public Texture2D Ramp
        {
            get
            {
                // The texture is built only once, so changing RampKeys after the first read has no
                // effect on it.
                if (ramp != null) return ramp;
                var gradient = new Gradient();
                // RampKeys needs at least four colours. Indices 0 to 3 sit at positions 0, .35,
                // .75 and 1, and alpha stays at 1 across the whole ramp.
                gradient.SetKeys(new[]
                {
                    new GradientColorKey(RampKeys[0], 0f), new GradientColorKey(RampKeys[1], .35f),
                    new GradientColorKey(RampKeys[2], .75f), new GradientColorKey(RampKeys[3], 1f),
                }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                // Clamp stops sampling at the ends from wrapping to the other side.
                // DontUnloadUnusedAsset keeps the texture from being unloaded as unused while
                // nothing references it.
                ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "VoidDrones_Ramp", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
                // Pixel i samples the gradient at i/255. Pixel 0 is key 0, pixel 255 is key 3, and
                // pixel 89 (about 0.35) lands on key 1.
                for (int i = 0; i < 256; i++) ramp.SetPixel(i, 0, gradient.Evaluate(i / 255f));
                // Passing true as the second argument uploads the pixels and frees the CPU copy,
                // so scripts cannot read or rewrite them afterwards.
                ramp.Apply(false, true);
                return ramp;
            }
        }

        /// Moves a colour to this palette's hue, keeping its saturation and value.
        public Color HueShift(Color color)
        {
            // The source hue is thrown away; only saturation and value carry over.
            Color.RGBToHSV(color, out _, out float s, out float v);
            // The hdr flag leaves the result unclamped, so a value above 1 stays above 1. With
            // Kinetic's hue of 0.07, pure blue (s 1, v 1) becomes (1, 0.42, 0).
            var shifted = Color.HSVToRGB(Hue, s, v, true);
            shifted.a = color.a;
            return shifted;
        }
    }

    /// One drone type's settings.
    internal sealed class DroneTypeDef
    {
        public DroneType Type;

        /// Display name; it starts the controller's name.
        public string Label;

        /// Recipe prefix of the turret family this type follows.
        public string RecipePrefix;

        /// Default weapons of the drone and its core.
        public string DefaultWeapon, CoreWeapon;

        /// The one weapon this type takes, if any.
        public string OnlyWeapon;

        public GUIDUnion DroneGuid, CoreGuid;
        public DronePalette Palette;

        /// <summary>
        /// For example, "Kinetic Void Drone Controller".
        /// </summary>
        public string ControllerName => $"{Label} Void Drone Controller";

        /// <summary>
        /// Get indexes this array by the enum's integer value, so entries must stay in DroneType
        /// order. Support reuses the energy recipe prefix and core weapon, and OnlyWeapon limits it
        /// to Absolver.
        /// </summary>
        public static readonly DroneTypeDef[] All =
        {
            new DroneTypeDef { Type = DroneType.Kinetic, Label = "Kinetic", RecipePrefix = "Turret_Kinetic_", DefaultWeapon = "Benediction", CoreWeapon = "Litany", DroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b321"), CoreGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b311"),
                Palette = new DronePalette { Hue = 0.07f, WhiteTint = new Color(1f, 0.70f, 0.40f), StrongTint = new Color(1f, 0.42f, 0.06f),
                    // Black, ember, gold, cream.
                    RampKeys = new[] { new Color(0.15f, 0.04f, 0.01f), new Color(0.90f, 0.30f, 0.05f), new Color(1f, 0.65f, 0.20f), new Color(1f, 0.95f, 0.80f) } } },
            new DroneTypeDef { Type = DroneType.Energy, Label = "Energy", RecipePrefix = "Turret_Energy_", DefaultWeapon = "Confessor", CoreWeapon = "Shuriken", DroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b322"), CoreGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b313"),
                Palette = new DronePalette { Hue = 0.55f, WhiteTint = new Color(0.35f, 0.70f, 1f), StrongTint = new Color(0.10f, 0.55f, 1f),
                    RampKeys = new[] { new Color(0.02f, 0.05f, 0.15f), new Color(0.10f, 0.35f, 0.90f), new Color(0.30f, 0.90f, 1f), new Color(0.85f, 1f, 1f) } } },
            new DroneTypeDef { Type = DroneType.Support, Label = "Support", RecipePrefix = "Turret_Energy_", OnlyWeapon = "Absolver", DefaultWeapon = "Absolver", CoreWeapon = "Shuriken", DroneGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b323"), CoreGuid = new GUIDUnion("b7e3d1a04c5f4e2a9d16f0c8a2e5b316"),
                Palette = new DronePalette { Hue = 0.36f, WhiteTint = new Color(0.45f, 1f, 0.55f), StrongTint = new Color(0.12f, 1f, 0.30f),
                    RampKeys = new[] { new Color(0.01f, 0.12f, 0.03f), new Color(0.08f, 0.80f, 0.20f), new Color(0.45f, 1f, 0.50f), new Color(0.88f, 1f, 0.90f) } } },
        };

        /// <summary>
        /// A type value outside the table throws IndexOutOfRangeException.
        /// </summary>
        public static DroneTypeDef Get(DroneType type) => All[(int)type];
    }
}
