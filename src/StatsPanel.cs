/*
 * Shows a live list of the HUD's target character stats, either tucked under the objective tracker
 * or as a standalone box at one side of the screen. Attach creates the panel object and sets its
 * HUD and placement before Start runs Build once: Build copies the HUD's text style, creates a
 * header, a rows container and the rows described by the config string, then subscribes to config
 * change events that OnDestroy removes again. Each Update works out visibility, polls every row
 * about ten times a second, and fades the change text. Each row is driven by a static StatDef
 * entry that says how to read a value from a body and how to format it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RarityHUD
{
    /// <summary>
    /// Quick stats box. Normally it sneaks onto the bottom of the objective
    /// tracker so it shows up exactly where the shrine text lives; everywhere
    /// else (and when the user turns that off) it's its own box at the side
    /// of the screen.
    /// </summary>
    internal class StatsPanel : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach before Start; Build reads the text style from it and UpdateInner reads the
        /// target body from it every frame.
        /// </summary>
        HUD hud;
        RectTransform root;
        RectTransform rowContainer;
        CanvasGroup group;
        TextMeshProUGUI header;
        Style style;
        /// <summary>
        /// Body polled on the previous frame; when the target changes, every row resets its
        /// baseline so switching bodies shows no change arrows.
        /// </summary>
        CharacterBody lastBody;
        /// <summary>
        /// Seconds until the next poll, counted down in unscaled time so polling keeps going when
        /// the game's timescale is zero.
        /// </summary>
        float pollTimer;
        /// <summary>
        /// Flipped by ToggleKey; hides the panel for this instance without touching config.
        /// </summary>
        bool userHidden;
        const float Width = 270f;
        /// <summary>
        /// True when Attach parented the panel under the objective tracker container; it then gets
        /// top padding instead of a size fitter, and ApplyLayout leaves its position alone.
        /// </summary>
        bool embedded;
        /// <summary>
        /// Shared by every panel, so later HUDs skip reading the vanilla style again.
        /// </summary>
        static Style cachedStyle;
        /// <summary>
        /// Set before Build runs, so Build is attempted at most once; Update does nothing until it
        /// is set.
        /// </summary>
        bool built;
        GameObject topDivider;
        /// <summary>
        /// Body from the latest Poll, read by Text so Show formatters can see it; null until the
        /// first poll.
        /// </summary>
        CharacterBody textBody;

        /// <summary>GOLD-style CHR screen look: terse labels, inline values.</summary>
        static bool Classic => Plugin.StatsPanelStyle.Value == Plugin.PanelStyle.Classic;

        /// <summary>GOLD's CHR line, e.g. "40 | 29%" for 40 armor.</summary>
        static string ArmorClassic(float armor)
        {
            // Example: armor 40 gives 40 / 140 * 100 = 28.6, shown as "40 | 29%"; armor -50 gives
            // -(1 - 100 / 150) * 100 = -33, shown as "-50 | -33%".
            float reduction = armor >= 0 ? armor / (100f + armor) * 100f : -(1f - 100f / (100f - armor)) * 100f;
            return string.Format("{0} | {1:0}%", NumberFormat.Format(armor, "0"), reduction);
        }

        /// <summary>Display text for the armor row. Positive armor shows its
        /// damage reduction, armor / (armor + 100); negative armor doesn't
        /// reduce damage at all but makes the body take more, so that is
        /// shown instead.</summary>
        static string ArmorText(float armor)
        {
            // Example: armor 100 gives "100 (50% reduction)".
            string n = NumberFormat.Format(armor, "0");
            if (armor >= 0)
                return string.Format("{0} ({1:0}% reduction)", n, armor / (100f + armor) * 100f);
            // Example: armor -50 gives (1 - 100 / 150) * 100 = 33, so "-50 (33% more damage)".
            float taken = (1f - 100f / (100f - armor)) * 100f;
            return string.Format("{0} ({1:0}% more damage)", n, taken);
        }

        /// <summary>
        /// Reads totalKills from the master's current run stats; a body with no master or no player
        /// stats component counts 0.
        /// </summary>
        static float Kills(CharacterBody b)
        {
            var s = b.master && b.master.playerStatsComponent ? b.master.playerStatsComponent.currentStats : null;
            return s == null ? 0 : s.GetStatValueULong(RoR2.Stats.StatDef.totalKills);
        }

        /// <summary>
        /// One static row description. Key is matched case-insensitively against the configured
        /// list; Get reads the raw value, and Text turns it into a string, trying ClassicShow or
        /// Show first, then Custom, then Format plus a suffix.
        /// </summary>
        class StatDef
        {
            public string Key, Name, Short, Format;
            public Kind Kind;
            public Group Group;
            public Func<CharacterBody, float> Get;
            public Func<CharacterBody, float, string> Show;  // custom formats (e.g. jumps "3 of 5")
            /// <summary>
            /// Rows with this set never show a change arrow, though their value text still updates.
            /// </summary>
            public bool NoDelta;
            public Func<float, string> Custom;               // bespoke display (DPS)
            public string Suffix = "", DeltaSuffix = "";
            // GOLD's CHR screen dialect: terser labels, units, and their own
            // phrasing for the couple of rows that differ.
            public string ClassicShort, ClassicSuffix;
            public Func<CharacterBody, float, string> ClassicShow;
        }
        /// <summary>
        /// Picks the value colour through KindColors when colour-by-type is on.
        /// </summary>
        enum Kind { Offense, Defense, Sustain, Utility, Counter, Dps }
        /// <summary>
        /// Drives section labels in the Grouped style; Lead has no title, so it never gets a label.
        /// </summary>
        enum Group { Lead, Offense, Survival, Run }

        /// <summary>
        /// Lead is left out on purpose, so TryGetValue fails for it and no label is made.
        /// </summary>
        static readonly Dictionary<Group, string> GroupTitles = new Dictionary<Group, string> {
            { Group.Offense, "Offense" },
            { Group.Survival, "Survival & Mobility" },
            { Group.Run, "Run" },
        };

        /// <summary>
        /// Kept in its own field so RebuildRows can spot the DPS row by reference; the value comes
        /// from DpsTracker for the body's master.
        /// </summary>
        static readonly StatDef DpsStat = new StatDef { Key = "DPS", Name = "DPS", Short = "DPS", Format = "0", Kind = Kind.Dps, Group = Group.Lead, NoDelta = true, Get = b => DpsTracker.GetDps(b.master), Custom = DpsTracker.Format };

        /// <summary>
        /// Display order comes from the configured list, not from this table; Find returns the
        /// first entry whose Key matches. Jumps shows jumps left, e.g. max 2 with 1 used gives "1
        /// of 2", or "1/2" in Classic.
        /// </summary>
        static readonly List<StatDef> AllStats = new List<StatDef> {
            new StatDef { Key = "Damage",      Name = "Damage",       Short = "Damage",   Format = "0.0", Kind = Kind.Offense, Group = Group.Offense, Get = b => b.damage },
            new StatDef { Key = "AttackSpeed", Name = "Attack Speed", Short = "Atk Speed", Format = "0.00", Kind = Kind.Offense, Group = Group.Offense, Suffix = "x", DeltaSuffix = "x", Get = b => b.attackSpeed },
            new StatDef { Key = "Crit",        Name = "Crit Chance",  Short = "Crit",     Format = "0", Kind = Kind.Offense, Group = Group.Offense, Suffix = "%", DeltaSuffix = "%", Get = b => b.crit },
            new StatDef { Key = "CritDamage",  Name = "Crit Damage",  Short = "Crit Dmg", Format = "0.0", Kind = Kind.Offense, Group = Group.Offense, Suffix = "x", DeltaSuffix = "x", Get = b => b.critMultiplier },
            new StatDef { Key = "Bleed",       Name = "Bleed Chance", Short = "Bleed",    Format = "0", Kind = Kind.Offense, Group = Group.Offense, Suffix = "%", DeltaSuffix = "%", Get = b => b.bleedChance },

            new StatDef { Key = "Armor",     Name = "Armor",     Short = "Armor",   Format = "0", Kind = Kind.Defense, Group = Group.Survival, Get = b => b.armor, Show = (b, v) => ArmorText(v), ClassicShow = (b, v) => ArmorClassic(v) },
            new StatDef { Key = "MaxHealth", Name = "Max Health", Short = "Max HP",  Format = "0", Kind = Kind.Defense, Group = Group.Survival, Get = b => b.maxHealth },
            new StatDef { Key = "Shield",    Name = "Shield",    Short = "Shield",  Format = "0", Kind = Kind.Defense, Group = Group.Survival, Get = b => b.maxShield },
            new StatDef { Key = "Regen",     Name = "Regen",     Short = "Regen",   Format = "0.0", Kind = Kind.Sustain, Group = Group.Survival, Suffix = " HP/s", DeltaSuffix = "/s", ClassicSuffix = "/s", Get = b => b.regen },

            new StatDef { Key = "MoveSpeed", Name = "Move Speed",  Short = "Move Speed", ClassicShort = "Speed", Format = "0.0", Kind = Kind.Utility, Group = Group.Survival, Suffix = " m/s", ClassicSuffix = "", Get = b => b.moveSpeed },
            new StatDef { Key = "Jumps",     Name = "Jumps Left",  Short = "Jumps left", ClassicShort = "Jumps", Format = "0",   Kind = Kind.Utility, Group = Group.Survival, NoDelta = true,
                Get = b => Mathf.Max(0, b.maxJumpCount - (b.characterMotor ? b.characterMotor.jumpCount : 0)),
                Show = (b, v) => string.Format("{0:0} of {1}", v, b.maxJumpCount),
                ClassicShow = (b, v) => string.Format("{0:0}/{1}", v, b.maxJumpCount) },
            new StatDef { Key = "Luck",      Name = "Luck",        Short = "Luck",       Format = "0",   Kind = Kind.Utility, Group = Group.Run, Get = b => b.master ? b.master.luck : 0 },
            new StatDef { Key = "Level",     Name = "Level",       Short = "Level",      Format = "0",   Kind = Kind.Utility, Group = Group.Run, Get = b => b.level },
            new StatDef { Key = "Kills",     Name = "Kills",       Short = "Kills",      Format = "0",   Kind = Kind.Counter, Group = Group.Run, NoDelta = true, Get = Kills },
            new StatDef { Key = "MountainShrines", Name = "Mountain Shrines", Short = "Mountain Shrines", Format = "0", Kind = Kind.Counter, Group = Group.Run, Get = b => TeleporterInteraction.instance ? TeleporterInteraction.instance.shrineBonusStacks : 0 },
            DpsStat,
        };
        /// <summary>
        /// Every Kind has an entry, so the lookup in ColorFor succeeds whenever colour-by-type is
        /// on; Defense and Utility share one colour.
        /// </summary>
        static readonly Dictionary<Kind, Color> KindColors = new Dictionary<Kind, Color> {
            { Kind.Offense, new Color(1f, 0.82f, 0.42f) },
            { Kind.Defense, new Color(0.56f, 0.83f, 1f) },
            { Kind.Sustain, new Color(0.55f, 1f, 0.55f) },
            { Kind.Utility, new Color(0.56f, 0.83f, 1f) },
            { Kind.Counter, new Color(1f, 0.48f, 0.42f) },
            { Kind.Dps, new Color(1f, 0.62f, 0.26f) },
        };
        /// <summary>
        /// Colours for a rising (+) and falling (-) change arrow.
        /// </summary>
        static readonly Color Good = new Color(0.45f, 1f, 0.45f), Bad = new Color(1f, 0.4f, 0.4f);

        /// <summary>
        /// Live UI for one stat: its three text objects plus the state used to build change arrows.
        /// </summary>
        class Row
        {
            public StatDef Def;
            public GameObject Go;
            public TextMeshProUGUI Name, Value, Delta;
            public float Last = float.NaN;      // useful-value baseline for change arrows
            /// <summary>
            /// Sum of changes since the arrow last went blank, so quick successive changes show as
            /// one total.
            /// </summary>
            public float PendingDelta;
            /// <summary>
            /// Seconds left on the current arrow; the arrow fades over the last 40% of its
            /// duration.
            /// </summary>
            public float DeltaTimer;
        }
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Group labels and dividers, kept so RebuildRows can destroy them along with the rows.
        /// </summary>
        readonly List<GameObject> extras = new List<GameObject>();

        /// <summary>
        /// Uses the stat's type colour when colour-by-type is on, otherwise the single configured
        /// value colour.
        /// </summary>
        static Color ColorFor(StatDef d)
        {
            Color c;
            return Plugin.StatsColorByType.Value && KindColors.TryGetValue(d.Kind, out c) ? c : ValueColor();
        }

        /// <summary>
        /// Defaults apply wherever the vanilla HUD gives nothing to copy; with no font or material,
        /// MakeText keeps the TextMeshPro defaults and adds an outline instead.
        /// </summary>
        class Style
        {
            public TMP_FontAsset HeaderFont, RowFont;
            public float HeaderSize = 20f, RowSize = 17f;
            public Color HeaderColor = Color.white, RowColor = new Color(0.9f, 0.9f, 0.9f);
            public FontStyles HeaderStyle;
            public Material HeaderMat, RowMat;
        }

        /// <summary>Host for the HUD; call once when the in-run HUD exists.</summary>
        public static void Attach(HUD hud)
        {
            // Without a HUD and its main container nothing is created.
            if (!hud || !hud.mainContainer) return;
            Transform parent = hud.mainContainer.transform;
            bool embedded = false;
            // Falls back to the main container, as a side box, when no objective panel or tracker
            // container is found.
            if (Plugin.StatsInObjectives.Value)
            {
                var obj = hud.GetComponentInChildren<ObjectivePanelController>(true);
                if (obj && obj.objectiveTrackerContainer)
                {
                    parent = obj.objectiveTrackerContainer;
                    embedded = true;
                }
                else
                    Plugin.Log.LogWarning("Objective panel not found; showing stats as a separate list.");
            }
            // Parented with worldPositionStays false so later anchors and sizes are read in the
            // parent's space.
            var go = new GameObject("RarityHUD_StatsPanel", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Awake runs inside AddComponent but Start runs later, so hud and embedded, set just
            // below, are in place when Build runs.
            var p = go.AddComponent<StatsPanel>();
            p.hud = hud;
            p.embedded = embedded;
        }

        /// <summary>Borrow the HUD's text style so it looks native. Cached
        /// once a font has been found, so every later HUD reuses it.</summary>
        static Style ReadStyle(HUD hud)
        {
            // A cached style only counts once it has a row font; a style read before any text
            // existed is read again for the next HUD.
            if (cachedStyle != null && cachedStyle.RowFont) return cachedStyle;
            return cachedStyle = ReadVanillaStyle(hud);
        }

        /// <summary>
        /// Builds the style in layers: any TMP text on the HUD supplies a shared font, the
        /// objectives label overrides the header look, and the first text in the tracker prefab
        /// overrides the row look. An exception is logged and whatever was filled in so far is
        /// returned.
        /// </summary>
        static Style ReadVanillaStyle(HUD hud)
        {
            var s = new Style();
            try
            {
                // Any text on the HUD gives us the common TMP font; the
                // objective panel's own style gives us the title look.
                var anyText = hud.GetComponentInChildren<TextMeshProUGUI>(true);
                if (anyText) s.HeaderFont = s.RowFont = anyText.font;
                var panel = hud.GetComponentInChildren<ObjectivePanelController>(true);
                if (!panel)
                {
                    Plugin.Log.LogInfo("Stats box: no objective panel found, using plain style.");
                    return s;
                }
                if (panel.objectivesLabel)
                {
                    var l = panel.objectivesLabel;
                    s.HeaderFont = l.font;              // the exact TMP asset
                    s.HeaderSize = l.fontSize;
                    s.HeaderColor = l.color;
                    s.HeaderStyle = l.fontStyle;        // keep Bold/Underline accents
                    s.HeaderMat = l.fontSharedMaterial;
                }
                if (panel.objectiveTrackerPrefab)
                {
                    var r = panel.objectiveTrackerPrefab.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (r)
                    {
                        s.RowFont = r.font;             // shrine text uses the same
                        s.RowSize = r.fontSize;
                        s.RowColor = r.color;
                        s.RowMat = r.fontSharedMaterial;   // exact render material
                    }
                }
                Plugin.Log.LogInfo("Stats styled from objective panel (font: " + (s.RowFont ? s.RowFont.name : "?") + ").");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Stats box: couldn't read objective panel style: " + e.Message); }
            return s;
        }

        /// <summary>
        /// A failed Build is logged and not retried.
        /// </summary>
        void Start()
        {
            if (built) return;
            built = true;
            try { Build(); }
            catch (System.Exception e) { Plugin.Log.LogError(string.Format("[{0}] build failed:\n{1}", GetType().Name, e)); }
        }

        /// <summary>
        /// Order matters here: the style must be read before any text is made, the header before
        /// ApplyTitle, and rowContainer before RebuildRows, which parents rows to it.
        /// </summary>
        void Build()
        {
            style = ReadStyle(hud);
            root = (RectTransform)transform;
            // The 100 height is only a starting value; as a side box the ContentSizeFitter below
            // replaces it with the content height.
            root.sizeDelta = new Vector2(Width, 100f);

            group = gameObject.AddComponent<CanvasGroup>();
            // Together with raycastTarget off on every text and image, this keeps the panel from
            // catching pointer events.
            group.blocksRaycasts = false;
            group.interactable = false;       // must not steal hover from runic lenses etc.

            var col = gameObject.AddComponent<VerticalLayoutGroup>();
            col.padding = new RectOffset(0, 0, 0, 0);
            col.spacing = 6f;
            col.childControlWidth = true;
            col.childControlHeight = true;
            col.childForceExpandWidth = true;
            col.childForceExpandHeight = false;
            if (embedded)
                col.padding = new RectOffset(0, 0, 12, 0);         // breathe after the shrine text
            else
            {
                // Height follows the rows, so the side box grows and shrinks as rows are added or
                // removed; width stays at Width.
                var fitter = gameObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            }

            var headerRow = new GameObject("Header", typeof(RectTransform));
            headerRow.transform.SetParent(transform, false);
            var headerLayout = headerRow.AddComponent<HorizontalLayoutGroup>();
            headerLayout.padding = new RectOffset(0, 0, 0, 0);
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = true;
            header = MakeText(headerRow.transform, "Title", style.HeaderFont, style.HeaderSize, style.HeaderColor, style.HeaderMat);
            header.fontStyle = style.HeaderStyle;    // carry Bold/Underline from the source
            // A thin bar that stands in for the title when none is set.
            topDivider = new GameObject("TopDivider", typeof(RectTransform));
            topDivider.transform.SetParent(headerRow.transform, false);
            var le = topDivider.AddComponent<LayoutElement>();
            // A 1.5 unit bar that stretches across the header row.
            le.minHeight = le.preferredHeight = 1.5f;
            le.flexibleWidth = 1;
            var barImg = topDivider.AddComponent<Image>();
            barImg.color = Muted(0.35f);
            barImg.raycastTarget = false;
            // Shows either the title text or the divider bar, never both.
            ApplyTitle();

            var rowHolder = new GameObject("Rows", typeof(RectTransform));
            rowHolder.transform.SetParent(transform, false);
            rowContainer = (RectTransform)rowHolder.transform;
            var rowLayout = rowHolder.AddComponent<VerticalLayoutGroup>();
            rowLayout.spacing = 0f;
            rowLayout.padding = new RectOffset(0, 0, 0, 0);
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = false;

            RebuildRows();
            // Positioning only applies to the side box; embedded, the tracker container places it.
            if (!embedded) ApplyLayout();
            // Each handler added here is removed in OnDestroy, since the config entries outlive
            // this panel. StatsPanelStyle triggers both a row rebuild and a title update.
            Plugin.StatsList.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsShortNames.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsColorByType.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsValueColor.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsTextScale.SettingChanged += OnRowsConfigChanged;
            Plugin.DpsEnabled.SettingChanged += OnRowsConfigChanged;
            Plugin.DpsWindow.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsPanelStyle.SettingChanged += OnRowsConfigChanged;
            Plugin.StatsPanelStyle.SettingChanged += OnTitleChanged;
            Plugin.StatsTitle.SettingChanged += OnTitleChanged;
            Plugin.StatsSide.SettingChanged += OnLayoutConfigChanged;
            Plugin.StatsVertical.SettingChanged += OnLayoutConfigChanged;
            Plugin.StatsPadding.SettingChanged += OnLayoutConfigChanged;
            Plugin.StatsScale.SettingChanged += OnLayoutConfigChanged;
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this is harmless even if Build
        /// did not finish.
        /// </summary>
        void OnDestroy()
        {
            Plugin.StatsList.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsShortNames.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsColorByType.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsValueColor.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsTextScale.SettingChanged -= OnRowsConfigChanged;
            Plugin.DpsEnabled.SettingChanged -= OnRowsConfigChanged;
            Plugin.DpsWindow.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsPanelStyle.SettingChanged -= OnRowsConfigChanged;
            Plugin.StatsPanelStyle.SettingChanged -= OnTitleChanged;
            Plugin.StatsTitle.SettingChanged -= OnTitleChanged;
            Plugin.StatsSide.SettingChanged -= OnLayoutConfigChanged;
            Plugin.StatsVertical.SettingChanged -= OnLayoutConfigChanged;
            Plugin.StatsPadding.SettingChanged -= OnLayoutConfigChanged;
            Plugin.StatsScale.SettingChanged -= OnLayoutConfigChanged;
        }

        void OnRowsConfigChanged(object s, System.EventArgs e) { RebuildRows(); }
        void OnLayoutConfigChanged(object s, System.EventArgs e) { ApplyLayout(); }
        void OnTitleChanged(object s, System.EventArgs e) { ApplyTitle(); }

        /// <summary>
        /// An empty title in Classic style falls back to "Stats"; in other styles it hides the
        /// header text and shows the divider instead. Example: title "" in Inline style leaves only
        /// the divider bar.
        /// </summary>
        void ApplyTitle()
        {
            if (!header) return;
            string t = Plugin.StatsTitle.Value;
            if (string.IsNullOrWhiteSpace(t) && Classic) t = "Stats";
            bool on = !string.IsNullOrWhiteSpace(t);
            header.text = on ? t : "";
            header.gameObject.SetActive(on);
            if (topDivider) topDivider.SetActive(!on);
        }

        /// <summary>
        /// Anchors the box to the left or right edge at StatsVertical as a fraction of the parent's
        /// height, with a pivot on the same side so padding pushes inward. Example: Right with
        /// padding 20 gives anchor (1, v), pivot (1, 0.5) and position (-20, 0), so the right edge
        /// sits 20 units from the edge.
        /// </summary>
        void ApplyLayout()
        {
            if (embedded) return;   // lives in the objective column
            bool left = Plugin.StatsSide.Value == Plugin.ScreenSide.Left;
            float x = left ? 0f : 1f;
            root.anchorMin = root.anchorMax = new Vector2(x, Plugin.StatsVertical.Value);
            root.pivot = new Vector2(x, 0.5f);
            root.anchoredPosition = new Vector2(left ? Plugin.StatsPadding.Value : -Plugin.StatsPadding.Value, 0);
            root.localScale = Vector3.one * Plugin.StatsScale.Value;
            root.sizeDelta = new Vector2(Width, root.sizeDelta.y);  // keeps the right edge pinned
        }

        /// <summary>
        /// Parses an HTML colour string such as "#FFD700"; text that won't parse falls back to a
        /// soft red.
        /// </summary>
        static Color ValueColor()
        {
            Color c;
            return ColorUtility.TryParseHtmlString(Plugin.StatsValueColor.Value, out c) ? c : new Color(1f, 0.42f, 0.42f);
        }

        /// <summary>
        /// Copies the source material when one is given; otherwise an outline is only applied if
        /// the new text is active and enabled. No wrapping and overflow on, so the layout groups,
        /// not the text, decide each text's size.
        /// </summary>
        TextMeshProUGUI MakeText(Transform parent, string name, TMP_FontAsset font, float size, Color color, Material mat = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            if (font) t.font = font;
            if (mat) t.fontSharedMaterial = mat;                                  // exact look incl. material
            else if (t.isActiveAndEnabled) { t.outlineWidth = 0.2f; t.outlineColor = new Color32(0, 0, 0, 220); }
            t.fontSize = size;
            t.color = color;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;                  // never block clicks/hover below
            t.alignment = TextAlignmentOptions.MidlineLeft;
            return t;
        }

        /// <summary>(Re)build the rows from Plugin.StatsList. Config changes
        /// take effect the instant you click elsewhere — no restart.</summary>
        void RebuildRows()
        {
            foreach (var r in rows) Destroy(r.Go);
            rows.Clear();
            foreach (var e in extras) if (e) Destroy(e);
            extras.Clear();

            // Splits on comma, semicolon or space: "Damage, Crit;Armor" becomes Damage, Crit,
            // Armor.
            var keys = Plugin.StatsList.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToList();
            // DPS goes first only when enabled and not already listed; if the user listed it
            // somewhere, it stays there.
            if (Plugin.DpsEnabled.Value && !keys.Any(k => k.Equals("DPS", StringComparison.OrdinalIgnoreCase)))
                keys.Insert(0, "DPS");
            var defs = new List<StatDef>();
            foreach (var key in keys)
            {
                // Unknown keys are logged and skipped; a key listed twice makes two rows.
                var d = AllStats.Find(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase));
                if (d == null) { Plugin.Log.LogWarning("Stats: unknown stat '" + key + "' ignored."); continue; }
                // A listed DPS is still dropped while DPS is turned off.
                if (d == DpsStat && !Plugin.DpsEnabled.Value) continue;
                defs.Add(d);
            }

            // In Grouped style a label goes before each run of a new group. Example: DPS, Damage,
            // Crit, Armor, Luck becomes the DPS lead row, a divider, OFFENSE, Damage, Crit,
            // SURVIVAL & MOBILITY, Armor, RUN, Luck.
            bool grouped = Plugin.StatsPanelStyle.Value == Plugin.PanelStyle.Grouped;
            Group? last = null;
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                // DPS gets the lead look only when it is first; elsewhere it is a plain row with
                // no label, and the next row always gets one.
                bool lead = grouped && d == DpsStat && i == 0;
                if (grouped && !lead && d.Group != Group.Lead && d.Group != last)
                {
                    string gt;
                    if (GroupTitles.TryGetValue(d.Group, out gt)) extras.Add(MakeGroupLabel(gt));
                }
                rows.Add(MakeRow(d, lead));
                // No divider when DPS is the only row.
                if (lead && defs.Count > 1) extras.Add(MakeDivider());
                last = lead ? (Group?)null : d.Group;
            }
        }

        /// <summary>
        /// Row text size from the copied style times the user's text scale, e.g. 17 * 1.2 = 20.4.
        /// </summary>
        float RowSize => style.RowSize * Plugin.StatsTextScale.Value;

        /// <summary>
        /// The label fills its holder and is bottom-aligned, so the extra height from minHeight
        /// sits above the title; it uses 72% of row size, letter spacing and a muted colour.
        /// </summary>
        GameObject MakeGroupLabel(string title)
        {
            var go = new GameObject("Group_" + title, typeof(RectTransform));
            go.transform.SetParent(rowContainer, false);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = RowSize * 1.15f;
            var t = MakeText(go.transform, "Label", style.RowFont, RowSize * 0.72f, Muted(0.6f), style.RowMat);
            var rt = t.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            t.alignment = TextAlignmentOptions.BottomLeft;
            t.characterSpacing = 4f;
            t.text = title.ToUpperInvariant();
            return go;
        }

        GameObject MakeDivider()
        {
            var go = new GameObject("Divider", typeof(RectTransform));
            go.transform.SetParent(rowContainer, false);
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = le.preferredHeight = 1.5f;
            le.flexibleWidth = 1;
            var img = go.AddComponent<Image>();
            img.color = Muted(0.3f);
            img.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Keeps the row colour's RGB and scales only its alpha, e.g. alpha 0.9 with 0.3 gives
        /// 0.27.
        /// </summary>
        Color Muted(float alpha)
        {
            Color c = style.RowColor;
            return new Color(c.r, c.g, c.b, c.a * alpha);
        }

        /// <summary>Display label for a stat, honoring the short-names toggle
        /// and the lead DPS window.</summary>
        static string RowLabel(StatDef def, bool lead, bool inline)
        {
            string label = (Plugin.StatsShortNames.Value && def.Short != null) ? def.Short : def.Name;
            if (Classic && def.ClassicShort != null) label = def.ClassicShort;   // CHR terseness wins
            if (lead) label += string.Format(" · {0:0.#}s", Mathf.Max(0.5f, Plugin.DpsWindow.Value));
            if (inline) label += ":";
            return label;
        }

        /// <summary>
        /// Lays out Name, Value and Delta side by side; the lead row gets extra vertical padding
        /// and a bold value 1.25 times larger. Inline labels are used in both the Inline and
        /// Classic styles.
        /// </summary>
        Row MakeRow(StatDef def, bool lead)
        {
            var row = new Row { Def = def };
            row.Go = new GameObject("Stat_" + def.Key, typeof(RectTransform));
            row.Go.transform.SetParent(rowContainer, false);
            var layout = row.Go.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, lead ? 2 : 0, lead ? 4 : 0);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            float sz = RowSize;
            bool inline = Plugin.StatsPanelStyle.Value == Plugin.PanelStyle.Inline || Classic;
            row.Name = MakeText(row.Go.transform, "Name", style.RowFont, sz, style.RowColor, style.RowMat);
            row.Name.text = RowLabel(def, lead, inline);
            row.Value = MakeText(row.Go.transform, "Value", style.RowFont, lead ? sz * 1.25f : sz, ColorFor(def), style.RowMat);
            if (lead) row.Value.fontStyle = FontStyles.Bold;
            row.Delta = MakeText(row.Go.transform, "Delta", style.RowFont, sz * 0.8f, Good, style.RowMat);
            row.Delta.alignment = TextAlignmentOptions.MidlineLeft;
            row.Delta.text = "";

            if (inline)
            {
                layout.spacing = 5f;
                row.Value.alignment = TextAlignmentOptions.MidlineLeft;
            }
            else
            {
                // Name flexes, value/delta hug the right edge: columns line up
                // however long the names get.
                row.Name.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
                row.Value.alignment = TextAlignmentOptions.MidlineRight;
                var le = row.Delta.gameObject.AddComponent<LayoutElement>();
                // Example: row size 17 gives a delta column 57.8 wide.
                le.minWidth = le.preferredWidth = sz * 3.4f;   // fits a value + its delta together
                le.flexibleWidth = 0;
            }
            return row;
        }

        /// <summary>
        /// Errors are passed to Attacher.ErrorOnce rather than being thrown every frame.
        /// </summary>
        void Update()
        {
            if (!built) return;
            try { UpdateInner(); }
            catch (System.Exception e) { Attacher.ErrorOnce("Stats", e); }
        }

        /// <summary>
        /// Visibility needs stats enabled, not toggled off, and a target body. Hiding sets the
        /// CanvasGroup alpha to zero; embedded, the header row and rows container are also
        /// deactivated.
        /// </summary>
        void UpdateInner()
        {
            if (Plugin.ToggleKey.Value.IsDown()) userHidden = !userHidden;

            var body = hud && hud.targetBodyObject ? hud.targetBodyObject.GetComponent<CharacterBody>() : null;
            bool show = Plugin.StatsEnabled.Value && !userHidden && body;
            group.alpha = show ? Plugin.StatsOpacity.Value : 0f;

            // Vanilla rebuilds that container every so often, pushing us out from
            // under the text; reclaim the last slot (non-allocating) and keep the
            // container shown while we're there.
            if (embedded)
            {
                // Index is checked first so the panel is only moved when something else has taken
                // the last slot.
                if (transform.GetSiblingIndex() != transform.parent.childCount - 1)
                    transform.SetAsLastSibling();
                if (header.transform.parent.gameObject.activeSelf != show)
                {
                    header.transform.parent.gameObject.SetActive(show);
                    rowContainer.gameObject.SetActive(show);
                }
            }
            if (!show) return;

            // A new target body forces an immediate poll with reset, whatever the timer says.
            bool fresh = body != lastBody;
            lastBody = body;
            pollTimer -= Time.unscaledDeltaTime;
            if (fresh || pollTimer <= 0f)
            {
                pollTimer = 0.1f;
                foreach (var r in rows) Poll(r, body, fresh);
            }

            // Alpha is DeltaTimer / (0.4 * duration), clamped to 0..1. Example: duration 2s keeps
            // the arrow fully opaque until 0.8s remain, then it fades linearly; at zero the text
            // and pending total are cleared.
            float fade = Mathf.Max(0.1f, Plugin.DeltaDuration.Value);
            foreach (var r in rows)
            {
                if (r.DeltaTimer <= 0f) continue;
                r.DeltaTimer -= Time.unscaledDeltaTime;
                var c = r.Delta.color; c.a = Mathf.Clamp01(r.DeltaTimer / (fade * 0.4f));
                r.Delta.color = c;
                if (r.DeltaTimer <= 0f) { r.Delta.text = ""; r.PendingDelta = 0; }
            }
        }

        /// <summary>
        /// Show and ClassicShow are used only once a body has been polled; otherwise the stat falls
        /// through to Custom (used by DPS) or to Format plus a suffix.
        /// </summary>
        string Text(StatDef d, float v)
        {
            bool classic = Classic;
            var custom = classic && d.ClassicShow != null ? d.ClassicShow : d.Show;
            // Dialect formatters read the body alongside the value, same as
            // the plain ones.
            if (custom != null && textBody) return custom(textBody, v);
            if (d.Custom != null) return d.Custom(v);
            string suffix = classic && d.ClassicSuffix != null ? d.ClassicSuffix : d.Suffix;
            return NumberFormat.Format(v, d.Format) + suffix;
        }

        /// <summary>
        /// If Get throws, the row keeps its old text for this poll. A reset or first poll only sets
        /// the baseline and clears any arrow.
        /// </summary>
        void Poll(Row r, CharacterBody body, bool reset)
        {
            float v;
            try { v = r.Def.Get(body); }
            catch { return; }
            textBody = body;

            if (reset || float.IsNaN(r.Last))
            {
                r.Last = v;
                r.Value.text = Text(r.Def, v);
                r.Delta.text = "";
                r.DeltaTimer = 0;
                r.PendingDelta = 0;
                return;
            }

            // Only react when the displayed text actually changes.
            string newText = Text(r.Def, v);
            // Unchanged text also leaves the baseline alone, so small drifts add up. Example:
            // regen 1.02 to 1.04 still shows "1.0"; at 1.06 it shows "1.1" and the change is 0.04.
            if (newText == r.Value.text) return;
            float change = v - r.Last;
            r.Last = v;
            r.Value.text = newText;

            if (!Plugin.ShowDeltas.Value || r.Def.NoDelta) return;
            // Rapid changes accumulate into the same arrow instead of
            // resetting it, so it reads as a running (+)/(-) trend.
            r.PendingDelta = r.DeltaTimer > 0 ? r.PendingDelta + change : change;
            // Changes that cancel out, e.g. +5 then -5, clear the arrow instead of showing "+0".
            if (Mathf.Abs(r.PendingDelta) < 0.0001f) { r.Delta.text = ""; r.DeltaTimer = 0; return; }
            r.Delta.text = (r.PendingDelta > 0 ? "+" : "-")
                + NumberFormat.Format(Mathf.Abs(r.PendingDelta), r.Def.Format) + r.Def.DeltaSuffix;
            r.Delta.color = r.PendingDelta > 0 ? Good : Bad;
            // Every new change restarts the full duration, never below 0.1s.
            r.DeltaTimer = Mathf.Max(0.1f, Plugin.DeltaDuration.Value);
        }
    }
}
