/*
 * Checks loading and setup. The first run writes the full config, and a second run reading the
 * same folder clamps an out-of-range value and writes it back. Each HUD gets its four features
 * once, and a feature whose setup throws is retried three times, then left out while the others
 * still attach.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace RarityHUD.Tests
{
    [Collection("in-process")]
    public class LoadingTests
    {
        [Fact]
        public void LoadWritesEveryEntryAndReadsEditsBackClamped()
        {
            var first = new HostRun("");
            Assert.Contains("[Info   :RarityHUD] RarityHUD 1.0.0 loaded.", first.Output);
            string cfg = File.ReadAllText(first.ConfigPath);
            foreach (string section in new[] { "1. Item Sorting", "2. Stats Panel", "3. DPS", "4. Chat" })
                Assert.Contains("[" + section + "]", cfg);
            // 46 entries in all, each a line of the form name = value.
            Assert.Equal(46, Regex.Matches(cfg, "(?m)^\\w+ = ").Count);
            Assert.Contains("# Acceptable value range: From 0.5 to 2\nBossBubbleSize = 1\n", cfg);

            File.WriteAllText(first.ConfigPath, cfg.Replace("BossBubbleSize = 1", "BossBubbleSize = 5").Replace("Reverse = false", "Reverse = true"));
            // Sharing the first run's folder makes this run read the edited file. With Reverse
            // true the bar lists Blade before Lens, and 5 comes back as the range's top, 2.
            var second = new HostRun("player A\nstage\nitems Lens:Tier1 Blade:Tier3\n", folder: first.Folder);
            Assert.Contains("item bar: Blade, Lens", second.Output);
            Assert.Contains("BossBubbleSize = 2\n", File.ReadAllText(first.ConfigPath));
        }

        [Fact]
        public void EachHudGetsItsFourFeaturesOnce()
        {
            var run = new HostRun("player A\nstage\nwait 3\ndump\nstage\nwait 2\ndump\n");
            // Two stages give two attach messages, and each dump holds each feature root exactly
            // once.
            Assert.Equal(2, Regex.Matches(run.Output, "Attached to HUD 'HUDSimple\\(Clone\\)': Stats, Friend DPS, Chat hider, Boss bubbles").Count);
            Assert.Equal(2, run.Dumps.Length);
            foreach (string dump in run.Dumps)
                foreach (string name in new[] { "RarityHUD_StatsPanel", "RarityHUD_DpsOverlay", "RarityHUD_ChatHider", "RarityHUD_BossBubbles" })
                    Assert.Single(Regex.Matches(dump, "(?m)^ +" + name + " "));
        }

        private static void Throw() => throw new InvalidOperationException("boom");

        /// <summary>Runs in this process, so that a Harmony patch of the test's own can make one feature throw.</summary>
        [Fact]
        public void ThrowingFeatureIsRetriedThriceThenGivenUp()
        {
            var log = new StringWriter();
            // Captures the in-process game's log, which the assertions below read.
            Console.SetOut(log);
            var game = InProcess.Game;
            var harmony = new Harmony("tests");
            // The postfix makes ChatHider.Attach throw every time it runs.
            harmony.Patch(AccessTools.Method("RarityHUD.ChatHider:Attach"), postfix: new HarmonyMethod(typeof(LoadingTests), nameof(Throw)));
            foreach (string line in new[] { "player A", "stage", "wait 5" }) game.Execute(line);
            // Unpatched before asserting, so later in-process tests get the real Attach.
            harmony.UnpatchAll("tests");

            string output = log.ToString();
            Assert.Equal(3, Regex.Matches(output, "\\[Chat hider\\] setup failed").Count);
            Assert.Contains("(attempt 3/3, giving up on this HUD)", output);
            Assert.Contains("Attached to HUD 'HUDSimple(Clone)': Stats, Friend DPS, Boss bubbles", output);
            var names = RoR2.UI.HUD.readOnlyInstanceList.Single().GetComponentsInChildren<UnityEngine.Transform>(true).Select(t => t.name).ToList();
            // The feature that was given up leaves no root behind, and the stats panel appears
            // only once.
            Assert.DoesNotContain("RarityHUD_ChatHider", names);
            Assert.Single(names, "RarityHUD_StatsPanel");
        }
    }
}
