// The start: does the BepInEx loader's part (loads RarityHUD.dll) and the game's part from typed
// commands, one a line, as README.md describes. The game's own behaviour lives in the
// RoR2 stand-in; this only reads commands, calls it and prints what the HUD shows.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Host
{
    public class Game
    {
        private readonly BaseUnityPlugin plugin;
        private CharacterMaster local;

        public Game()
        {
            plugin = Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "RarityHUD.dll"));
        }

        public static void Main(string[] args)
        {
            var game = new Game();
            using TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
            for (string line; (line = input.ReadLine()) != null;) game.Execute(line);
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        private static CharacterMaster Master(string name) => CharacterMaster.readOnlyInstancesList.FirstOrDefault(m => m.name == name) ?? throw new ArgumentException("no character " + name);
        private static HUD Hud => HUD.readOnlyInstanceList.FirstOrDefault() ?? throw new InvalidOperationException("no HUD: run 'stage' first");

        public void Execute(string line)
        {
            string[] a = Regex.Matches(line, "\"([^\"]*)\"|#.*|\\S+").TakeWhile(m => m.Value[0] != '#').Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            if (a.Length == 0) return;
            try { Run(a); }
            catch (Exception e) { Console.WriteLine("error: " + line.Trim() + ": " + e.Message); }
        }

        private void Run(string[] a)
        {
            string Arg(int i, string fallback = null) => a.Length > i ? a[i] : fallback ?? throw new ArgumentException("missing argument " + i);
            switch (a[0])
            {
                case "screen": Screen.width = int.Parse(a[1]); Screen.height = int.Parse(a[2]); break;
                case "font": new TMP_FontAsset { name = Arg(1) }; break;
                case "lang": Language.strings[Arg(1)] = Arg(2); break;
                case "player":
                    CharacterMaster p = CharacterMaster.Spawn(Arg(1), Arg(2, a[1] + "Body"), TeamIndex.Player, true);
                    if (!local) local = p;
                    break;
                case "ally": CharacterMaster.Spawn(Arg(1), Arg(3, a[1] + "Body"), TeamIndex.Player, false, Master(Arg(2))); break;
                case "enemy": CharacterMaster.Spawn(Arg(1), Arg(2, a[1] + "Body"), TeamIndex.Monster, false); break;
                case "stat": Stat(Arg(1), Arg(2), Arg(3)); break;
                case "pos": Master(Arg(1)).GetBody().transform.position = new Vector3(F(Arg(2)), F(Arg(3)), F(Arg(4))); break;
                case "camera": Hud.cameraRigController.sceneCam.transform.position = new Vector3(F(Arg(1)), F(Arg(2)), F(Arg(3))); break;
                case "dead": Master(Arg(1)).Die(); break;
                case "stage": Stage.Load(local); break;
                case "items":
                    local.inventory.SetItems(a.Skip(1).Select(s => s.Split(':')).Select(s =>
                        (ItemCatalog.Define(s[0], Enum.Parse<ItemTier>(s[1], true)), s.Length > 2 ? int.Parse(s[2]) : 1)));
                    Console.WriteLine(ItemBar(Hud));
                    break;
                case "hit": Master(Arg(2)).GetBody().healthComponent.TakeDamage(Master(Arg(1)).GetBodyObject(), F(Arg(3))); break;
                case "client": NetworkServer.active = Arg(1) != "on"; break;
                case "say": Chat.AddMessage(new Chat.NpcChatMessage { baseToken = Arg(2), sender = a[1] == "-" ? null : Master(a[1]).GetBodyObject() }); break;
                case "chat": Chat.AddMessage(Arg(1)); break;
                case "type": Hud.chatBox.showInput = Arg(1) == "on"; break;
                case "key": Input.Press(Enum.Parse<KeyCode>(Arg(1), true)); break;
                case "set": plugin.Config[Arg(1), Arg(2)].SetSerializedValue(Arg(3)); break;
                case "wait": for (int i = (int)Math.Round(F(Arg(1)) / Engine.FrameSeconds); i > 0; i--) Engine.Frame(); break;
                case "frame": Engine.Frame(); break;
                case "runend": UnityEngine.Object.DestroyImmediate(RoR2.Run.instance.gameObject); break;
                case "dump": Dump(); break;
                default: throw new ArgumentException("unknown command");
            }
        }

        /// <summary>FIELD of NAME's body, its motor or its master; kills and shrines as the game counts them.</summary>
        private static void Stat(string name, string field, string value)
        {
            if (field == "shrines")
            {
                if (!TeleporterInteraction.instance) new GameObject("Teleporter").AddComponent<TeleporterInteraction>();
                TeleporterInteraction.instance.shrineBonusStacks = int.Parse(value);
                return;
            }
            CharacterMaster m = Master(name);
            if (field == "kills") { m.playerStatsComponent.currentStats.SetStatValueFromString(RoR2.Stats.StatDef.totalKills, value); return; }
            object target = new object[] { m.GetBody(), m.GetBody().characterMotor, m }
                .First(o => o.GetType().GetField(field) != null);
            var f = target.GetType().GetField(field);
            f.SetValue(target, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
        }

        private static string ItemBar(HUD hud) => "item bar: " + string.Join(", ", hud.itemInventoryDisplay.itemIcons
            .Where(i => i.gameObject.activeSelf)
            .Select(i => ItemCatalog.GetItemDef(i.itemIndex).name + (i.itemCount > 1 ? " x" + i.itemCount : "")));

        private void Dump()
        {
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                var sb = new StringBuilder();
                Describe(hud.gameObject, 0, sb);
                Console.Write(sb);
                Console.WriteLine("chat box: " + string.Join(" | ", hud.chatBox.lines.Select(l => l.text)));
                Console.WriteLine(ItemBar(hud));
                foreach (CommandBuffer cb in hud.cameraRigController.sceneCam.GetCommandBuffers(CameraEvent.AfterImageEffects))
                    Console.WriteLine("camera buffer: " + cb.name + ", " + cb.blits.Count + " blits, " + string.Join(" ", cb.blits.Select(b => b.to).Distinct()));
            }
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(go.name);
            if (!go.activeSelf) sb.Append(" (inactive)");
            foreach (Component c in go.GetComponents<Component>())
            {
                if (c is RectTransform rt && rt.placed)
                {
                    sb.Append(" | pos " + rt.anchoredPosition + " size " + rt.rect.size);
                    if (rt.anchorMin == rt.anchorMax && rt.anchorMin != new Vector2(0.5f, 0.5f)) sb.Append(" anchor " + rt.anchorMin);
                    if (rt.localScale != Vector3.one) sb.Append(" scale " + N(rt.localScale.x));
                }
                if (c is TMP_Text t)
                {
                    sb.Append(" | text \"" + t.VisibleText() + "\" font " + t.font + " size " + N(t.fontSize));
                    if (t.GlyphOffset() > 0.001f) sb.Append(" moved " + N(t.GlyphOffset()));
                }
                if (c is Graphic g) sb.Append(" | color " + g.color + " alpha " + N(g.canvasRenderer.GetAlpha()));
                if (c is CanvasGroup cg) sb.Append(" | group alpha " + N(cg.alpha));
                if (c is RawImage raw) sb.Append(" | uv " + raw.uvRect + (raw.texture ? " texture " + raw.texture.width + "x" + raw.texture.height : ""));
                if (c is Behaviour b && c.GetType().Assembly != typeof(Component).Assembly) sb.Append(" | " + c.GetType().Name + (b.enabled ? "" : " (disabled)"));
            }
            sb.AppendLine();
            for (int i = 0; i < go.transform.childCount; i++) Describe(go.transform.GetChild(i).gameObject, depth + 1, sb);
        }
    }
}
