// Stand-in for TextMesh Pro: labels with their rich text, a plain layout of one quad a character
// (a row, fontSize/2 wide each), font switching by <font="Name"> tags, and the mesh vertices that
// the text effects move. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        private static TMP_FontAsset fallback;
        /// <summary>The font a label has before one is set.</summary>
        public static TMP_FontAsset Default => fallback ? fallback : fallback = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, MidlineLeft, Center, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int vertexIndex, materialReferenceIndex;
        public TMP_FontAsset fontAsset;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tag = new Regex("<[^<>]*>");
        private static readonly Regex FontTag = new Regex("^<font=\"?([^\">]*)\"?>$");
        private string value = "";
        private TMP_TextInfo info = new TMP_TextInfo();
        /// <summary>Vertices as laid out, and as last handed to the renderer.</summary>
        private Vector3[][] laidOut = new Vector3[0][], shown = new Vector3[0][];

        public TMP_FontAsset font = TMP_FontAsset.Default;
        public float fontSize = 36f, characterSpacing, outlineWidth;
        public FontStyles fontStyle;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment;
        public Color32 outlineColor;
        public bool enableWordWrapping = true, richText = true;
        public TextOverflowModes overflowMode;
        public int maxVisibleCharacters = 99999;

        /// <summary>
        /// Setting text lays the mesh out at once in this stub. TextMesh Pro only marks the text
        /// dirty and rebuilds later, so here textInfo is already current right after the
        /// assignment.
        /// </summary>
        public string text { get => value; set { this.value = value ?? ""; ForceMeshUpdate(); } }
        public TMP_TextInfo textInfo => info;

        /// <summary>Lays the text out again, which undoes any moved vertices.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Both arguments are ignored, and every tag but font is dropped without effect. So
            // bold, italic, UpperCase, wrapping, alignment and overflow change nothing here,
            // unlike in TextMesh Pro.
            var fonts = new List<TMP_FontAsset> { font };
            var fontStack = new Stack<TMP_FontAsset>();
            var chars = new List<TMP_CharacterInfo>();
            var counts = new List<int> { 0 };
            TMP_FontAsset current = font;
            foreach (Match m in Parts(value))
            {
                if (m.Value.Length > 1 && richText && m.Value.StartsWith("<"))
                {
                    Match f = FontTag.Match(m.Value);
                    if (f.Success)
                    {
                        fontStack.Push(current);
                        current = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(a => a.name == f.Groups[1].Value) ?? current;
                    }
                    else if (m.Value == "</font>" && fontStack.Count > 0) current = fontStack.Pop();
                    continue;
                }
                int mesh = fonts.IndexOf(current);
                if (mesh < 0) { fonts.Add(current); counts.Add(0); mesh = fonts.Count - 1; }
                chars.Add(new TMP_CharacterInfo { character = m.Value[0], isVisible = !char.IsWhiteSpace(m.Value[0]), vertexIndex = counts[mesh] * 4, materialReferenceIndex = mesh, fontAsset = current });
                counts[mesh]++;
            }
            info = new TMP_TextInfo { characterCount = chars.Count, characterInfo = chars.ToArray(), meshInfo = counts.Select(n => new TMP_MeshInfo { vertices = new Vector3[n * 4] }).ToArray() };
            // Every glyph gets this same advance on one row, not the font's own glyph widths.
            float advance = fontSize * 0.5f + characterSpacing;
            for (int i = 0; i < chars.Count; i++)
            {
                Vector3[] v = info.meshInfo[chars[i].materialReferenceIndex].vertices;
                float x = i * advance;
                int k = chars[i].vertexIndex;
                v[k] = new Vector3(x, 0, 0);
                v[k + 1] = new Vector3(x, fontSize, 0);
                v[k + 2] = new Vector3(x + advance, fontSize, 0);
                v[k + 3] = new Vector3(x + advance, 0, 0);
            }
            laidOut = info.meshInfo.Select(mi => (Vector3[])mi.vertices.Clone()).ToArray();
            shown = laidOut.Select(a => (Vector3[])a.Clone()).ToArray();
        }

        /// <summary>Hands the current meshInfo vertices to the renderer.</summary>
        public void UpdateVertexData() => shown = info.meshInfo.Select(mi => (Vector3[])mi.vertices.Clone()).ToArray();

        /// <summary>How far the shown glyphs stand from where they were laid out (largest move).</summary>
        public float GlyphOffset()
        {
            // Neither this method nor VisibleText exists in TextMesh Pro.
            float most = 0f;
            for (int m = 0; m < shown.Length && m < laidOut.Length; m++)
                for (int i = 0; i < shown[m].Length && i < laidOut[m].Length; i++)
                    most = Mathf.Max(most, Vector3.Distance(shown[m][i], laidOut[m][i]));
            return most;
        }

        /// <summary>The text as shown: characters past maxVisibleCharacters dropped, tags kept.</summary>
        public string VisibleText()
        {
            var sb = new StringBuilder();
            int n = 0;
            foreach (Match m in Parts(value))
                if (m.Value.Length > 1 && richText) sb.Append(m.Value);
                else if (n++ < maxVisibleCharacters) sb.Append(m.Value);
            return sb.ToString();
        }

        private static MatchCollection Parts(string s) => Regex.Matches(s, Tag + "|.", RegexOptions.Singleline);
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        /// <summary>Set by the game while the player types into it.</summary>
        public bool isFocused;
    }
}
