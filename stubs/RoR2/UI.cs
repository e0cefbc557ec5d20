// Stand-in for the game's HUD: the HUD object that a stage builds for the viewer (canvas, main
// container, objective panel, chat box, health bar, skill icons, ally cards, item bar), the chat
// log, and the camera rig. Placed as the game places them on a 1920x1080 screen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace RoR2
{
    public abstract class ChatMessageBase
    {
        public abstract string ConstructChatString();
        public virtual void OnProcessed() { }
    }

    public static class Chat
    {
        public static readonly List<string> readOnlyLog = new List<string>();
        public static event Action onChatChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddMessage(ChatMessageBase message)
        {
            string s = message.ConstructChatString();
            message.OnProcessed();
            AddMessage(s);
        }

        public static void AddMessage(string message)
        {
            readOnlyLog.Add(message);
            onChatChanged?.Invoke();
        }

        public class NpcChatMessage : ChatMessageBase
        {
            public string baseToken;
            public GameObject sender;

            /// <summary>"Name: line", the name being the sender's body name.</summary>
            public override string ConstructChatString() => Util.GetBestBodyName(sender) + ": " + Language.GetString(baseToken);

            /// <summary>Plays the line's sound; the stand-in logs it.</summary>
            public override void OnProcessed() => Debug.Log("Sound of " + baseToken + " plays");
        }
    }

    public class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
    }
}

namespace RoR2.UI
{
    public class HealthBar : MonoBehaviour { }
    public class SkillIcon : MonoBehaviour { }

    public class AllyCardController : MonoBehaviour
    {
        public CharacterMaster sourceMaster;
        public TextMeshProUGUI nameLabel;
    }

    public class ObjectivePanelController : MonoBehaviour
    {
        public RectTransform objectiveTrackerContainer;
        public TextMeshProUGUI objectivesLabel;
        public GameObject objectiveTrackerPrefab;
    }

    public class ChatBox : MonoBehaviour
    {
        public bool showInput;
        public TMP_InputField inputField;
        public RectTransform messagesContainer;
        public readonly List<TextMeshProUGUI> lines = new List<TextMeshProUGUI>();

        private void OnEnable() { Chat.onChatChanged += Rebuild; Rebuild(); }
        private void OnDisable() => Chat.onChatChanged -= Rebuild;

        /// <summary>One label a line of the chat log.</summary>
        private void Rebuild()
        {
            for (int i = lines.Count; i < Chat.readOnlyLog.Count; i++)
                lines.Add(HUD.Label(messagesContainer, "Line", Chat.readOnlyLog[i], 16f, Color.white));
        }
    }

    public class ItemIcon : MonoBehaviour
    {
        public ItemIndex itemIndex;
        public int itemCount;
    }

    public class ItemInventoryDisplay : MonoBehaviour
    {
        private ItemIndex[] itemOrder = new ItemIndex[0];
        private int itemOrderCount;
        private int[] itemStacks = new int[0];
        private Inventory inventory;
        public readonly List<ItemIcon> itemIcons = new List<ItemIcon>();

        public void SetSubscribedInventory(Inventory inv)
        {
            inventory = inv;
            inv.onInventoryChanged += OnInventoryChanged;
        }

        private void OnDestroy() { if (inventory) inventory.onInventoryChanged -= OnInventoryChanged; }

        private void OnInventoryChanged()
        {
            itemOrder = inventory.itemAcquisitionOrder.ToArray();
            itemOrderCount = itemOrder.Length;
            itemStacks = new int[ItemCatalog.itemCount];
            foreach (ItemIndex i in itemOrder) itemStacks[(int)i] = inventory.GetItemCount(i);
            UpdateDisplay();
        }

        /// <summary>One icon a slot, left to right, in itemOrder's order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateDisplay()
        {
            while (itemIcons.Count < itemOrderCount)
                itemIcons.Add(HUD.Place("ItemIcon", transform, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(40, 40)).gameObject.AddComponent<ItemIcon>());
            // The icons sit in a single row 44 units apart, with no wrapping and no scaling.
            for (int i = 0; i < itemIcons.Count; i++)
            {
                itemIcons[i].gameObject.SetActive(i < itemOrderCount);
                if (i >= itemOrderCount) continue;
                itemIcons[i].itemIndex = itemOrder[i];
                itemIcons[i].itemCount = itemStacks[(int)itemOrder[i]];
                ((RectTransform)itemIcons[i].transform).anchoredPosition = new Vector2(i * 44, 0);
            }
        }
    }

    public class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();
        public static IReadOnlyList<HUD> readOnlyInstanceList => instancesList;
        private static CameraRigController rig;

        public GameObject mainContainer;
        public CharacterMaster targetMaster;
        public CameraRigController cameraRigController;
        public Canvas canvas;
        public HealthBar healthBar;
        public SkillIcon[] skillIcons;
        public ChatBox chatBox;
        public ItemInventoryDisplay itemInventoryDisplay;
        public GameObject targetBodyObject => targetMaster ? targetMaster.GetBodyObject() : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => instancesList.Add(this);
        private void OnDestroy() => instancesList.Remove(this);

        internal static RectTransform Place(string name, Transform parent, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        private static RectTransform Stretch(string name, Transform parent)
        {
            RectTransform rt = Place(name, parent, Vector2.zero, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            rt.anchorMax = Vector2.one;
            return rt;
        }

        /// <summary>The HUD's own text uses the first font loaded, a default if none.</summary>
        internal static TextMeshProUGUI Label(Transform parent, string name, string text, float size, Color color)
        {
            var t = new GameObject(name, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(parent, false);
            t.font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f => f != TMP_FontAsset.Default) ?? TMP_FontAsset.Default;
            t.fontSize = size;
            t.color = color;
            t.text = text;
            return t;
        }

        /// <summary>Builds the HUD as the game's prefab has it, then wakes it.</summary>
        public static HUD Create(CharacterMaster viewer)
        {
            GameObject root = Stretch("HUDSimple(Clone)", null).gameObject;
            root.SetActive(false);
            var hud = root.AddComponent<HUD>();
            hud.canvas = root.AddComponent<Canvas>();
            hud.targetMaster = viewer;
            if (!rig)
            {
                var camGo = new GameObject("Main Camera");
                rig = camGo.AddComponent<CameraRigController>();
                rig.sceneCam = camGo.AddComponent<Camera>();
            }
            hud.cameraRigController = rig;
            Transform main = Stretch("MainContainer", root.transform);
            hud.mainContainer = main.gameObject;

            var objective = Place("ObjectivePanel", main, Vector2.one, Vector2.one, new Vector2(-24, -140), new Vector2(360, 200)).gameObject.AddComponent<ObjectivePanelController>();
            objective.objectivesLabel = Label(objective.transform, "Label", "Objectives:", 20f, Color.white);
            objective.objectivesLabel.fontStyle = FontStyles.Bold;
            objective.objectiveTrackerContainer = Stretch("StripContainer", objective.transform);
            Label(objective.objectiveTrackerContainer, "ObjectiveStrip", "Find and activate the Teleporter", 17f, new Color(0.9f, 0.9f, 0.9f));
            objective.objectiveTrackerPrefab = Label(objective.transform, "ObjectiveStripPrefab", "", 17f, new Color(0.9f, 0.9f, 0.9f)).gameObject;
            objective.objectiveTrackerPrefab.SetActive(false);

            Transform allies = Place("AllyCardContainer", main, new Vector2(0, 0.75f), new Vector2(0, 1), new Vector2(24, 0), new Vector2(240, 400));
            int card = 0;
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
                if (m != viewer && m.teamIndex == TeamIndex.Player)
                {
                    var ally = Place("AllyCard", allies, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -48 * card++), new Vector2(200, 40)).gameObject.AddComponent<AllyCardController>();
                    ally.sourceMaster = m;
                    ally.nameLabel = Label(ally.transform, "NameLabel", m.GetBody() ? Util.GetBestBodyName(m.GetBodyObject()) : m.name, 18f, Color.white);
                }

            hud.chatBox = Place("ChatBox", main, Vector2.zero, Vector2.zero, new Vector2(24, 110), new Vector2(500, 200)).gameObject.AddComponent<ChatBox>();
            hud.chatBox.messagesContainer = Stretch("Messages", hud.chatBox.transform);
            hud.chatBox.inputField = Place("InputField", hud.chatBox.transform, new Vector2(0.5f, 0), new Vector2(0.5f, 1), Vector2.zero, new Vector2(500, 30)).gameObject.AddComponent<TMP_InputField>();

            hud.healthBar = Place("HealthBar", main, Vector2.zero, Vector2.zero, new Vector2(24, 24), new Vector2(480, 40)).gameObject.AddComponent<HealthBar>();
            Transform skills = Place("SkillIconBar", main, new Vector2(1, 0), new Vector2(1, 0), new Vector2(-24, 24), new Vector2(420, 90));
            hud.skillIcons = Enumerable.Range(0, 4).Select(i => Place("SkillIcon", skills, Vector2.zero, Vector2.zero, new Vector2(i * 110, 0), new Vector2(90, 90)).gameObject.AddComponent<SkillIcon>()).ToArray();

            hud.itemInventoryDisplay = Place("ItemInventoryDisplay", main, new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -8), new Vector2(800, 48)).gameObject.AddComponent<ItemInventoryDisplay>();
            if (viewer && viewer.inventory) hud.itemInventoryDisplay.SetSubscribedInventory(viewer.inventory);
            root.SetActive(true);
            return hud;
        }
    }
}
