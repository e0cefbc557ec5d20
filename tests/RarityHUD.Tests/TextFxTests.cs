/*
 * Tests for animated boss names and for the TextFx component. Scripted runs register fonts, make
 * bosses speak and dump label texts, and a " moved" flag marks glyphs that are displaced from
 * their rest position. The checks cover style nesting, font choice, speed scaling and turning
 * effects off. A reflection-driven test binds TextFx to a label of its own and steps frames to
 * check how spans and the reveal rate behave.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Xunit;

namespace RarityHUD.Tests
{
    public class TextFxTests
    {
        /// <summary>
        /// These fonts are registered before the stage, so TextFx can find them by name.
        /// </summary>
        private const string Fonts = "font \"HUD Sans\"\nfont \"Code Mono\"\nfont \"Fancy Serif\"\n";

        // Each animated name of a dump: its text, and " moved" while glyphs are off their place.
        private static string[] Names(string dump) => Regex.Matches(dump, "text \"(.*)\" font .* size [\\d.]+( moved)?.* \\| TextFx")
            .Select(m => m.Groups[1].Value + m.Groups[2].Value).ToArray();

        [Fact]
        public void BossNameIsAnimatedInItsStyleAndFont()
        {
            var run = new HostRun(Fonts + "enemy Mithrix BrotherBody\nstage\nsay Mithrix L\nwait 0.1\ndump\n", "[4. Chat]\nFancyFont = Fancy Serif\n");
            // The available fonts are logged, with the built-in LiberationSans SDF listed last.
            Assert.Contains("TextFx fonts: HUD Sans, Code Mono, Fancy Serif, LiberationSans SDF\n", run.Output);
            Assert.Equal(new[] { "<font=\"Fancy Serif\"><size=115%>Mithrix</size></font> moved" }, Names(run.Dumps.Single()));
        }

        // Nested tags, rich text inside; glitch starts after robot's font tag: spans count visible characters.
        [Fact]
        public void StylesNestAroundRichTextAndMoveTheVisibleGlyphs()
        {
            var run = new HostRun(Fonts + "enemy \"False Son\"\nenemy \"Alloy Hunter\"\nenemy \"Solus Heart\"\nenemy Grunt\nstage\n" +
                "say \"False Son\" L\nsay \"Alloy Hunter\" L\nsay \"Solus Heart\" L\nsay Grunt L\n" + string.Concat(Enumerable.Repeat("wait 0.3\ndump\n", 10)),
                "[4. Chat]\nBossBubbleSeconds = 60\n");
            var names = run.Dumps.Select(Names);
            Assert.Equal(new[] { "<size=112%>False Son</size>", "<font=\"Code Mono\">Alloy Hunter</font>", "<font=\"Code Mono\"><size=110%>SOLUS HEART</size></font>", "Grunt" },
                names.First().Select(n => n.Replace(" moved", "")));
            // False Son and Grunt are moving in every one of the ten dumps, 0.3 s apart.
            Assert.All(names, n => { Assert.EndsWith(" moved", n[0]); Assert.EndsWith(" moved", n[3]); });
            // Alloy Hunter and Solus Heart only need to be moving in some of the dumps.
            Assert.Contains(names, n => n[1].EndsWith(" moved"));
            Assert.Contains(names, n => n[2].EndsWith(" moved"));
        }

        [Fact]
        public void SpeedScalesTheMotionAndTurningEffectsOffStillsTheNames()
        {
            var run = new HostRun("enemy Q\nenemy Mithrix\nstage\nsay Q L\nwait 0.1\ndump\nset \"4. Chat\" TextEffectSpeed 2\nsay Q L\nwait 0.1\ndump\n" +
                "set \"4. Chat\" BossNameEffects false\nframe\nsay Mithrix L\nframe\ndump\n");
            // This reads the displacement amount printed after "moved" on Q's label.
            float Moved(string d) => float.Parse(Regex.Match(d, "text \"Q\".* moved ([\\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
            // Doubling TextEffectSpeed must more than double Q's displacement.
            Assert.True(Moved(run.Dumps[1]) > 2 * Moved(run.Dumps[0]));
            // With effects off, Mithrix is plain text outside TextFx, and only Q's earlier
            // animated label remains.
            Assert.Equal(new[] { "Q" }, Names(run.Dumps[2]));
            Assert.Contains("text \"Mithrix\" font", run.Dumps[2]);
        }

        [Fact]
        public void FontIsTheConfiguredOneElseOneFoundByNameElseThePassedOne()
        {
            string say = "say \"Alloy Hunter\" L\nframe\ndump\n";
            var run = new HostRun("font \"HUD Sans\"\nenemy \"Alloy Hunter\"\nstage\n" + say + "font \"Code Mono\"\nfont \"Fancy Serif\"\n" + say +
                "set \"4. Chat\" RobotFont \"fancy serif\"\n" + say + "set \"4. Chat\" RobotFont Nope\n" + say);
            // With only HUD Sans loaded, no font tag is added. Once Code Mono exists, it is found
            // by name. The configured name matches regardless of case. An unknown name falls back
            // to the automatic pick.
            Assert.Equal(new[] { "Alloy Hunter", "<font=\"Code Mono\">Alloy Hunter</font>", "<font=\"Fancy Serif\">Alloy Hunter</font>", "<font=\"Code Mono\">Alloy Hunter</font>" },
                run.Dumps.Select(d => Names(d).Single().Replace(" moved", "")));
            // Fonts are listed only once, when they are first looked up.
            Assert.Equal(new[] { "TextFx fonts: HUD Sans, LiberationSans SDF" }, Regex.Matches(run.Output, "TextFx fonts: .*").Select(m => m.Value));
            Assert.Contains("[Warning:RarityHUD] TextFx: font \"Nope\" not found, picking one automatically.", run.Output);
        }
    }

    // Markup no boss name can carry, on a label of the test's own in the one plug-in this process loads.
    [Collection("in-process")]
    public class TextFxMarkupTests
    {
        [Fact]
        public void SpansCountVisibleCharsRunOpenToTheEndAndTextRevealsAtItsRate()
        {
            // This runs one frame so the game has started before the component is created.
            InProcess.Game.Execute("frame");
            Type type = Type.GetType("RarityHUD.TextFx, RarityHUD");
            var label = new GameObject("Fx", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            object fx = label.gameObject.AddComponent(type);
            type.GetMethod("Bind").Invoke(fx, new[] { label });
            type.GetField("CharsPerSecond").SetValue(fx, 105f);
            // {/pulse} has no opening tag. {wave} and {shake} are never closed, so they run to the
            // end of the text.
            type.GetMethod("Show").Invoke(fx, new[] { "A<b>B</b>{wave}C<i>D</i>{shake}E{/pulse}{/wave}F" });
            // Effect tags are stripped while rich-text tags stay in the label.
            Assert.Equal("A<b>B</b>C<i>D</i>EF", label.text);

            string Moved()
            {
                // Each character's first vertex is compared before and after a mesh rebuild, and a
                // shift over 0.001 counts as moved.
                TMP_MeshInfo[] shown = label.textInfo.meshInfo;
                label.ForceMeshUpdate();
                return string.Concat(label.textInfo.characterInfo.Select(c => Vector3.Distance(shown[c.materialReferenceIndex].vertices[c.vertexIndex],
                    label.textInfo.meshInfo[c.materialReferenceIndex].vertices[c.vertexIndex]) > 0.001f ? 1 : 0));
            }
            Engine.Frame();
            Engine.Frame();
            // After two frames three characters are revealed at 105 per second.
            Assert.Equal(3, label.maxVisibleCharacters);
            // The wave starts at C, the third visible character, because spans skip <b> tags when
            // they count.
            Assert.Equal("001000", Moved());
            for (int i = 0; i < 4; i++) Engine.Frame();
            // As D to F are revealed, they join the open wave and shake spans.
            Assert.Equal("001111", Moved());
        }
    }
}
