/*
 * Adds a BepInEx plugin that reorders the HUD's item bar, shows a stats and DPS readout, and turns
 * NPC chat lines into speech bubbles. Awake binds every setting into static ConfigEntry fields,
 * then initialises ItemSorter and DpsTracker, and applies the Harmony patches last. The patches
 * and the helper classes share their state through those static entries and through Log. HUDs
 * reach Attacher.AttachAll two ways: right after each HUD's Awake, and again through a
 * once-per-second poll in Update. Item arrays are sorted in place just before the inventory
 * display redraws. NPC lines are offered to BossBubbles and kept out of the chat box only when a
 * bubble was shown and hiding is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace RarityHUD
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is also the Harmony instance id used in Awake, and BepInEx names the plugin's .cfg
        /// file after it, so changing it starts a fresh config file.
        /// </summary>
        public const string Guid = "RarityHUD";
        public const string Name = "RarityHUD";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both are assigned first thing in Awake, so everything later in Awake and every patch can
        /// log through Log.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        // ---- Config: item sorting ----
        internal static ConfigEntry<bool> SortEnabled;
        /// <summary>
        /// Stored as the raw comma-separated text from the config, tier names as typed.
        /// </summary>
        internal static ConfigEntry<string> TierOrder;
        internal static ConfigEntry<bool> SortReverse;
        /// <summary>
        /// Picks how items within the same tier are ordered; the config file stores the enum
        /// member's name.
        /// </summary>
        internal static ConfigEntry<WithinTierMode> WithinTier;

        // ---- Config: stats panel ----
        internal static ConfigEntry<bool> StatsEnabled;
        internal static ConfigEntry<ScreenSide> StatsSide;
        internal static ConfigEntry<float> StatsVertical;
        internal static ConfigEntry<float> StatsPadding;
        internal static ConfigEntry<float> StatsScale;
        internal static ConfigEntry<float> StatsOpacity;
        internal static ConfigEntry<string> StatsList;
        internal static ConfigEntry<string> StatsTitle;
        internal static ConfigEntry<PanelStyle> StatsPanelStyle;
        internal static ConfigEntry<string> StatsValueColor;
        internal static ConfigEntry<bool> ShowDeltas;
        internal static ConfigEntry<float> DeltaDuration;
        /// <summary>
        /// KeyboardShortcut entries hold a main key plus optional modifiers; both the stats and
        /// chat toggles use this type.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> ShortenNumbers;
        internal static ConfigEntry<float> ShortenThreshold;

        // ---- Config: DPS ----
        internal static ConfigEntry<bool> DpsEnabled;
        /// <summary>
        /// Bound with a 0.5–60 second range, so values outside it are clamped when the config is
        /// read.
        /// </summary>
        internal static ConfigEntry<float> DpsWindow;
        internal static ConfigEntry<bool> DpsIncludeMinions;

        // ---- Config: stats panel ----
        internal static ConfigEntry<bool> StatsInObjectives;
        internal static ConfigEntry<bool> StatsShortNames;

        // ---- Config: chat ----
        internal static ConfigEntry<bool> ChatHiddenByDefault;
        internal static ConfigEntry<KeyboardShortcut> ChatToggleKey;
        internal static ConfigEntry<float> ChatDoublePressWindow;
        internal static ConfigEntry<bool> BossBubblesEnabled;
        internal static ConfigEntry<bool> BossHideFromChat;
        internal static ConfigEntry<float> BossBubbleScale;
        internal static ConfigEntry<float> BossBubbleSeconds;
        internal static ConfigEntry<float> BossBubbleOpacity;
        internal static ConfigEntry<bool> BossBubbleBlur;
        internal static ConfigEntry<int> BossBubbleBlurStrength;
        internal static ConfigEntry<bool> BubbleBlurFlip;
        internal static ConfigEntry<string> BubbleAccentColor;
        internal static ConfigEntry<bool> BossNameEffects;
        internal static ConfigEntry<BubblePlacement> BossBubblePlacement;

        /// <summary>
        /// Chosen by the BossBubblePlacement entry; the config stores the member name, so renaming
        /// a member resets users to the default.
        /// </summary>
        public enum BubblePlacement
        {
            BetweenHealthAndSkills,
            AboveSpeaker
        }

        /// <summary>
        /// These entries sit outside the grouped headers, but the section each one lands in is set
        /// by its Bind call in Awake, not by where it is declared.
        /// </summary>
        internal static ConfigEntry<bool> StatsColorByType;
        internal static ConfigEntry<float> StatsTextScale;
        internal static ConfigEntry<FriendDpsMode> FriendDps;
        internal static ConfigEntry<float> DpsOverheadHeight;
        internal static ConfigEntry<float> DpsOverheadMaxDistance;
        internal static ConfigEntry<float> TextEffectSpeed;
        // ---- Config: boss name fonts ----
        internal static ConfigEntry<string> RobotFont;
        internal static ConfigEntry<string> FancyFont;

        /// <summary>
        /// Per its config description, Both means the AllyCards and Overhead displays together.
        /// </summary>
        public enum FriendDpsMode
        {
            Off,
            AllyCards,
            Overhead,
            Both
        }

        /// <summary>
        /// Config text stores these names, so renaming or removing a member sends existing configs
        /// back to Grouped.
        /// </summary>
        public enum PanelStyle
        {
            Grouped,
            Compact,
            Inline,
            Classic
        }

        public enum ScreenSide
        {
            Left,
            Right
        }

        /// <summary>
        /// AcquisitionOrder keeps the order items were picked up; StackCountDescending puts bigger
        /// stacks first inside a tier.
        /// </summary>
        public enum WithinTierMode
        {
            AcquisitionOrder,
            StackCountDescending
        }

        /// <summary>
        /// Seconds left until the next HUD poll; it starts at 0, so the very first Update already
        /// checks.
        /// </summary>
        private float hudCheckTimer;

        /// <summary>
        /// All binds run before Init and PatchAll, so no patched method or helper can read a
        /// ConfigEntry that is still null.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Bind order doesn't matter; the numeric prefixes on section names keep the sections
            // in a fixed order when sorted by name.
            ChatHiddenByDefault = Config.Bind("4. Chat", "HiddenByDefault", true, "Keep the chat box hidden until you double-press the toggle key. It always shows while you're typing.");
            ChatToggleKey = Config.Bind("4. Chat", "ToggleKey", new KeyboardShortcut(KeyCode.Return), "Double-press this key to show/hide the chat box.");
            ChatDoublePressWindow = Config.Bind("4. Chat", "DoublePressSeconds", 0.35f, "Max time between the two presses of a double-press.");
            BossBubblesEnabled = Config.Bind("4. Chat", "BossSpeechBubbles", true, "Show what bosses and other NPCs say in big speech bubbles above them.");
            BossHideFromChat = Config.Bind("4. Chat", "BossLinesOnlyInBubbles", true, "Don't also put boss/NPC lines in the chat box (only when a bubble was shown).");
            // AcceptableValueRange clamps out-of-range file values into 0.5–2 rather than
            // rejecting them.
            BossBubbleScale = Config.Bind("4. Chat", "BossBubbleSize", 1.0f, new ConfigDescription("Size of the boss speech bubbles.", new AcceptableValueRange<float>(0.5f, 2f)));
            BossBubbleOpacity = Config.Bind("4. Chat", "BossBubbleFrost", 0.45f, new ConfigDescription("Frost strength of boss speech bubbles. 0 = fully see-through.", new AcceptableValueRange<float>(0f, 1f)));
            BossBubbleBlur = Config.Bind("4. Chat", "BubbleBackdropBlur", true, "Blur the game world behind boss speech bubbles. Off = frosted panel only.");
            BubbleAccentColor = Config.Bind("4. Chat", "BossBubbleColor", "#a3a3a3", "Border and tint colour of boss speech bubbles, as hex (default transparent grey).");
            BubbleBlurFlip = Config.Bind("4. Chat", "BubbleBlurFlipVertical", false, "Turn on if the blurred backdrop inside bubbles looks upside down.");
            // Integer range 1–5; a value like 9 in the file becomes 5.
            BossBubbleBlurStrength = Config.Bind("4. Chat", "BubbleBlurStrength", 3, new ConfigDescription("How blurry the backdrop is (1 = light, 5 = very soft).", new AcceptableValueRange<int>(1, 5)));
            BossBubblePlacement = Config.Bind("4. Chat", "BossBubblePlacement", BubblePlacement.BetweenHealthAndSkills, "Where boss speech bubbles appear: in the free space between the health bar and the skills, or above the speaker.");
            BossNameEffects = Config.Bind("4. Chat", "BossNameEffects", true, "Animated names in boss bubbles: Mithrix shakes, False Son waves and pulses, Alloy Hunter and Solus Heart glitch, others wave.");
            BossBubbleSeconds = Config.Bind("4. Chat", "BossBubbleSeconds", 3.0f, "Base time a bubble stays up (longer lines stay longer).");
            SortEnabled = Config.Bind("1. Item Sorting", "Enabled", true, "Sort the item bar (and scoreboard / run report) by rarity.");
            // The default names every tier the game defines, in display order; a tier missing from
            // this list goes to the end.
            TierOrder = Config.Bind("1. Item Sorting", "TierOrder",
                "Tier1,Tier2,Tier3,Boss,Lunar,VoidTier1,VoidTier2,VoidTier3,VoidBoss,FoodTier,Cursed,Page,Hex,NoTier",
                "Comma-separated tier order, first = leftmost. Tier1=white, Tier2=green, Tier3=red, Boss=yellow. " +
                "Tiers not listed (including modded tiers) go at the end.");
            SortReverse = Config.Bind("1. Item Sorting", "Reverse", false, "Reverse the tier order (e.g. reds first).");
            WithinTier = Config.Bind("1. Item Sorting", "WithinTier", WithinTierMode.AcquisitionOrder, "How items of the same tier are ordered.");

            StatsEnabled = Config.Bind("2. Stats Panel", "Enabled", true, "Show the stats list.");
            StatsSide = Config.Bind("2. Stats Panel", "Side", ScreenSide.Left, "Which side of the screen the panel sits on.");
            // Clamped to 0–1, so the panel's centre can't be set off-screen vertically.
            StatsVertical = Config.Bind("2. Stats Panel", "VerticalPosition", 0.58f,
                new ConfigDescription("0 = bottom of screen, 1 = top. Panel is centred on this point.", new AcceptableValueRange<float>(0f, 1f)));
            StatsPadding = Config.Bind("2. Stats Panel", "EdgePadding", 24f, "Distance from the screen edge, in HUD pixels.");
            StatsScale = Config.Bind("2. Stats Panel", "Scale", 1f, new ConfigDescription("Panel size multiplier.", new AcceptableValueRange<float>(0.5f, 3f)));
            StatsOpacity = Config.Bind("2. Stats Panel", "Opacity", 0.9f, new ConfigDescription("Panel opacity.", new AcceptableValueRange<float>(0.1f, 1f)));
            StatsList = Config.Bind("2. Stats Panel", "Lines",
                "Damage,AttackSpeed,Crit,Armor,Regen,MoveSpeed,Jumps",
                "Comma-separated, top to bottom. Available: Damage, AttackSpeed, Crit, CritDamage, Bleed " +
                "(offense); Armor, MaxHealth, Shield, Regen, MoveSpeed, Jumps (survival & mobility); " +
                "Luck, Level, Kills, MountainShrines (run); DPS. DPS is added at the top automatically while DPS is enabled.");
            StatsPanelStyle = Config.Bind("2. Stats Panel", "Style", PanelStyle.Grouped,
                "Look of the stats panel. Grouped = big DPS row, small group labels (Offense, Survival & Mobility, Run), " +
                "values in a right-aligned column. Compact = same columns without group labels or the big DPS row. " +
                "Inline = \"Damage: 41.9\", value right after its name. Classic = a \"Stats\" header with short " +
                "\"Name: value\" lines (Armor: 20 | 17%, Jumps: 1/2).");
            StatsInObjectives = Config.Bind("2. Stats Panel", "InsideObjectives", true, "Show the stats inside the game's objective panel, under its own heading. Off = a separate list on the side of the screen.");
            StatsShortNames = Config.Bind("2. Stats Panel", "ShortNames", true, "Use short names (Atk Speed, Crit, Max HP...) to keep the list compact.");
            StatsTextScale = Config.Bind("2. Stats Panel", "TextSize", 0.8f, new ConfigDescription("Size of the stat lines relative to objective text.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            // The default is empty, which the description maps to a divider line or the Classic
            // "Stats" header.
            StatsTitle = Config.Bind("2. Stats Panel", "SectionTitle", "", "Optional header above the stats. Empty = a thin divider line instead (or \"Stats\" in the Classic style).");
            StatsColorByType = Config.Bind("2. Stats Panel", "ColorByType", true, "Colour values by type: gold = offense, blue = defense/utility, green = healing, red = counters, orange = DPS. Off = use ValueColor for all.");
            StatsValueColor = Config.Bind("2. Stats Panel", "ValueColor", "#ff6b6b", "Colour of the stat values (hex). Default matches the red highlight the objective text uses.");
            ShowDeltas = Config.Bind("2. Stats Panel", "ShowChanges", true, "Briefly show +/- next to a stat when it changes.");
            DeltaDuration = Config.Bind("2. Stats Panel", "ChangeDisplaySeconds", 2.5f, "How long the +/- change indicator stays visible.");
            ToggleKey = Config.Bind("2. Stats Panel", "ToggleKey", new KeyboardShortcut(KeyCode.F7), "Key to show/hide the stats panel in-game.");
            ShortenNumbers = Config.Bind("2. Stats Panel", "ShortenNumbers", true, "Shorten big numbers: 1234 -> 1.2k, 1500000 -> 1.5M. Applies to stats, +/- changes and DPS.");
            // The default of 1000 matches the example in ShortenNumbers, where 1234 becomes 1.2k.
            ShortenThreshold = Config.Bind("2. Stats Panel", "ShortenFrom", 1000f, "Numbers at or above this get shortened (minimum 1000).");

            DpsEnabled = Config.Bind("3. DPS", "Enabled", true, "Track and show DPS for you and other players.");
            DpsWindow = Config.Bind("3. DPS", "WindowSeconds", 5f, new ConfigDescription("DPS is averaged over this many seconds.", new AcceptableValueRange<float>(0.5f, 60f)));
            DpsIncludeMinions = Config.Bind("3. DPS", "IncludeMinions", true, "Count damage from drones, turrets and other minions towards their owner.");
            FriendDps = Config.Bind("3. DPS", "FriendDps", FriendDpsMode.Both, "Where teammates' DPS is shown: next to their ally cards on the left of the HUD, floating above their characters, both, or off.");
            DpsOverheadHeight = Config.Bind("3. DPS", "OverheadExtraHeight", 0f, "Extra height (metres) for the floating DPS label above teammates.");
            // 0 is the default and means no distance limit.
            DpsOverheadMaxDistance = Config.Bind("3. DPS", "OverheadMaxDistance", 0f, "Hide floating labels for teammates further than this (metres). 0 = no limit.");
            // Bound under "4. Chat" even though it is declared next to the DPS settings; the
            // string section name is what decides its place.
            TextEffectSpeed = Config.Bind("4. Chat", "TextEffectSpeed", 0.45f, new ConfigDescription("How fast the animated boss names move. 1 = original speed.", new AcceptableValueRange<float>(0.1f, 2f)));
            RobotFont = Config.Bind("4. Chat", "RobotFont", "", "Font used for {robot} text. Empty = pick a monospace font automatically. Available font names are listed in the BepInEx log.");
            FancyFont = Config.Bind("4. Chat", "FancyFont", "", "Font used for {fancy} text. Empty = pick automatically. Available font names are listed in the BepInEx log.");

            // Both are called after every Bind, so any config they read inside Init is already
            // bound.
            ItemSorter.Init();
            DpsTracker.Init();

            // Patches only the methods in Patches; it runs last because those patches dereference
            // the static ConfigEntry fields.
            new Harmony(Guid).PatchAll(typeof(Patches));
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        // The HUD is rebuilt on every stage load, so keep an eye out for new ones.
        // The check is cheap (once per second).
        private void Update()
        {
            // Unscaled time keeps the poll running while the game is paused or time scale is 0.
            hudCheckTimer -= Time.unscaledDeltaTime;
            if (hudCheckTimer > 0f)
            {
                return;
            }
            // The timer is reset rather than added to, so a long frame triggers a single check,
            // not a backlog.
            hudCheckTimer = 1f;
            // Exceptions stop here so one bad HUD can't throw out of Update; the next attempt
            // comes a second later.
            try
            {
                // Goes over every live HUD instance the game tracks, so the same HUD is passed
                // again each second.
                foreach (RoR2.UI.HUD hud in RoR2.UI.HUD.readOnlyInstanceList)
                {
                    Attacher.AttachAll(hud);
                }
            }
            catch (System.Exception e)
            {
                Attacher.ErrorOnce("HUD check", e);
            }
        }
    }

    [HarmonyPatch]
    internal static class Patches
    {
        /// <summary>
        /// The triple-underscore parameters are Harmony field injection: they receive the display's
        /// private itemOrder, itemOrderCount and itemStacks. Because arrays are references,
        /// ItemSorter.Sort reorders them in place, and UpdateDisplay then draws the sorted order.
        /// Only the first itemOrderCount entries are meaningful.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoR2.UI.ItemInventoryDisplay), "UpdateDisplay")]
        private static void SortBeforeDisplay(RoR2.ItemIndex[] ___itemOrder, int ___itemOrderCount, int[] ___itemStacks)
        {
            // With sorting off, the arrays are left exactly as the game built them.
            if (!Plugin.SortEnabled.Value)
            {
                return;
            }
            // The prefix returns void, so UpdateDisplay runs even if sorting throws; this error is
            // logged on every failed call.
            try
            {
                ItemSorter.Sort(___itemOrder, ___itemOrderCount, ___itemStacks);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Item sort failed: " + e);
            }
        }
        // Chat.AddMessage gets every kind of message. For NpcChatMessage (things bosses and
        // other NPCs say), show a speech bubble instead — and stop it going to the chat box.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(RoR2.Chat), "AddMessage", new System.Type[] { typeof(RoR2.ChatMessageBase) })]
        private static bool NpcLineToBubble(RoR2.ChatMessageBase message)
        {
            // Returning true runs the original AddMessage and false skips it. Messages that aren't
            // NpcChatMessage, and all messages while bubbles are off, pass through unchanged.
            if (!Plugin.BossBubblesEnabled.Value || !(message is RoR2.Chat.NpcChatMessage npc))
            {
                return true;    // normal messages are never blocked
            }
            try
            {
                string line = RoR2.Language.GetString(npc.baseToken);
                // The Unity bool check treats both a null and a destroyed sender as absent; an
                // empty or whitespace body name falls back to the token lookup.
                string speaker = npc.sender ? RoR2.Util.GetBestBodyName(npc.sender) : "";
                if (string.IsNullOrWhiteSpace(speaker))
                {
                    speaker = NameFromToken(npc.baseToken);
                }
                // The lazy pattern removes each rich-text tag on its own, e.g. "<b>Name</b>"
                // becomes "Name"; "?? """ keeps a null name from reaching Regex.Replace.
                speaker = System.Text.RegularExpressions.Regex.Replace(speaker ?? "", "<.*?>", "").Trim();
                // Show reports whether a bubble actually went up, and that result decides whether
                // chat still gets the line.
                bool shown = BossBubbles.Show(npc.sender, speaker, line);
                if (shown && Plugin.BossHideFromChat.Value)
                {
                    // This call has its own try, so a failure while processing the line is logged
                    // but the message stays out of chat.
                    try { npc.OnProcessed(); } catch (System.Exception e) { Attacher.ErrorOnce("Boss line sound", e); }
                    return false;   // bubble took it; still process the line so its sound plays
                }
                // The line is shown but hiding is off, or no bubble was shown, so the normal chat
                // entry goes ahead too.
                return true;
            }
            catch (System.Exception e)
            {
                // Any failure falls back to the game's normal chat handling.
                Attacher.ErrorOnce("Boss bubbles", e);
                return true;
            }
        }

        // Read a name straight from the message itself: every line's token starts with its
        // speaker's language name (<NAME>_DIALOG_...), so "Mithrix_DIALOG_START_PHASE4" ->
        // "Mithrix", "Mage_DIALOG_HELP" -> "Mage". Checks language files, not scene objects.
        private static string NameFromToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "";
            }
            // The longest prefix is tried first, and i stops at 1 so at least one part is used.
            // For "A_B_DIALOG_X" the parts are [A,B,DIALOG,X], and the keys tried are
            // "A_B_DIALOG_BODY_NAME", then "A_B_BODY_NAME", then "A_BODY_NAME".
            string[] parts = token.Split('_');
            for (int i = parts.Length - 1; i >= 1; i--)
            {
                string key = string.Join("_", parts, 0, i) + "_BODY_NAME";
                string name = RoR2.Language.GetString(key);
                // A lookup that returns the key text unchanged is treated as not found, as is an
                // empty string.
                if (!string.IsNullOrEmpty(name) && name != key)
                {
                    return name;
                }
            }
            // Reached when no prefix matches, or when the token has no underscore at all.
            return "";
        }

        /// <summary>
        /// Attaches as soon as a HUD wakes, without waiting for the once-per-second poll in
        /// Plugin.Update; that poll then passes this same HUD to AttachAll again.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(RoR2.UI.HUD), "Awake")]
        private static void AttachToNewHud(RoR2.UI.HUD __instance)
        {
            Attacher.AttachAll(__instance);
        }
    }
}
