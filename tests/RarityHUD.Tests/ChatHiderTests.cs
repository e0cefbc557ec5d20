/*
 * Checks that chat lines stay at alpha 0 until Return is pressed twice within a short window, and
 * that typing or HiddenByDefault false shows them. Lines arriving while hidden, even while the HUD
 * is off, are hidden too. Chat reduces each dump to text:alpha pairs.
 */
using System.Linq;
using RoR2.UI;
using System.Text.RegularExpressions;
using Xunit;

namespace RarityHUD.Tests
{
    public class ChatHiderTests
    {
        const string Start = "player A\nstage\nchat hi\nchat yo\nframe\ndump\n";
        /// <summary>
        /// Two presses 0.2 s apart make one toggle; Start leaves the two lines hi and yo.
        /// </summary>
        const string Double = "key Return\nwait 0.2\nkey Return\nframe\ndump\n";

        /// <summary>Each chat line as "text:alpha".</summary>
        static string[] Chat(HostRun run) => run.Dumps.Select(d => string.Join(", ",
            Regex.Matches(d, "Line \\| text \"(.*?)\".* alpha (\\S+)").Select(m => m.Groups[1].Value + ":" + m.Groups[2].Value))).ToArray();

        [Fact]
        public void ChatIsHiddenUntilDoublePressed()
        {
            Assert.Equal(new[] { "hi:0, yo:0", "hi:1, yo:1", "hi:0, yo:0" }, Chat(new HostRun(Start + Double + Double)));
        }

        [Fact]
        public void OnlyTwoPressesWithinTheWindowToggle()
        {
            // 1 s apart: nothing; the later press pairs with one 0.22 s after it; a third press right
            // after a pair does not undo it but starts a new pair with a fourth
            var run = new HostRun(Start + "key Return\nwait 1\nkey Return\nframe\ndump\nwait 0.2\nkey Return\nframe\ndump\n"
                + "wait 0.1\nkey Return\nframe\ndump\nwait 0.1\nkey Return\nframe\ndump\n");
            Assert.Equal(new[] { "hi:0, yo:0", "hi:0, yo:0", "hi:1, yo:1", "hi:1, yo:1", "hi:0, yo:0" }, Chat(run));
        }

        [Fact]
        public void ShownWhileTypingOrWhenNotHiddenByDefault()
        {
            // Typing shows the lines only while it is on; HiddenByDefault false shows them with no
            // key pressed.
            var run = new HostRun(Start + "type on\nframe\ndump\ntype off\nframe\ndump\nset \"4. Chat\" HiddenByDefault false\nframe\ndump\n");
            Assert.Equal(new[] { "hi:0, yo:0", "hi:1, yo:1", "hi:0, yo:0", "hi:1, yo:1" }, Chat(run));
        }

        [Fact]
        public void LinesArrivingWhileHiddenAreHiddenToo()
        {
            var run = new HostRun(Start + "chat late\nframe\ndump\n" + Double);
            Assert.Equal(new[] { "hi:0, yo:0", "hi:0, yo:0, late:0", "hi:1, yo:1, late:1" }, Chat(run));
        }
    }

    /// <summary>
    /// Shares one in-process game with the other in-process classes, and xUnit runs the tests of a
    /// collection one at a time.
    /// </summary>
    [Collection("in-process")]
    public class ChatHiderInProcessTests
    {
        [Fact]
        public void LineArrivingWhileHudIsOffIsHiddenWhenItIsBack()
        {
            var game = InProcess.Game;
            foreach (string l in new[] { "player Cy", "stage", "chat hi", "frame" }) game.Execute(l);
            HUD hud = HUD.readOnlyInstanceList.Single();
            // The line arrives while mainContainer is inactive. Once the container is back and a
            // frame passes, every line, the new one included, must sit at alpha 0.
            hud.mainContainer.SetActive(false);
            game.Execute("chat away");
            hud.mainContainer.SetActive(true);
            game.Execute("frame");
            Assert.Contains(hud.chatBox.lines, l => l.text == "away");
            Assert.All(hud.chatBox.lines, l => Assert.Equal(0f, l.canvasRenderer.GetAlpha()));
        }
    }
}
