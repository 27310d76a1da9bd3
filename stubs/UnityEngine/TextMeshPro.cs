// Stands in for Il2CppTMPro (TextMeshPro text and font assets) so BoneMenu builds and runs outside the game.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            // Only a name and a distance field material are made here; TextMeshPro's
            // CreateFontAsset also generates the glyph atlas from the font.
            return new TMP_FontAsset { name = font.name + " SDF", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;
        private static bool _set;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (!_set)
                {
                    _set = true;
                    _default = TMP_FontAsset.CreateFontAsset(new Font { name = "LiberationSans" });
                }
                return _default;
            }
            set
            {
                _set = true;
                _default = value;
            }
        }
    }

    public class TextMeshPro : MonoBehaviour
    {
        private Material _fontMaterial;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public float characterSpacing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public Vector4 margin { get; set; }
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
        public Material fontSharedMaterial => font != null ? font.material : null;

        public Material fontMaterial
        {
            get
            {
                if (_fontMaterial == null && fontSharedMaterial != null) _fontMaterial = new Material(fontSharedMaterial) { name = fontSharedMaterial.name + " (Instance)" };
                return _fontMaterial;
            }
            set => _fontMaterial = value;
        }

        // As in Unity, a text component turns its GameObject's Transform into a RectTransform and needs a MeshRenderer.
        internal override void OnAttached()
        {
            Transform old = gameObject.transform;
            if (!(old is RectTransform))
            {
                var r = new RectTransform();
                old.CopyTo(r);
                gameObject.Attach(r);
                Destroy(old);
            }
            if (gameObject.GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>();
        }
    }
}
