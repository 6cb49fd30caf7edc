// Stand-in for Unity's UI (UnityEngine.UI, canvases, rect transforms; not available here): plain holders with a simple screen layout.
using System;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Only the one- and two-type forms exist here; Unity's attribute also has a constructor taking
    /// three types.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>A transform with anchors: its rect follows the parent's rect; a root rect spans the screen (in canvas units).</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var delta = value - offsetMin;
                sizeDelta -= delta;
                anchoredPosition += Vector2.Scale(delta, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var delta = value - offsetMax;
                sizeDelta += delta;
                anchoredPosition += Vector2.Scale(delta, pivot);
            }
        }

        private Vector2 ParentSize => parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height) / ScaleFactor;

        /// <summary>A root canvas drawn on the screen covers the whole screen, whatever its anchors say.</summary>
        private bool ScreenRoot => !(parent is RectTransform) && GetComponent<Canvas>() is Canvas c && c.renderMode != RenderMode.WorldSpace;

        private float ScaleFactor
        {
            get
            {
                var canvas = GetComponentInParent<Canvas>(true);
                return canvas != null ? Mathf.Max(canvas.scaleFactor, 1E-4f) : 1f;
            }
        }

        /// <summary>The rect in local units, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                var size = ScreenRoot ? ParentSize : Vector2.Scale(ParentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-Vector2.Scale(size, pivot), size);
            }
        }

        /// <summary>The rect in screen pixels (bottom-left origin), ignoring rotation and scale.</summary>
        internal Rect ScreenRect()
        {
            if (ScreenRoot) return new Rect(0f, 0f, Screen.width, Screen.height);
            float scale = ScaleFactor;
            Rect area = parent is RectTransform p ? p.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
            var aMin = area.position + Vector2.Scale(anchorMin, area.size);
            var aMax = area.position + Vector2.Scale(anchorMax, area.size);
            var size = aMax - aMin + sizeDelta * scale;
            var pivotAt = aMin + Vector2.Scale(aMax - aMin, pivot) + anchoredPosition * scale;
            return new Rect(pivotAt - Vector2.Scale(size, pivot), size);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect != null && rect.ScreenRect().Contains(screenPoint);

        /// <summary>
        /// The camera is ignored here; Unity uses it to map the point for camera-space and
        /// world-space canvases.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint);

        /// <summary>The point relative to the rect's pivot, in the rect's units (the camera is not used: the canvas is read as an overlay).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            var screen = rect.ScreenRect();
            var local = rect.rect;
            var pivotAt = screen.position + Vector2.Scale(screen.size, rect.pivot);
            float sx = local.width != 0f ? screen.width / local.width : 1f, sy = local.height != 0f ? screen.height / local.height : 1f;
            localPoint = new Vector2((screenPoint.x - pivotAt.x) / (sx == 0f ? 1f : sx), (screenPoint.y - pivotAt.y) / (sy == 0f ? 1f : sy));
            return true;
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private float scaleFactorValue = 1f;

        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public float planeDistance { get; set; } = 100f;

        /// <summary>The scaler's factor when the canvas has one, else the value set.</summary>
        public float scaleFactor { get => GetComponent<CanvasScaler>()?.Factor() ?? scaleFactorValue; set => scaleFactorValue = value; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>
    /// Both are empty here, while Unity's Animator and Animation carry the members that play and
    /// control animations.
    /// </summary>
    public class Animator : Behaviour { }
    public class Animation : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;

        internal float Factor()
        {
            // ConstantPhysicalSize also returns scaleFactor here, whereas Unity's scaler derives
            // its factor from the screen's DPI in that mode.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Mathf.Log(Screen.width / referenceResolution.x) / Mathf.Log(2f), h = Mathf.Log(Screen.height / referenceResolution.y) / Mathf.Log(2f);
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(Screen.width / referenceResolution.x, Screen.height / referenceResolution.y);
                case ScreenMatchMode.Shrink: return Mathf.Max(Screen.width / referenceResolution.x, Screen.height / referenceResolution.y);
                default: return Mathf.Pow(2f, Mathf.LerpUnclamped(w, h, matchWidthOrHeight));
            }
        }
    }

    /// <summary>
    /// This is empty here, so nothing is raycast; Unity's GraphicRaycaster finds the graphics under
    /// a pointer.
    /// </summary>
    public class GraphicRaycaster : EventSystems.UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private Material materialValue;

        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get => materialValue; set => materialValue = value; }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// This is null here, while Unity's Graphic returns a white texture by default.
        /// </summary>
        public virtual Texture mainTexture => null;
    }



    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        /// <summary>
        /// With no sprite this gives null here, while Unity's Image falls back to its material's
        /// texture or a white texture.
        /// </summary>
        public override Texture mainTexture => sprite?.texture;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
    }
}
