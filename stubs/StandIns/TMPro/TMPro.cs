/*
 * Stand-in for TextMesh Pro (namespace TMPro): text components, font asset, layout estimate.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Numbered 0 to 3 here, while TextMesh Pro gives its alignments combined flag values (TopLeft
    /// is 257), so numbers cast to or from this enum will not match.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft, TopRight, Center, BottomLeft }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class ShaderUtilities
    {
        public static readonly int ID_FaceColor = Shader.PropertyToID("_FaceColor");
        public static readonly int ID_GlowColor = Shader.PropertyToID("_GlowColor");
    }

    /// <summary>
    /// Derives directly from Graphic here, whereas in TextMesh Pro TMP_Text is abstract and derives
    /// from MaskableGraphic.
    /// </summary>
    public class TMP_Text : Graphic
    {
        [SerializeField] private string _text = "";
        [SerializeField] private Material _sharedMaterial, _instanceMaterial;
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, lineSpacing;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle = FontStyles.Normal;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;

        public string text { get => _text; set => _text = value ?? ""; }
        public Material fontSharedMaterial
        {
            get => _sharedMaterial ? _sharedMaterial : font ? font.material : null;
            set => _sharedMaterial = value;
        }
        // Reading fontMaterial gives this text its own copy of the shared material.
        public Material fontMaterial
        {
            get
            {
                if (!_instanceMaterial && fontSharedMaterial) _instanceMaterial = new Material(fontSharedMaterial) { name = fontSharedMaterial.name + " (Instance)" };
                return _sharedMaterial = _instanceMaterial;
            }
            set => _sharedMaterial = _instanceMaterial = value;
        }

        // Estimate: each character is half the font size wide; lines wrap at width (0 = no limit) and are 1.2 x font size high.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float cw = fontSize * 0.5f, widest = 0f;
            int lines = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                float w = line.Length * cw;
                int n = width > 0f && textWrappingMode != TextWrappingModes.NoWrap ? Math.Max(1, (int)MathF.Ceiling(w / width)) : 1;
                widest = Math.Max(widest, n > 1 ? width : w);
                lines += n;
            }
            return new Vector2(widest, lines * fontSize * 1.2f * (1f + lineSpacing / 100f));
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
