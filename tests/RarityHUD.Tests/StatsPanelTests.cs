/*
 * Tests for the stats panel: each test scripts a game session through HostRun, collects text dumps
 * of the HUD tree, and compares the texts, change markers and placement that regexes pull out of
 * them. Shown reads label texts from the panel node onward, and Marks reads each change marker's
 * text and colour. The in-process class shares one loaded game with other tests in its collection
 * and reads dumps from captured console output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using Xunit;

namespace RarityHUD.Tests;

public class StatsPanelTests
{
    /// <summary>
    /// The section name is quoted because it contains spaces, and the trailing space lets a key and
    /// value be appended directly.
    /// </summary>
    private const string Set = "set \"2. Stats Panel\" ";

    /// <summary>
    /// Slicing from the panel node skips texts of the HUD drawn before it, so only the panel's own
    /// labels are joined.
    /// </summary>
    private static string Shown(string dump) => string.Join("; ",
        Regex.Matches(dump[dump.IndexOf("RarityHUD_StatsPanel")..], "text \"(.+?)\" font").Select(m => m.Groups[1].Value));

    /// <summary>
    /// Each match pairs a Delta label's text with the colour that follows it on the same dump line,
    /// for example "+6.0 #73FF73FF".
    /// </summary>
    internal static string Marks(string dump) => string.Join("; ",
        Regex.Matches(dump, "Delta \\| text \"(.+?)\".*color (#\\w+)").Select(m => m.Result("$1 $2")));

    [Fact]
    public void ShowsViewedPlayersStatsInObjectivePanel()
    {
        string dump = new HostRun("player A\nstat A maxJumpCount 2\nstage\nwait 0.3\ndump\n").Dumps[0];
        // The panel sits three levels under the strip container inside the objective panel and is
        // visible at alpha 0.9.
        Assert.EndsWith("StatsPanel | group alpha 0.9", HostRun.Node(dump, "StripContainer", 3));
        Assert.Equal("DPS · 5s; 0; OFFENSE; Damage; 12.0; Atk Speed; 1.00x; Crit; 1%; SURVIVAL & MOBILITY; Armor; 20 (17% reduction); "
            + "Regen; 1.0 HP/s; Move Speed; 7.0 m/s; Jumps left; 2 of 2", Shown(dump));
    }

    /// <summary>Changes add up while shown (to nothing: gone), fade, go, restart.</summary>
    [Fact]
    public void ChangesAddUpWhileShownThenFade()
    {
        // Damage 12 to 18 gives +6.0, and 20 gives +8.0 because changes add up while the marker is
        // shown. Crit going 5 and then back to 1 cancels out, so its marker is gone. After 2 s
        // only the alpha digits drop to 62. By 0.5 s later the markers have ended, and a new
        // change starts again from +1.0.
        Assert.Equal(new[] { "+6.0 #73FF73FF; +4% #73FF73FF", "+8.0 #73FF73FF; -10 #FF6666FF", "+8.0 #73FF7362; -10 #FF666662", "", "+1.0 #73FF73FF" },
            new HostRun("player A\nstage\nwait 0.3\nstat A damage 18\nstat A crit 5\nwait 0.2\ndump\nstat A damage 20\n"
            + "stat A crit 1\nstat A armor 10\nwait 0.2\ndump\nwait 2\ndump\nwait 0.5\ndump\nstat A damage 21\nwait 0.2\ndump\n").Dumps.Select(Marks));
    }

    /// <summary>DPS leads only when first, goes when off; labels repeat; bad names, colours skipped; ValueColor live.</summary>
    [Fact]
    public void RowsFollowLinesWithGroupLabelsAndDpsLeadOnlyFirst()
    {
        var run = new HostRun("player A\nstage\nwait 0.3\ndump\nset \"3. DPS\" Enabled false\nwait 0.2\ndump\n" + Set + "ValueColor \"#00ff00\"\nwait 0.2\ndump\n",
            "[2. Stats Panel]\nLines = Damage,Armor,Bogus,Crit,DPS,Luck\nColorByType = false\nValueColor = nonsense\n");
        // The unknown name is reported and skipped, and the rows after it still appear in order.
        Assert.Contains("[Warning:RarityHUD] Stats: unknown stat 'Bogus' ignored.", run.Output);
        // OFFENSE is shown again because Crit follows Armor, which sits under a different group.
        string rows = "OFFENSE; Damage; 12.0; SURVIVAL & MOBILITY; Armor; 20 (17% reduction); OFFENSE; Crit; 1%; ";
        Assert.Equal(rows + "DPS; 0; RUN; Luck; 0", Shown(run.Dumps[0]));
        Assert.DoesNotContain(" Divider |", run.Dumps[0]);
        // The invalid ValueColor falls back to one colour, which appears on all five values.
        Assert.Equal(5, Regex.Matches(run.Dumps[0], "#FF6B6BFF").Count);
        // Turning DPS off drops its row and leaves the rest unchanged.
        Assert.Equal(rows + "RUN; Luck; 0", Shown(run.Dumps[1]));
        // With DPS gone only four values remain, and the new colour is printed as uppercase RGBA.
        Assert.Equal(4, Regex.Matches(run.Dumps[2], "#00FF00FF").Count);
    }

    /// <summary>Classic's texts win over ShortNames off; Compact has no labels; both live.</summary>
    [Fact]
    public void ClassicAndCompactStylesSwitchLive()
    {
        string[] d = new HostRun("player A\nstat A armor -50\nstage\nwait 0.3\n" + Set + "ShortNames false\n" + Set + "Style Classic\nwait 0.2\ndump\n"
            + Set + "Style Compact\nwait 0.2\ndump\n").Dumps;
        // Classic keeps its own short texts even with ShortNames off, and its top divider stays
        // inactive.
        Assert.Equal("Stats; DPS:; 0; Damage:; 12.0; Attack Speed:; 1.00x; Crit Chance:; 1%; Armor:; -50 | -33%; Regen:; 1.0/s; Speed:; 7.0; Jumps:; 1/1", Shown(d[0]));
        Assert.Contains("TopDivider (inactive)", d[0]);
        Assert.Equal("DPS; 0; Damage; 12.0; Attack Speed; 1.00x; Crit Chance; 1%; Armor; -50 (33% more damage); "
            + "Regen; 1.0 HP/s; Move Speed; 7.0 m/s; Jumps Left; 1 of 1", Shown(d[1]));
        Assert.Contains("TopDivider |", d[1]);
    }

    /// <summary>From max(ShortenFrom, 1000), carrying to the next unit, negatives too.</summary>
    [Fact]
    public void BigNumbersShortenFromThreshold()
    {
        // ShortenFrom 5000 leaves 4999 unshortened. 999600 rounds up to 1000.0k, which carries
        // over to 1.0M. The delta 999600-4999 is shown as +995k, and armor -12280, a change of
        // -12300, is shown as -12.3k. With ShortenFrom set to 500, the threshold stays at 1000, so
        // 999.5 prints in full.
        var run = new HostRun("player A\nstat A damage 4999\nstage\nwait 0.3\ndump\nstat A damage 999600\nstat A armor -12280\nwait 0.2\ndump\n"
            + Set + "ShortenFrom 500\nstat A damage 999.5\nwait 3\ndump\n", "[2. Stats Panel]\nLines = Damage,Armor\nShortenFrom = 5000\nStyle = Compact\n[3. DPS]\nEnabled = false\n");
        Assert.Equal(new[] { "Damage; 4999.0; Armor; 20 (17% reduction)", "Damage; 1.0M; +995k; Armor; -12.3k (99% more damage); -12.3k",
            "Damage; 999.5; Armor; -12.3k (99% more damage)" }, run.Dumps.Select(Shown));
    }

    /// <summary>Hidden (in the objective panel: collapsed) with no body, by F7, when off.</summary>
    [Fact]
    public void HiddenWithoutBodyByToggleKeyAndWhenDisabled()
    {
        string[] d = new HostRun("stage\nwait 0.2\ndump\nplayer A\nstage\nwait 0.2\nkey F7\nframe\ndump\nkey F7\nframe\ndump\n" + Set + "Enabled false\nframe\ndump\n").Dumps;
        // The capture joins the panel alpha with whatever follows the Header node, so "(inactive)"
        // shows a hidden header. The four dumps are: no player body, F7 off, F7 on, and disabled.
        Assert.Equal(new[] { "0 (inactive)", "0 (inactive)", "0.9", "0 (inactive)" }, d.Select(x => Regex.Match(x, "alpha ([\\d.]+)\n +Header(.*)").Result("$1$2")));
    }

    /// <summary>InsideObjectives off: its own list under the main container, placed live.</summary>
    [Fact]
    public void OwnListAtTheSideWithScaleAndOpacity()
    {
        var run = new HostRun("player A\nstage\nwait 0.2\ndump\n" + Set + "Side Left\nkey F7\nframe\ndump\n",
            "[2. Stats Panel]\nInsideObjectives = false\nSide = Right\nVerticalPosition = 0.3\nEdgePadding = 40\nScale = 1.5\nOpacity = 0.5\n");
        // Right anchors at x=1 with a 40 px inset from the edge, and Left mirrors that. F7 hides
        // the list, which drops its alpha to 0.
        Assert.Equal(new[] { "(-40, 0) size (270, 100) anchor (1, 0.3) scale 1.5 | StatsPanel | group alpha 0.5", "(40, 0) size (270, 100) anchor (0, 0.3) scale 1.5 | StatsPanel | group alpha 0" },
            run.Dumps.Select(d => Regex.Match(d, "\n    RarityHUD_StatsPanel \\| pos (.*)\n      Header\n").Groups[1].Value));
    }
}

[Collection("in-process")]
public class StatsPanelInProcessTests
{
    /// <summary>A new viewed body (spectating) shows its values, no marker.</summary>
    [Fact]
    public void NewViewedBodyShowsItsValuesWithoutMarker()
    {
        // Dumps go to the console, so it is redirected in order to read them back.
        var log = new StringWriter(); Console.SetOut(log);
        var game = InProcess.Game;
        // This targets the last master with that name, so the HUD views that player's body.
        void View(string name) => RoR2.UI.HUD.readOnlyInstanceList.Single().targetMaster = CharacterMaster.readOnlyInstancesList.Last(m => m.name == name);
        foreach (string l in new[] { "player Ann", "player Bo", "stat Bo damage 30", "stage" }) game.Execute(l);
        View("Ann");
        foreach (string l in new[] { "wait 0.3", "stat Ann damage 18", "wait 0.2", "dump" }) game.Execute(l);
        View("Bo");
        game.Execute("frame");
        game.Execute("dump");
        // Each dump begins with a HUDSimple line, and Skip(1) drops the output written before the
        // first dump.
        string[] d = Regex.Split(log.ToString(), "(?m)^(?=HUDSimple)");
        // Switching to Bo shows his 30 without a marker, even though his damage changed before
        // viewing.
        Assert.Equal(new[] { "18.0 +6.0 #73FF73FF", "30.0 " }, d.Skip(1).Select(x => HostRun.Text(x, "Stat_Damage", "Value") + " " + StatsPanelTests.Marks(x)));
    }
}
