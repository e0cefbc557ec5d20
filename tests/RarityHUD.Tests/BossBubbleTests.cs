/*
 * Checks the boss speech bubbles end to end. Each test runs a HostRun script of game commands,
 * usually with a config starting from Plain, and reads the bubbles back from the text dumps it
 * collects. Bubbles reduces a dump to one entry per bubble, so a single comparison covers alpha,
 * position, speaker name and typed text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RarityHUD.Tests
{
    public class BossBubbleTests
    {
        private const string Plain = "[4. Chat]\nBossNameEffects = false\n";

        /// <summary>Each bubble of a dump, top to bottom: "alpha (x, y) | name | line so far".</summary>
        private static List<string> Bubbles(string dump)
        {
            var list = new List<string>();
            foreach (string l in dump.Split('\n'))
            {
                // A Bubble line opens an entry, alpha then position, e.g. "1 (30, -508)". Each
                // later Text line, speaker name then line, is appended to the last entry, so every
                // Text line needs a Bubble line before it.
                Match b = Regex.Match(l, @"^ +Bubble \| pos (\(.*?\)).* group alpha (\S+)");
                Match t = Regex.Match(l, "^ +Text \\| text \"(.*)\" font");
                if (b.Success) list.Add(b.Groups[2].Value + " " + b.Groups[1].Value);
                else if (t.Success) list[^1] += " | " + t.Groups[1].Value;
            }
            return list;
        }

        [Fact]
        public void NpcLineBecomesATypedBubbleInsteadOfAChatLine()
        {
            // With no config, after 0.52 s the bubble has typed only the first 20 characters. The
            // chat box stays empty and the line's sound still plays.
            var run = new HostRun("player Alice\nenemy Grovetender\nlang GT \"Roots will take you all, one by one.\"\nstage\nsay Grovetender GT\nwait 0.52\ndump\n");
            string dump = run.Dumps.Single();
            Assert.Equal(new[] { "1 (30, -508) | Grovetender | Roots will take you " }, Bubbles(dump));
            Assert.Contains("chat box: \n", dump);
            Assert.Contains("[Info   :Unity Log] Sound of GT plays", run.Output);
        }

        [Fact]
        public void ChatGetsTheLineWhenNoBubbleTakesItOrWhenAskedTo()
        {
            // Line B is a lone space: it makes no bubble and reaches chat as "Boss:  ". With
            // BossLinesOnlyInBubbles false, C fills both bubble and chat; with BossSpeechBubbles
            // false, D reaches chat only. All four sounds play.
            var run = new HostRun("enemy Boss\nlang A Kneel.\nlang B \" \"\nlang C Again.\nlang D Late.\nstage\n" +
                "say Boss A\nsay Boss B\nwait 0.5\ndump\nset \"4. Chat\" BossLinesOnlyInBubbles false\nsay Boss C\n" +
                "set \"4. Chat\" BossSpeechBubbles false\nsay Boss D\nwait 0.5\ndump\n", Plain);
            Assert.Equal(new[] { "1 (30, -508) | Boss | Kneel." }, Bubbles(run.Dumps[0]));
            Assert.Contains("chat box: Boss:  \n", run.Dumps[0]);
            Assert.Equal(new[] { "1 (30, -508) | Boss | Again." }, Bubbles(run.Dumps[1]));
            Assert.Contains("chat box: Boss:   | Boss: Again. | Boss: Late.\n", run.Dumps[1]);
            Assert.Equal(4, Regex.Matches(run.Output, "Sound of . plays").Count);
        }

        [Fact]
        public void NameFallsBackFromBodyToTokenToQuestionMarks()
        {
            // Ghost's own name is empty, so its bubble shows GHOST_BODY_NAME with the tags
            // stripped. The "-" lines take a name from their token, Royal Voice before King, else
            // ???. Untranslated lines show the token itself, and the bubbles stack 108 apart,
            // oldest on top.
            var run = new HostRun("enemy Ghost\nlang Ghost \"\"\nlang GHOST_BODY_NAME \"<b>Phantom</b>\"\n" +
                "lang KING_DIALOG_BODY_NAME \"Royal Voice\"\nlang KING_BODY_NAME King\nstage\n" +
                "say Ghost GHOST_DIALOG_BOO\nsay - KING_DIALOG_START_PHASE4\nsay - NOBODY\nwait 1\ndump\n", Plain);
            Assert.Equal(new[] { "1 (30, -292) | Phantom | GHOST_DIALOG_BOO", "1 (30, -400) | Royal Voice | KING_DIALOG_START_PHASE4",
                "1 (30, -508) | ??? | NOBODY" }, Bubbles(run.Dumps.Single()));
        }

        [Fact]
        public void SpeakersNewLineReplacesItsBubbleAndTheNewestStacksAtTheBottom()
        {
            // A's new line replaces A's bubble and moves it below B's.
            var run = new HostRun("enemy A\nenemy B\nlang L1 One\nlang L2 Two\nlang L3 Three\nstage\nsay A L1\nsay B L2\nsay A L3\nwait 1\ndump\n", Plain);
            Assert.Equal(new[] { "1 (30, -400) | B | Two", "1 (30, -508) | A | Three" }, Bubbles(run.Dumps.Single()));
        }

        /// <summary>Lives are max(3, 1 + 6/16) = 3 s and 1 + 64/16 = 5 s: the line's tags don't count.</summary>
        [Fact]
        public void BubbleFadesInThenOutOverItsLifetime()
        {
            // Dumps fall at 0.1, 2.9, 3.1, 4.9 and 5.1 s. The alphas fit a linear fade-in over 0.2
            // s (0.1 s in gives 0.5) and a fade-out over the last 0.5 s (0.1 s before the end
            // gives 0.2).
            var run = new HostRun("enemy A\nenemy B\nlang S Short.\nlang L \"<i>" + new string('x', 64) + "</i>\"\nstage\nsay A S\nsay B L\n" +
                "wait 0.1\ndump\nwait 2.8\ndump\nwait 0.2\ndump\nwait 1.8\ndump\nwait 0.2\ndump\n", Plain + "BossBubbleSeconds = 1\n");
            Assert.Equal(new[] { "0.5 0.5", "0.2 1", "1", "0.2", "" },
                run.Dumps.Select(d => string.Join(" ", Bubbles(d).Select(b => b.Split(' ')[0]))));
        }

        [Fact]
        public void SlotFillsTheGapBetweenHealthAndSkillsWithinLimitsElseCentres()
        {
            // At the default screen the bubble sits at (30, -508), 320 wide. At 1280 and 1228 wide
            // it rises to -328 and narrows to 142 and 130; at 1000 wide it is centred at width
            // 280.
            var run = new HostRun("enemy Boss\nstage\nsay Boss LINE\nwait 1\ndump\nscreen 1280 720\nwait 1\ndump\n" +
                "screen 1228 720\nwait 1\ndump\nscreen 1000 720\nwait 1\ndump\n", Plain + "BossBubbleSize = 2\nBossBubbleSeconds = 60\n");
            Assert.Equal(new[] { "pos (30, -508) size (320, 100) scale 2", "pos (30, -328) size (142, 100) scale 2",
                "pos (30, -328) size (130, 100) scale 2", "pos (0, -316.8) size (280, 100) scale 2" },
                run.Dumps.Select(d => Regex.Match(d, "Bubble \\| (.*?) \\|").Groups[1].Value));
        }

        [Fact]
        public void AboveSpeakerShowsTheTailAndFollowsTheHeadClampedToTheScreen()
        {
            // The tail is inactive in the default slot. AboveSpeaker follows the boss, clamps to
            // (620, 420) for the boss at (100, 100, 20), and still places the bubble when the boss
            // is behind the camera.
            var run = new HostRun("enemy Boss\nstage\npos Boss 0 0 20\nsay Boss LINE\nwait 1\ndump\nset \"4. Chat\" BossBubblePlacement AboveSpeaker\n" +
                "wait 1\ndump\npos Boss 100 100 20\nwait 2\ndump\npos Boss 0 0 -10\nwait 2\ndump\n", Plain + "BossBubbleSeconds = 60\n");
            Assert.Equal(new[] { "(30, -508) (inactive)", "(0, 191.74)", "(620, 420)", "(0, 302.4)" },
                run.Dumps.Select(d => Regex.Match(d, @"Bubble \| pos (\(.*?\))").Groups[1].Value + Regex.Match(d, @" Tail( \(inactive\))? \|").Groups[1].Value));
        }

        [Fact]
        public void FrostSetsTheShadesAndTheColourTintsUnlessItIsNonsense()
        {
            // Frost 1 gives the shade #00000099 and gives tint and tail alpha 59. An unparsable
            // colour leaves a grey tint in place of red.
            var run = new HostRun("enemy Boss\nstage\nsay Boss L\nframe\ndump\nset \"4. Chat\" BossBubbleColor nonsense\nsay Boss L\nframe\ndump\n",
                Plain + "BossBubbleColor = #ff0000\nBossBubbleFrost = 1\n");
            string Colours(string d) => string.Join(" ", Regex.Matches(d, @"(?m)^ +(Shade|Tint|Tail)\b.* color (\S+)").Select(m => m.Groups[2].Value));
            Assert.Equal(new[] { "#00000099 #FF000059 #FF000059", "#00000099 #A3A3A359 #A3A3A359" }, run.Dumps.Select(Colours));
        }

        [Fact]
        public void BlurIsOneBufferWhileBubblesAreUpRebuiltOnChangeWithUvOfTheBubble()
        {
            // Strength 1 cuts the chain from 7 blits to 3. At 1280x720 the first target is
            // 640x360, half the screen, and flipping makes the uv heights negative. The buffer is
            // gone once no bubble is up, and with the blur off only one BlurMask node appears.
            var run = new HostRun("enemy A\nenemy B\nlang S Hm.\nlang L \"" + new string('x', 62) + "\"\nstage\nsay A S\nsay B L\nwait 1\ndump\n" +
                "set \"4. Chat\" BubbleBlurStrength 1\nframe\ndump\nset \"4. Chat\" BubbleBlurFlipVertical true\nscreen 1280 720\nwait 1\ndump\n" +
                "wait 2\ndump\nwait 3\ndump\nsay A S\nframe\nset \"4. Chat\" BubbleBackdropBlur false\nsay B S\nwait 0.5\ndump\n", Plain);
            string Buffers(string d) => string.Join("\n", Regex.Matches(d, "camera buffer: .*").Select(m => m.Value));
            string Uvs(string d) => string.Join(" ", Regex.Matches(d, @"uv (\(.*?\))").Select(m => m.Groups[1].Value));
            string[] d = run.Dumps;
            Assert.Equal("camera buffer: RarityHUD backdrop blur, 7 blits, 960x540 480x270 240x135 120x67 480x270", Buffers(d[0]));
            Assert.Equal("(x:0.349, y:0.13, w:0.333, h:0.093) (x:0.349, y:0.03, w:0.333, h:0.093)", Uvs(d[0]));
            Assert.Equal("camera buffer: RarityHUD backdrop blur, 3 blits, 960x540 480x270 480x270", Buffers(d[1]));
            const string Small = "camera buffer: RarityHUD backdrop blur, 3 blits, 640x360 320x180 320x180";
            Assert.Equal(Small, Buffers(d[2]));
            Assert.Equal("(x:0.413, y:0.806, w:0.222, h:-0.139) (x:0.413, y:0.956, w:0.222, h:-0.139)", Uvs(d[2]));
            Assert.Single(Bubbles(d[3]));
            Assert.Equal(Small, Buffers(d[3]));
            Assert.Empty(Bubbles(d[4]));
            Assert.Equal("", Buffers(d[4]));
            Assert.Equal(2, Bubbles(d[5]).Count);
            Assert.Single(Regex.Matches(d[5], "BlurMask"));
            Assert.Equal("", Buffers(d[5]));
        }
    }
}
