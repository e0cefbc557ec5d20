/*
 * Checks the friend DPS displays: the stats panel row, the ally card labels and the overhead
 * labels over other players. All are fed by hit commands in a HostRun script and read back from
 * its dumps. The expected numbers follow a 5 s window, minion crediting, distance scaling and the
 * FriendDps modes. DpsPruneTests runs in process and reads DpsTracker's static maps by reflection.
 */
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace RarityHUD.Tests
{
    public class DpsTests
    {
        const string Cast = "player A\nplayer B\nally D A\nenemy E\n";
        /// <summary>
        /// The Value text under Stat_DPS in a dump.
        /// </summary>
        static string Row(string d) => HostRun.Text(d, "Stat_DPS", "Value");
        /// <summary>The DPS label of each ally card in card order, "-" when hidden.</summary>
        static string Cards(string d) => string.Join(", ", Regex.Matches(d, "RarityHUD_Dps( \\(inactive\\))? .*?text \"(.*?)\"")
            .Select(m => m.Groups[1].Success ? "-" : m.Groups[2].Value));
        /// <summary>A player's overhead label: shown or not, where, how big, what it says.</summary>
        static string Over(string d, string name) => HostRun.Node(d, "Dps_" + name)?.Trim().Split(" font")[0];

        [Fact]
        public void HitsShowOnRowAllyCardsAndOverhead()
        {
            // hosting, each hit raises a report and a message: 3000 counted once in 5 s is 600
            string d = new HostRun(Cast + "stage\npos B 0 0 30\nhit A E 3000\nhit B E 1000\nwait 0.3\ndump\n").Dumps[0];
            Assert.Equal("600", Row(d));
            // A's cards list B and then A's drone D; B's 1000 / 5 gives 200.
            Assert.Equal("200 DPS, 0 DPS", Cards(d));
            Assert.Equal("Dps_B | pos (0, 81.06) size (160, 26) scale 1 | text \"200 DPS\"", Over(d, "B"));
        }

        [Theory]
        [InlineData("off")]
        [InlineData("on")]
        public void MinionsCreditOwnerOnlyWhenIncludedAndSameTeamHitsCountForNobody(string client)
        {
            // In both client modes, D's 500 credits its owner A (100 on the row) and D's own card,
            // and hits on teammate B count for nobody. With IncludeMinions false, D's next 500
            // leaves the row at 100 while D's card climbs to 200.
            var run = new HostRun(Cast + "client " + client + "\nstage\nhit D E 500\nhit A B 1000\nhit D B 1000\nwait 0.3\ndump\n"
                + "set \"3. DPS\" IncludeMinions false\nhit D E 500\nwait 0.3\ndump\n");
            Assert.Equal(new[] { "100 | 0 DPS, 100 DPS", "100 | 0 DPS, 200 DPS" }, run.Dumps.Select(d => Row(d) + " | " + Cards(d)));
        }

        [Fact]
        public void NumbersFallToZeroAfterTheWindowWhenDisabledAndAtRunEnd()
        {
            var run = new HostRun("player A\nenemy E\nstage\nhit A E 100000000\nwait 0.3\ndump\nwait 0.7\n"
                // beside 1e8 a float sum would lose the 3s; once 1e8 and one 3 leave the window the
                // 3 still queued shows: 0.6, "1"
                + "hit A E 3\nwait 1\nhit A E 3\nwait 4.5\ndump\n"
                // once the window is empty the sum restarts from 0
                + "wait 1\nhit A E 10\nwait 0.3\ndump\n"
                + "set \"3. DPS\" Enabled false\nframe\nset \"3. DPS\" Enabled true\nwait 0.3\ndump\n"
                + "hit A E 10\nwait 0.3\ndump\nrunend\nwait 0.3\ndump\n");
            // 20.0M is 1e8 / 5. Later, 3 / 5 = 0.6 shows as 1 and 10 / 5 as 2, while disabling and
            // re-enabling, or the run's end, clears the row to 0.
            Assert.Equal(new[] { "20.0M", "1", "2", "0", "2", "0" }, run.Dumps.Select(Row));
        }

        [Fact]
        public void OverheadLabelScalesWithDistanceAndHides()
        {
            var d = new HostRun("player A\nplayer B\nplayer N\nplayer G\nenemy E\nstage\n"
                + "pos A 0 0 20\npos B 0 0 30\npos N 0 0 5\npos G 0 0 200\nhit B E 6172835\nframe\ndump\n"
                + "dead B\npos N 0 0 -10\nset \"3. DPS\" OverheadMaxDistance 100\nframe\ndump\n"
                + "set \"3. DPS\" OverheadExtraHeight 2\npos N 0 0 30\nframe\ndump\n").Dumps;
            // A gets no label of its own. At 30, 5 and 200 units the others scale 1, 1.1 and 0.6,
            // and 6172835 / 5 shows as 1.2M.
            Assert.Null(Over(d[0], "A"));
            Assert.Equal("Dps_B | pos (0, 81.06) size (160, 26) scale 1 | text \"1.2M DPS\"", Over(d[0], "B"));
            Assert.Equal("Dps_N | pos (0, 486.36) size (160, 26) scale 1.1 | text \"0 DPS\"", Over(d[0], "N"));
            Assert.Equal("Dps_G | pos (0, 12.16) size (160, 26) scale 0.6 | text \"0 DPS\"", Over(d[0], "G"));
            // dead, behind the camera, past the max distance
            foreach (string n in new[] { "B", "N", "G" }) Assert.StartsWith("Dps_" + n + " (inactive) |", Over(d[1], n));
            // With OverheadExtraHeight 2, N back at 30 units stands at 143.41 and scales 0.99.
            Assert.Equal("Dps_N | pos (0, 143.41) size (160, 26) scale 0.99 | text \"0 DPS\"", Over(d[2], "N"));
        }

        [Fact]
        public void FriendDpsModeSwitchesTheDisplaysLive()
        {
            string s = "player A\nplayer B\nenemy E\nstage\npos B 0 0 30\nhit B E 1000\n";
            foreach (string set in new[] { "FriendDps Off", "FriendDps AllyCards", "FriendDps Overhead", "Enabled false" })
                s += "wait 0.3\nset \"3. DPS\" " + set + "\nwait 0.3\ndump\n";
            // Each mode is set live after the hit, and the dump 0.3 s later shows which displays
            // are up.
            var shown = new HostRun(s).Dumps.Select(d => Cards(d) + " | " + (Over(d, "B").Contains("inactive") ? "-" : "overhead"));
            Assert.Equal(new[] { "- | -", "200 DPS | -", "- | overhead", "- | -" }, shown);
        }
    }

    [Collection("in-process")]
    public class DpsPruneTests
    {
        /// <summary>
        /// Reads a static dictionary field of DpsTracker by reflection.
        /// </summary>
        static IDictionary Map(string name) => (IDictionary)AccessTools.Field(AccessTools.TypeByName("RarityHUD.DpsTracker"), name).GetValue(null);

        [Fact]
        public void StagePrunesMastersDestroyedBeforeIt()
        {
            var game = InProcess.Game;
            foreach (string l in new[] { "client off", "player PruneP", "ally PruneD PruneP", "enemy PruneE", "stage", "hit PruneP PruneE 100", "hit PruneD PruneE 100" })
                game.Execute(l);
            var p = RoR2.CharacterMaster.readOnlyInstancesList.Single(m => m.name == "PruneP");
            var drone = RoR2.CharacterMaster.readOnlyInstancesList.Single(m => m.name == "PruneD");
            Assert.True(Map("ownWindows").Contains(drone));

            foreach (string l in new[] { "dead PruneD", "frame", "stage", "frame" }) game.Execute(l);
            // The drone's bool conversion reports it destroyed by now.
            Assert.False(drone);
            foreach (string name in new[] { "windows", "ownWindows" })
                Assert.DoesNotContain(Map(name).Keys.Cast<UnityEngine.Object>(), k => !k);
            Assert.True(Map("ownWindows").Contains(p) && Map("windows").Contains(p));
        }
    }
}
