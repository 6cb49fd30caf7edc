using UnityEngine;

namespace VoidDrones.Content;

/// <summary>A drone type's colours: a hue for the hue swap, two tints and the four keys
/// of its glow ramp.</summary>
internal sealed class DronePalette
{
    public float Hue;
    public Color WhiteTint;
    public Color StrongTint;
    public Color[] RampKeys;

    /// <summary>
    /// This is built once and cached per palette, so changing RampKeys afterwards has no effect.
    /// </summary>
    private Texture2D ramp;

    /// <summary>The glow ramp as a 256x1 texture, built once from the four keys.</summary>
    public Texture2D Ramp
    {
        get
        {
            if (ramp != null)
            {
                return ramp;
            }
            Gradient gradient = new Gradient();
            // The keys sit at 0, 0.35, 0.75 and 1. RampKeys must hold at least four colours.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(RampKeys[0], 0f),
                    new GradientColorKey(RampKeys[1], 0.35f),
                    new GradientColorKey(RampKeys[2], 0.75f),
                    new GradientColorKey(RampKeys[3], 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(1f, 1f)
                });
            ramp = new Texture2D(256, 1, TextureFormat.RGBA32, false) { name = "VoidDrones_Ramp" };
            ramp.wrapMode = TextureWrapMode.Clamp;
            // DontUnloadUnusedAsset stops Unity's unused-asset cleanup from freeing the shared
            // ramp.
            ramp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            for (int x = 0; x < 256; x++)
            {
                ramp.SetPixel(x, 0, gradient.Evaluate(x / 255f));
            }
            // With makeNoLongerReadable set to true, the pixels can't be read or edited once the
            // ramp is built.
            ramp.Apply(false, true);
            return ramp;
        }
    }

    /// <summary>The colour with its hue swapped for the palette's, keeping saturation,
    /// brightness and alpha.</summary>
    public Color HueShift(Color color)
    {
        Color.RGBToHSV(color, out _, out float saturation, out float value);
        // Grey input has zero saturation and stays grey. The final true argument allows HDR values
        // above 1 to pass through.
        Color shifted = Color.HSVToRGB(Hue, saturation, value, true);
        shifted.a = color.a;
        return shifted;
    }
}
