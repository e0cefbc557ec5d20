using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace RarityHUD
{
    /// <summary>
    /// Animated label text: {shake} {wave} {pulse} {glitch} move glyph vertices each frame,
    /// {robot} {fancy} switch the span's font. Also reveals the text a few characters at a time.
    /// </summary>
    internal class TextFx : MonoBehaviour
    {
        private enum Fx { Shake, Wave, Pulse, Glitch }

        // Start and End are visible character indices, End exclusive.
        private struct Span { public Fx Kind; public int Start, End; }

        // A brace tag still open while parsing: its effect span, or whether it wrote a <font> tag.
        private struct Open { public string Word; public int Span; public bool Tagged; }

        private static bool listed;
        private static TMP_FontAsset fallbackFont;
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static readonly System.Random rng = new System.Random();

        private TextMeshProUGUI label;
        private readonly List<Span> spans = new List<Span>();
        private float reveal, t;
        private bool moving;          // vertices were moved and need a reset when disabled
        private float[] glitch = new float[0];
        private int glitchTick = -1;

        public Func<bool> Enabled;
        public float CharsPerSecond = 40f;

        // Logs the loaded fonts once per process, so users can pick one in the config.
        // Remembers the passed font as the fallback when no font fits.
        public static void ScanFonts(TMP_FontAsset passed)
        {
            fallbackFont = passed;
            if (listed) return;
            listed = true;
            var names = new List<string>();
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) names.Add(f.name);
            Plugin.Log.LogInfo("TextFx fonts: " + (names.Count > 0 ? string.Join(", ", names) : "(none)"));
        }

        public void Bind(TextMeshProUGUI label) => this.label = label;

        // Brace tags come out of the text; effect spans are counted in visible characters.
        public void Show(string markup)
        {
            if (!label) return;
            spans.Clear();
            var sb = new StringBuilder();
            var open = new List<Open>();
            string s = markup ?? "";
            int visible = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                int close = c == '<' ? TagEnd(s, i) : c == '{' ? s.IndexOf('}', i) : -1;
                if (c == '<' && close > 0)
                {
                    // Rich-text tags pass through and take no character slot.
                    sb.Append(s, i, close - i + 1);
                    i = close;
                    continue;
                }
                if (c == '{' && close > 0)
                {
                    string word = s.Substring(i + 1, close - i - 1).ToLowerInvariant();
                    bool closer = word.StartsWith("/");
                    if (closer) word = word.Substring(1);
                    if (word == "robot" || word == "fancy" || Kind(word) != null)
                    {
                        if (!closer) open.Add(Begin(word, sb, visible));
                        else
                        {
                            // A closer ends the innermost open tag of its name; a stray one is dropped.
                            int k = open.FindLastIndex(o => o.Word == word);
                            if (k >= 0) { End(open[k], sb, visible); open.RemoveAt(k); }
                        }
                        i = close;
                        continue;
                    }
                }
                sb.Append(c);
                visible++;
            }
            // Unclosed tags run to the end of the text.
            for (int k = open.Count - 1; k >= 0; k--) End(open[k], sb, visible);

            label.text = sb.ToString();
            label.maxVisibleCharacters = 0;
            reveal = 0f;
            glitchTick = -1;
        }

        private Open Begin(string word, StringBuilder sb, int visible)
        {
            var o = new Open { Word = word, Span = -1 };
            if (Kind(word) is Fx fx)
            {
                spans.Add(new Span { Kind = fx, Start = visible, End = int.MaxValue });
                o.Span = spans.Count - 1;
            }
            else
            {
                var f = Pick(word == "robot");
                o.Tagged = f && f != label.font;
                if (o.Tagged) sb.Append("<font=\"").Append(f.name).Append("\">");
            }
            return o;
        }

        private void End(Open o, StringBuilder sb, int visible)
        {
            if (o.Span >= 0) { var sp = spans[o.Span]; sp.End = visible; spans[o.Span] = sp; }
            if (o.Tagged) sb.Append("</font>");
        }

        private static Fx? Kind(string word) => word switch
        {
            "shake" => Fx.Shake, "wave" => Fx.Wave, "pulse" => Fx.Pulse, "glitch" => Fx.Glitch, _ => null
        };

        // Index of the '>' closing a tag that starts at i, or -1 when it isn't a tag.
        private static int TagEnd(string s, int i)
        {
            for (int j = i + 1; j < s.Length; j++)
                if (s[j] == '>') return j;
                else if (s[j] == '<') return -1;
            return -1;
        }

        // The configured font by name, else one judged by its name, else the fallback font.
        // Read on every pick, so a config change applies to the next bubble.
        private static TMP_FontAsset Pick(bool robot)
        {
            string wanted = (robot ? Plugin.RobotFont.Value : Plugin.FancyFont.Value)?.Trim();
            var fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            if (!string.IsNullOrEmpty(wanted))
            {
                foreach (var f in fonts)
                    if (string.Equals(f.name, wanted, StringComparison.OrdinalIgnoreCase)) return f;
                if (warned.Add(wanted))
                    Plugin.Log.LogWarning("TextFx: font \"" + wanted + "\" not found, picking one automatically.");
            }
            foreach (var f in fonts)
                if (robot ? IsMono(f.name) : IsFancy(f.name)) return f;
            return fallbackFont;
        }

        private static bool Has(string name, params string[] words)
        {
            foreach (var w in words)
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool IsMono(string name) => Has(name, "mono", "code", "console", "courier");

        // "Sans Serif" names are plain fonts, not decorative ones.
        private static bool IsFancy(string name) => !IsMono(name) && !Has(name, "sans") && Has(name, "serif", "fancy", "script", "gothic");

        private void LateUpdate()
        {
            try { Tick(); }
            catch (Exception e) { Attacher.ErrorOnce("Text effects", e); }
        }

        private void Tick()
        {
            if (!label) return;
            float dt = Time.unscaledDeltaTime;
            // Capped at TMP's "show everything" value; only written on a change, since TMP
            // rebuilds the mesh on every write.
            reveal = Mathf.Min(reveal + CharsPerSecond * dt, 99999f);
            int shown = Mathf.FloorToInt(reveal);
            if (label.maxVisibleCharacters != shown) label.maxVisibleCharacters = shown;
            t += dt * Plugin.TextEffectSpeed.Value;

            if (spans.Count == 0) return;
            if (Enabled != null && !Enabled())
            {
                // Put the glyphs back once, then leave them alone.
                if (moving) { label.ForceMeshUpdate(); moving = false; }
                return;
            }
            Animate();
            moving = true;
        }

        private void Animate()
        {
            label.ForceMeshUpdate();
            var info = label.textInfo;
            int count = info.characterCount;
            float px = label.fontSize / 36f;   // effect sizes are in pixels at a 36pt font

            // Glitch re-rolls which glyphs jump every 0.12 time units.
            int tick = Mathf.FloorToInt(t / 0.12f);
            if (tick != glitchTick || glitch.Length != count)
            {
                glitchTick = tick;
                if (glitch.Length != count) glitch = new float[count];
                for (int i = 0; i < count; i++)
                    glitch[i] = rng.NextDouble() < 0.12 ? (rng.Next(2) == 0 ? -1f : 1f) * (2f + 3f * (float)rng.NextDouble()) * px : 0f;
            }

            for (int i = 0; i < count && i < label.maxVisibleCharacters; i++)
            {
                var ci = info.characterInfo[i];
                if (!ci.isVisible) continue;
                var v = info.meshInfo[ci.materialReferenceIndex].vertices;
                int k = ci.vertexIndex;

                var offset = Vector3.zero;
                float scale = 1f;
                foreach (var sp in spans)
                {
                    if (i < sp.Start || i >= sp.End) continue;
                    switch (sp.Kind)
                    {
                        case Fx.Shake: offset += new Vector3(Jitter(), Jitter(), 0f) * 1.5f * px; break;
                        case Fx.Wave: offset.y += Mathf.Sin(t * 6f + i * 0.55f) * 4f * px; break;
                        case Fx.Pulse: scale *= 1f + 0.08f * Mathf.Sin(t * 4f); break;
                        case Fx.Glitch: offset.x += glitch[i]; break;
                    }
                }

                // Scale the quad about its centre, then move it.
                var centre = (v[k] + v[k + 2]) * 0.5f;
                for (int j = k; j < k + 4; j++) v[j] = centre + (v[j] - centre) * scale + offset;
            }
            label.UpdateVertexData();
        }

        private static float Jitter() => (float)rng.NextDouble() * 2f - 1f;
    }
}
