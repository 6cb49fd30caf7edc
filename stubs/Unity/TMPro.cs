// Stand-in for TextMeshPro (not available here): text components that keep what is set.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4098, Capline = 8194
    }

    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public string GetLinkID() => id;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount, linkCount;
        public TMP_LinkInfo[] linkInfo = new TMP_LinkInfo[0];
    }

    /// <summary>Text, font and layout settings as set; the text info lists the &lt;link&gt; tags of the text.</summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string textValue = "";

        public string text
        {
            get => textValue;
            set => textValue = value ?? "";
        }

        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }

        public TMP_TextInfo textInfo
        {
            get
            {
                var links = LinkTags.Matches(textValue);
                var info = new TMP_TextInfo { characterCount = textValue.Length, lineCount = textValue.Split('\n').Length, linkCount = links.Count, linkInfo = new TMP_LinkInfo[links.Count] };
                for (int i = 0; i < links.Count; i++) info.linkInfo[i] = new TMP_LinkInfo { id = links[i].Groups[1].Value };
                return info;
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>The opening &lt;link&gt; tags, in the order of the text info's links.</summary>
        internal static readonly System.Text.RegularExpressions.Regex LinkTags = new System.Text.RegularExpressions.Regex("<link=\"?([^\">]*)\"?>");
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
    }

    public static class TMP_TextUtilities
    {
        /// <summary>
        /// The text's lines laid out plainly: one font size high each, from the rect's top. Gives the index of the link
        /// that spans the line under the point, or -1 when the point is off the rect or its line holds no link.
        /// </summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var rect = text.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, position, camera, out Vector2 local) || !rect.rect.Contains(local)) return -1;
            int line = Mathf.FloorToInt((rect.rect.yMax - local.y) / text.fontSize);
            string value = text.text;
            var links = TMP_Text.LinkTags.Matches(value);
            for (int i = 0; i < links.Count; i++)
            {
                int close = value.IndexOf("</link>", links[i].Index, System.StringComparison.Ordinal);
                if (LineAt(value, links[i].Index) <= line && line <= LineAt(value, close < 0 ? value.Length : close)) return i;
            }
            return -1;
        }

        private static int LineAt(string value, int index) => value.Substring(0, index).Split('\n').Length - 1;
    }
}
