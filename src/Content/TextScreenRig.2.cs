using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace VoidDrones.Content
{
    /// <summary>
    /// A CRT-style text monitor, for in-world HUDs and menus.
    /// 
    /// Rendering to a texture alone is not enough: on an HDRP camera the
    /// exposure is tuned for the open void and crushes a small offscreen
    /// screen to near black. A fixed-exposure volume is confined to the
    /// rig on its own layer, so the screen keeps the brightness its colours
    /// ask for.
    /// </summary>
    internal sealed class TextScreenRig
    {
        /// <summary>
        /// Layer 31 is set apart for these rigs. The camera culling mask and the volume layer mask
        /// both use it alone.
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

        public TextScreenRig(string name, int width, int height, Color backgroundColour)
        {
            Texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = name };
            Texture.Create();

            root = new GameObject(name) { layer = Layer };
            UnityEngine.Object.DontDestroyOnLoad(root);

            // A world of its own, far from the player, so the lighting of the
            // real scene never reaches the screen and the camera draws nothing
            // but the screen itself.
            root.transform.position = new Vector3(0f, -32000f, 0f) + Vector3.right * (100f * count++);

            GameObject cameraObject = new GameObject("Camera") { layer = Layer };
            cameraObject.transform.SetParent(root.transform, false);

            Camera camera = cameraObject.AddComponent<Camera>();
            camera.targetTexture = Texture;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = backgroundColour;
            camera.nearClipPlane = 0.05f;
            // The 5 m far plane keeps anything beyond the rig's own canvas out of the render.
            camera.farClipPlane = 5f;

            HDAdditionalCameraData additional = cameraObject.AddComponent<HDAdditionalCameraData>();

            // The screen is cleared with its own colour every frame, and the
            // camera only reads volumes on the rig's own layer, so the scene's
            // exposure never reaches it.
            additional.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            additional.backgroundColorHDR = backgroundColour;

            additional.volumeLayerMask = 1 << Layer;

            GameObject volumeObject = new GameObject("Volume") { layer = Layer };
            volumeObject.transform.SetParent(root.transform, false);

            BoxCollider bounds = volumeObject.AddComponent<BoxCollider>();
            bounds.isTrigger = true;
            bounds.size = Vector3.one * 50f;

            Volume volume = volumeObject.AddComponent<Volume>();
            volume.isGlobal = false;
            // Local volume with a high priority, so its exposure wins over any other volume the
            // camera might see on this layer.
            volume.priority = 1000f;
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();

            Exposure exposure = volume.profile.Add<Exposure>(true);
            exposure.mode.Override(ExposureMode.Fixed);
            // Fixed exposure of 0 EV, so colours show at their authored brightness.
            exposure.fixedExposure.Override(0f);

            GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform)) { layer = Layer };
            canvasObject.transform.SetParent(root.transform, false);

            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            // The canvas sits 1 m in front of the camera, inside the 0.05 to 5 m clip range.
            canvas.planeDistance = 1f;

            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The reference resolution matches the texture, so UI units map one to one onto
            // texture pixels.
            scaler.referenceResolution = new Vector2(width, height);

            RectTransform canvasRect = (RectTransform)canvasObject.transform;

            background = new GameObject("Background", typeof(RectTransform)).AddComponent<Image>();
            background.rectTransform.SetParent(canvasRect, false);
            background.rectTransform.anchorMin = Vector2.zero;
            background.rectTransform.anchorMax = Vector2.one;
            background.rectTransform.offsetMin = background.rectTransform.offsetMax = Vector2.zero;
            background.color = backgroundColour;

            text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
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

            // The static is drawn over the display.
            noise = new GameObject("Static", typeof(RectTransform)).AddComponent<RawImage>();
            noise.rectTransform.SetParent(canvasRect, false);
            noise.rectTransform.anchorMin = Vector2.zero;
            noise.rectTransform.anchorMax = Vector2.one;
            noise.rectTransform.offsetMin = noise.rectTransform.offsetMax = Vector2.zero;
            noise.texture = DroneRangeOverlay.CreateNoiseTexture();
            noise.raycastTarget = false;

            // The painted scanlines - part of every screen's look, tiled to
            // the same size on any display.
            scanlines = new GameObject("Scanlines", typeof(RectTransform)).AddComponent<RawImage>();
            scanlines.rectTransform.SetParent(canvasRect, false);
            scanlines.rectTransform.anchorMin = Vector2.zero;
            scanlines.rectTransform.anchorMax = Vector2.one;
            scanlines.rectTransform.offsetMin = scanlines.rectTransform.offsetMax = Vector2.zero;
            scanlines.texture = DroneWeaponMenu.ScanlineTexture;
            scanlines.color = new Color(1f, 1f, 1f, 0.35f);
            scanlines.raycastTarget = false;
            // One scanline tile per 6 texture pixels, for example 60 for a 360-pixel-tall screen.
            scanlineCount = height / 6f;

            // Children made through AddComponent start on the default layer, so every object in
            // the rig is forced onto the rig's layer.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = Layer;

            root.SetActive(false);
        }

        /// <summary>The look of every menu screen: a static drift and moving scanlines (scaled by the configured intensity).</summary>
        public void Animate()
        {
            float intensity = Mathf.Clamp01(Plugin.MenuStatic.Value);
            noise.enabled = intensity > 0f;
            // Alpha jitters by ±25% each frame around the configured intensity, clamped to 0 to 1.
            noise.color = new Color(1f, 1f, 1f, intensity * Random.Range(0.75f, 1.25f));
            noise.uvRect = new Rect(Random.value, Random.value, 1.25f, 0.3f);

            // Scrolls the scanlines by 0.6 texture heights per second, wrapping at 1.
            scanlines.uvRect = new Rect(0f, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1f, scanlineCount);
        }

        /// <summary>
        /// Use a fixed size instead of auto-fitting. On monitors that fill the
        /// screen, auto-fit settles on whatever size happens to make the page
        /// exactly fill it - a different size every page. Fixed (and truncated)
        /// size and line spacing make every screen look the same - which a
        /// terminal should.
        /// </summary>
        public void FixedSize(float size, float lineSpacing)
        {
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.lineSpacing = lineSpacing;
            text.overflowMode = TextOverflowModes.Truncate;
            text.enableWordWrapping = false;
        }

        public void SetText(string value)
        {
            // The menu font, once it is available. Only reassigned when it
            // differs: reassigning a TMP font costs a mesh rebuild every time.
            if (DroneWeaponMenu.Font == null)
                DroneWeaponMenu.Style();

            if (DroneWeaponMenu.Font != null && text.font != DroneWeaponMenu.Font)
                text.font = DroneWeaponMenu.Font;

            text.text = value;
        }

        public bool Active
        {
            get => root != null && root.activeSelf;
            // Calls SetActive only on a change.
            set { if (root != null && root.activeSelf != value) root.SetActive(value); }
        }

        public void Destroy()
        {
            // The display camera points at this texture - detach before anything
            // releases it, or the next frame's clear renders into a dead target.
            if (root != null)
            {
                foreach (Camera camera in root.GetComponentsInChildren<Camera>(true))
                    camera.targetTexture = null;

                UnityEngine.Object.Destroy(root);
            }

            // The render texture is released after the camera has been detached and the rig
            // destroyed.
            Texture.Release();
            UnityEngine.Object.Destroy(Texture);
        }
    }
}
