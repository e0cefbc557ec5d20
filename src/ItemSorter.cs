using System;
using System.Collections.Generic;
using RoR2;

namespace RarityHUD
{
    // inventory order by tier rank, then optionally by stack count, equal
    // keys keep the incoming order
    internal static class ItemSorter
    {
        static readonly Dictionary<ItemTier, int> tierRank = new Dictionary<ItemTier, int>();

        public static void Init()
        {
            RebuildRanks();
            Plugin.TierOrder.SettingChanged += (_, __) => RebuildRanks();
            Plugin.SortReverse.SettingChanged += (_, __) => RebuildRanks();
        }

        static void RebuildRanks()
        {
            tierRank.Clear();
            // names split on comma, semicolon or space, unknown or repeated
            // names are logged and skipped
            var parts = Plugin.TierOrder.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // ranks follow the listed order from 0, so "Tier3, Tier2" gives Tier3 rank 0 and Tier2
            // rank 1.
            int r = 0;
            foreach (var p in parts)
            {
                // tier names match case-insensitively, and the first occurrence keeps its rank.
                if (Enum.TryParse<ItemTier>(p.Trim(), true, out var t) && !tierRank.ContainsKey(t)) tierRank[t] = r++;
                else Plugin.Log.LogWarning("TierOrder: unknown or duplicate tier '" + p + "' ignored.");
            }
        }

        /// <summary>
        /// far above any listed rank, so unlisted tiers follow listed ones, ordered by enum value.
        /// </summary>
        const int UnlistedRank = 10000;

        static int Rank(ItemIndex idx)
        {
            var d = ItemCatalog.GetItemDef(idx);
            // items without a definition sort with UnlistedRank + 1.
            if (d == null) return UnlistedRank + 1;
            // when reversed, ranks 0, 1, 2 become 0, -1, -2, so the last listed tier comes first
            // and listed tiers still precede unlisted ones.
            int r = tierRank.TryGetValue(d.tier, out var listed) ? listed : UnlistedRank + (int)d.tier;
            // only explicitly listed tiers flip, an unlisted tier ordered by
            // its enum value keeps its usual position
            if (Plugin.SortReverse.Value && r < UnlistedRank) r = -r;
            return r;
        }

        // tier rank first, then stack count when configured
        static int Compare(ItemIndex a, ItemIndex b, int[] stacks)
        {
            int c = Rank(a).CompareTo(Rank(b));
            if (c != 0) return c;
            if (Plugin.WithinTier.Value == Plugin.WithinTierMode.StackCountDescending && stacks != null)
            {
                // an index outside the stacks array counts as a stack of 0.
                int sa = (a >= 0 && (int)a < stacks.Length) ? stacks[(int)a] : 0;
                int sb = (b >= 0 && (int)b < stacks.Length) ? stacks[(int)b] : 0;
                // b compared to a gives descending counts.
                return sb.CompareTo(sa);
            }
            return 0; // insertion sort keeps the incoming order within equal keys
        }

        // insertion sort, stable and allocation free over the small buffer
        public static void Sort(ItemIndex[] order, int count, int[] stacks)
        {
            if (order == null || count < 2) return;
            // count is clamped to the array length.
            if (count > order.Length) count = order.Length;
            for (int i = 1; i < count; i++)
            {
                ItemIndex key = order[i];
                int j = i - 1;
                // the strict greater-than leaves equal items in place, which is what keeps the
                // sort stable.
                while (j >= 0 && Compare(order[j], key, stacks) > 0) { order[j + 1] = order[j]; j--; }
                order[j + 1] = key;
            }
        }
    }
}
