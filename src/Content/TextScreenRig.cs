using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VoidDrones.Content;

/// <summary>
/// A self-contained screen: its own layer, camera, volume and canvas, rendered far off to the side, with a
/// RenderTexture to put on a quad. The camera sees only its own layer and a fixed exposure, so the picture
/// doesn't adapt to the room lighting.
/// </summary>
internal sealed class TextScreenRig
{
    /// <summary>
    /// Every rig shares this layer. The camera mask and the volume mask below depend on it.
    /// </summary>
    private const int Layer = 31;
    private static int count;

    private readonly GameObject root;
    private readonly TextMeshProUGUI text;
    private readonly Image background;
    private readonly RawImage noise;
    private readonly RawImage scanlines;
    private readonly float scanlineCount;

    public RenderTexture Texture { get; }
    public RectTransform CanvasRect { get; }

    /// <summary>Pins the picture's own static and scan lines above everything else on the screen.</summary>
    public void EffectsToFront()
    {
        noise.transform.SetAsLastSibling();
        scanlines.transform.SetAsLastSibling();
    }

    /// <summary>Puts the object (and its children) on the screens' render layer.</summary>
    public static void OnScreenLayer(GameObject go)
    {
        foreach (Transform transform in go.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = Layer;
        }
    }

    public TextScreenRig(string name, int width, int height, Color backgroundColour)
    {
        Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = name };
        Texture.Create();

        root = new GameObject(name) { layer = Layer };
        Object.DontDestroyOnLoad(root);
        // Each rig gets its own slot 100 units apart, for example the third at x = 200. The
        // 50-unit volume boxes then never overlap, and the 5-unit camera range never reaches
        // another rig.
        root.transform.position = new Vector3(0f, -32000f, 0f) + Vector3.right * (100f * count++);

        // Camera on its own layer, output straight to the texture, background cleared.
        GameObject cameraObject = new("Camera") { layer = Layer };
        cameraObject.transform.SetParent(root.transform, false);
        Camera cam = cameraObject.AddComponent<Camera>();
        cam.targetTexture = Texture;
        // Only the Layer bit is set, so the camera draws that layer alone.
        cam.cullingMask = 1 << Layer;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = backgroundColour;
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 5f;
        HDAdditionalCameraData cameraData = cameraObject.AddComponent<HDAdditionalCameraData>();
        // HDRP takes the clear colour from its additional camera data, so the colour is set here
        // as well.
        cameraData.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        cameraData.backgroundColorHDR = backgroundColour;
        cameraData.volumeLayerMask = 1 << Layer; // also see only our own volume

        // Its own volume with exposure forced to a fixed value, so the eye adaptation can't change it with the room light.
        GameObject volumeObject = new("Volume") { layer = Layer };
        volumeObject.transform.SetParent(root.transform, false);
        // A local volume takes its extent from a collider. A trigger avoids physical contact, and
        // the box encloses the camera.
        BoxCollider collider = volumeObject.AddComponent<BoxCollider>();
        collider.isTrigger = true;
        collider.size = Vector3.one * 50f;
        Volume volume = volumeObject.AddComponent<Volume>();
        volume.isGlobal = false;
        // High priority so this profile wins over any other volume on the same layer.
        volume.priority = 1000f;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        Exposure exposure = volume.profile.Add<Exposure>(true);
        exposure.mode.Override(ExposureMode.Fixed);
        exposure.fixedExposure.Override(0f);

        // Canvas drawn by that camera, on its own layer.
        GameObject canvasObject = new("Canvas", [typeof(RectTransform)]) { layer = Layer };
        canvasObject.transform.SetParent(root.transform, false);
        Canvas canvas = canvasObject.AddComponent<Canvas>();
        // Screen-space camera sizes the canvas to the camera's target, which is the texture. The
        // 1-unit plane distance falls inside the 0.05 to 5 clip range.
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = cam;
        canvas.planeDistance = 1f;
        CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Reference resolution equals the texture size, so canvas units map one to one to texture
        // pixels.
        scaler.referenceResolution = new Vector2(width, height);
        RectTransform canvasRect = canvasObject.transform as RectTransform;

        CanvasRect = canvasRect;

        // Backdrop in the rig's own colour behind the text, filling the whole screen.
        background = new GameObject("Background", [typeof(RectTransform)]).AddComponent<Image>();
        background.rectTransform.SetParent(canvasRect, false);
        background.rectTransform.anchorMin = Vector2.zero;
        background.rectTransform.anchorMax = Vector2.one;
        background.rectTransform.offsetMin = background.rectTransform.offsetMax = Vector2.zero;
        background.color = backgroundColour;

        // The text, sitting on top. It autosizes until FixedSize() switches it to a fixed size.
        text = new GameObject("Text", [typeof(RectTransform)]).AddComponent<TextMeshProUGUI>();
        text.rectTransform.SetParent(canvasRect, false);
        text.rectTransform.anchorMin = Vector2.zero;
        text.rectTransform.anchorMax = Vector2.one;
        text.rectTransform.offsetMin = new Vector2(18f, 12f);
        text.rectTransform.offsetMax = new Vector2(-18f, -12f);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableAutoSizing = true;
        text.fontSizeMin = 10f;
        text.fontSizeMax = 40f;
        text.richText = true;
        text.color = new Color(0.85f, 0.9f, 1f, 1f);

        // The static, overlaid above the text; Animate() drives it.
        noise = new GameObject("Static", [typeof(RectTransform)]).AddComponent<RawImage>();
        noise.rectTransform.SetParent(canvasRect, false);
        noise.rectTransform.anchorMin = Vector2.zero;
        noise.rectTransform.anchorMax = Vector2.one;
        noise.rectTransform.offsetMin = noise.rectTransform.offsetMax = Vector2.zero;
        noise.texture = DroneRangeOverlay.CreateNoiseTexture();
        noise.raycastTarget = false;

        // CRT scan lines over the whole screen, one every six pixels of height, drifting slowly.
        scanlines = new GameObject("Scanlines", [typeof(RectTransform)]).AddComponent<RawImage>();
        scanlines.rectTransform.SetParent(canvasRect, false);
        scanlines.rectTransform.anchorMin = Vector2.zero;
        scanlines.rectTransform.anchorMax = Vector2.one;
        scanlines.rectTransform.offsetMin = scanlines.rectTransform.offsetMax = Vector2.zero;
        scanlines.texture = DroneWeaponMenu.ScanlineTexture;
        scanlines.color = new Color(1f, 1f, 1f, 0.35f);
        scanlines.raycastTarget = false;
        // The uvRect height tiles the scan-line texture this many times; a 360-pixel screen gives
        // 60.
        scanlineCount = height / 6f;

        // All of it (camera and canvas included) on the render layer.
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = Layer;
        }

        // Starts inactive, so the camera renders nothing until Active is set.
        root.SetActive(false);
    }

    /// <summary>Per-frame animation of the static and the scan lines; call from the view's Update.</summary>
    public void Animate()
    {
        float strength = Mathf.Clamp01(Plugin.MenuStatic.Value);
        noise.enabled = strength > 0f;
        // Alpha varies around the strength; at 0.4 it falls between 0.3 and 0.5.
        noise.color = new Color(1f, 1f, 1f, strength * Random.Range(0.75f, 1.25f)); // flicker
        noise.uvRect = new Rect(Random.value, Random.value, 1.25f, 0.3f); // a fresh window of the noise each frame
        // Repeat keeps the offset in 0 to 1. At 0.6 per second the lines cycle about every 1.7
        // seconds.
        scanlines.uvRect = new Rect(0f, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1f, scanlineCount);
    }

    /// <summary>Switches to a fixed text size and line spacing, without autosizing or word wrapping.</summary>
    public void FixedSize(float size, float lineSpacing)
    {
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.lineSpacing = lineSpacing;
        text.overflowMode = TextOverflowModes.Truncate; // cut off what doesn't fit
        text.enableWordWrapping = false;
    }

    public void SetText(string value)
    {
        if (DroneWeaponMenu.Font == null)
        {
            DroneWeaponMenu.Style();
        }
        // If the font is still missing, the current font stays and the text is set anyway.
        if (DroneWeaponMenu.Font != null && text.font != DroneWeaponMenu.Font)
        {
            text.font = DroneWeaponMenu.Font; // the in-game face, swapped in once it's loaded (after the rig is built)
        }
        text.text = value;
    }

    public bool Active
    {
        get => root != null && root.activeSelf;
        set
        {
            if (root != null && root.activeSelf != value)
            {
                root.SetActive(value);
            }
        }
    }

    public void Destroy()
    {
        if (root != null)
        {
            // Targets are detached before the texture is released, so no camera is left pointing
            // at it.
            foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
            {
                camera.targetTexture = null;
            }
            Object.Destroy(root);
        }
        // Frees the GPU memory and then the texture object. The rig can't be used after this.
        Texture.Release();
        Object.Destroy(Texture);
    }
}
