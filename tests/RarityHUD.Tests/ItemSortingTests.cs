using System.IO;
using HarmonyLib;
using RoR2;
using Xunit;

namespace RarityHUD.Tests;

public class ItemSortingTests
{
    private const string Set = "set \"1. Item Sorting\" ";

    [Fact]
    public void ItemBarShowsItemsByTierInPickupOrderWithinTier()
    {
        var run = new HostRun("player A\nstage\nitems Spring:Tier1:5 Blade:Tier3 Lens:Tier1 Crown:Boss Boots:Tier2\n");
        Assert.Contains("item bar: Spring x5, Lens, Boots, Blade, Crown\n", run.Output);
    }

    /// <summary>Listed tiers first (the first of a repeated name counts), then unlisted ones by
    /// tier, not by pickup; Reverse flips only the listed ones; every change applies at once.</summary>
    [Fact]
    public void TierOrderSkipsUnknownAndRepeatedNamesAndReverseKeepsUnlistedLast()
    {
        const string items = "items Moon:Lunar Spring:Tier1:5 Blade:Tier3 Crown:Boss Lens:Tier1 Boots:Tier2\n";
        var run = new HostRun("player A\nstage\n" + Set + "TierOrder \"Tier1,Bogus;tier3 TIER1\"\n" + items
            + Set + "Reverse true\n" + items + Set + "Enabled false\n" + items);
        Assert.Contains("[Warning:RarityHUD] TierOrder: unknown or duplicate tier 'Bogus' ignored.\n"
            + "[Warning:RarityHUD] TierOrder: unknown or duplicate tier 'TIER1' ignored.\n"
            + "item bar: Spring x5, Lens, Blade, Boots, Crown, Moon\n", run.Output);
        Assert.Contains("item bar: Blade, Spring x5, Lens, Boots, Crown, Moon\n", run.Output);
        Assert.Contains("item bar: Moon, Spring x5, Blade, Crown, Lens, Boots\n", run.Output);
    }

    [Fact]
    public void StackCountDescendingOrdersWithinTierAndTiesKeepPickupOrder()
    {
        var run = new HostRun("player A\nstage\n" + Set + "WithinTier StackCountDescending\n"
            + "items Spring:Tier1:2 Blade:Tier3:9 Lens:Tier1:3 Crown:Boss Boots:Tier1:3\n");
        Assert.Contains("item bar: Lens x3, Boots x3, Spring x2, Blade x9, Crown\n", run.Output);
    }
}

[Collection("in-process")]
public class ItemSortingInProcessTests
{
    /// <summary>An index with no definition (None, or one past the catalog and its stack array)
    /// sorts after every listed tier, in pickup order, instead of failing the sort.</summary>
    [Fact]
    public void ItemsWithoutDefinitionGoAfterListedTiers()
    {
        InProcess.Game.Execute("set \"1. Item Sorting\" WithinTier StackCountDescending");
        ItemIndex lens = ItemCatalog.Define("Lens", ItemTier.Tier1), blade = ItemCatalog.Define("Blade", ItemTier.Tier3), far = (ItemIndex)9999;
        var order = new[] { ItemIndex.None, blade, far, lens };
        AccessTools.Method("RarityHUD.ItemSorter:Sort").Invoke(null, new object[] { order, 4, new int[ItemCatalog.itemCount] });
        Assert.Equal(new[] { lens, blade, ItemIndex.None, far }, order);
    }
}
