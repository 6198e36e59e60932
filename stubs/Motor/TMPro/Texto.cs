// Stand-in do motor (TMPro): o texto guarda a string e as opções; não desenha. Os limites saem do
// tamanho da fonte e do número de letras visíveis.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Text objects keep the string and options and draw nothing; TextMesh Pro measures laid-out
    /// glyphs, but sizes here come from character counts and fontSize.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 8193, Midline = 8194, MidlineRight = 8196,
        CaplineLeft = 16385, Capline = 16386, CaplineRight = 16388,
    }

    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum VertexSortingOrder { Normal, Reverse }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public TMP_FontAsset() { }
        public TMP_FontAsset(IntPtr p) : base(p) { }
        public Material material { get; set; } = new(Shader.Find("TextMeshPro/Distance Field"));
    }

    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public TMP_Text() { }
        public TMP_Text(IntPtr p) : base(p) { }
        string _texto = "";
        public virtual string text { get => _texto; set => _texto = value ?? ""; }
        public void SetText(string t) => text = t;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public Color32 faceColor { get; set; } = new(255, 255, 255, 255);
        public bool isOrthographic { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;

        /// <summary>O texto sem as marcas de rich text.</summary>
        public string TextoVisivel => richText ? Regex.Replace(_texto, "<[^>]*>", "") : _texto;

        /// <summary>Largura e altura aproximadas: meia altura de letra por caractere, uma linha por quebra.</summary>
        public Vector2 GetPreferredValues() => GetPreferredValues(_texto);
        public Vector2 GetPreferredValues(string t)
        {
            var linhas = (richText ? Regex.Replace(t ?? "", "<[^>]*>", "") : t ?? "").Split('\n');
            float maior = 0; foreach (var l in linhas) maior = Math.Max(maior, l.Length);
            float escala = this is TextMeshPro ? 0.1f : 1f;
            // This is an estimate, not TMP's font metrics. "abc\nde" at fontSize 36 gives
            // 3×36×0.55 = 59.4 wide by 2×36×1.2 = 86.4 high, and a tenth of that for TextMeshPro.
            return new Vector2(maior * fontSize * 0.55f * escala, linhas.Length * fontSize * 1.2f * escala);
        }
        /// <summary>
        /// The width and height limits are ignored here, while TMP uses them to wrap the text.
        /// </summary>
        public Vector2 GetPreferredValues(float w, float h) => GetPreferredValues();
        public Vector2 GetPreferredValues(string t, float w, float h) => GetPreferredValues(t);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public Bounds textBounds { get { var v = GetPreferredValues(); return new Bounds(Vector3.zero, new Vector3(v.x, v.y, 0)); } }
        public Bounds bounds => textBounds;
        /// <summary>
        /// Does nothing here; TMP rebuilds the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignorarAtivo, bool forcar = false) { }
    }

    /// <summary>Texto no mundo; vem com o seu MeshRenderer.</summary>
    public partial class TextMeshPro : TMP_Text
    {
        public TextMeshPro() { }
        public TextMeshPro(IntPtr p) : base(p) { }
        MeshRenderer _r;
        public Renderer renderer => _r ??= GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        public int sortingOrder { get => renderer.sortingOrder; set => renderer.sortingOrder = value; }
        public int sortingLayerID { get => renderer.sortingLayerID; set => renderer.sortingLayerID = value; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI() { }
        public TextMeshProUGUI(IntPtr p) : base(p) { }
    }
}
