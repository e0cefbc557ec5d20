// Stand-in for the game's characters and run: masters, bodies, teams, stats, catalogs, language,
// damage events, the run and its stages. Bodies hold plain stat values that the host sets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }
    public enum BodyIndex { None = -1 }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public static TeamIndex GetObjectTeam(GameObject go) => go && go.GetComponent<TeamComponent>() is { } t && t ? t.teamIndex : TeamIndex.None;
    }

    public class CharacterMotor : MonoBehaviour
    {
        public int jumpCount;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health = 1f;
        public bool alive => health > 0f;

        /// <summary>On the host: a damage report, then the message every client gets, its own
        /// included. On a client only the message arrives.</summary>
        public void TakeDamage(GameObject attacker, float damage)
        {
            if (NetworkServer.active)
            {
                CharacterMaster am = attacker && attacker.GetComponent<CharacterBody>() is { } ab && ab ? ab.master : null;
                GlobalEventManager.ServerDamageDealt(new DamageReport
                {
                    attackerMaster = am,
                    attackerOwnerMaster = am && am.minionOwnership ? am.minionOwnership.ownerMaster : null,
                    attackerTeamIndex = TeamComponent.GetObjectTeam(attacker),
                    victimTeamIndex = TeamComponent.GetObjectTeam(gameObject),
                    damageDealt = damage,
                });
            }
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { attacker = attacker, victim = gameObject, damage = damage });
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        /// <summary>
        /// The host sets these plain fields directly, and Host.Game.Stat finds them by reflection;
        /// in the game they are properties with private setters that the body computes itself.
        /// </summary>
        public float damage = 12f, attackSpeed = 1f, crit = 1f, critMultiplier = 2f, bleedChance, armor = 20f,
            maxHealth = 110f, maxShield, regen = 1f, moveSpeed = 7f, level = 1f, radius = 1f;
        public int maxJumpCount = 1;
        public string baseNameToken;
        public BodyIndex bodyIndex;
        public CharacterMaster master;
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 corePosition => transform.position;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class CharacterMaster : MonoBehaviour
    {
        /// <summary>
        /// This is a mutable List that any caller can change, unlike the game's read-only
        /// collection.
        /// </summary>
        public static readonly List<CharacterMaster> readOnlyInstancesList = new List<CharacterMaster>();
        public float luck;
        public TeamIndex teamIndex;
        private CharacterBody body;
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public Stats.PlayerStatsComponent playerStatsComponent => GetComponent<Stats.PlayerStatsComponent>();
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body;
        public GameObject GetBodyObject() => body ? body.gameObject : null;

        private void OnEnable() => readOnlyInstancesList.Add(this);
        private void OnDisable() => readOnlyInstancesList.Remove(this);

        /// <summary>A master named NAME and its body (body name BODY, shown as NAME); players get a
        /// player controller and stats, minions their owner.</summary>
        public static CharacterMaster Spawn(string name, string bodyName, TeamIndex team, bool player, CharacterMaster owner = null)
        {
            var go = new GameObject(name);
            if (player) go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = team;
            if (owner) go.AddComponent<MinionOwnership>().ownerMaster = owner;
            if (player) { go.AddComponent<Stats.PlayerStatsComponent>(); go.AddComponent<PlayerCharacterMasterController>().displayName = name; }
            var bodyGo = new GameObject(bodyName);
            bodyGo.AddComponent<TeamComponent>().teamIndex = team;
            bodyGo.AddComponent<CharacterMotor>();
            bodyGo.AddComponent<HealthComponent>();
            master.body = bodyGo.AddComponent<CharacterBody>();
            master.body.master = master;
            master.body.baseNameToken = name;
            master.body.bodyIndex = BodyCatalog.FindOrAdd(bodyName);
            return master;
        }

        /// <summary>The body dies; a master without a player behind it ends with it.</summary>
        public void Die()
        {
            if (body) body.healthComponent.health = 0f;
            if (!playerCharacterMasterController) { Destroy(GetBodyObject()); Destroy(gameObject); }
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        internal string displayName;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public string GetDisplayName() => displayName;
        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public int shrineBonusStacks;
        private void Awake() => instance = this;
    }

    public static class BodyCatalog
    {
        private static readonly List<string> names = new List<string>();
        public static string GetBodyName(BodyIndex i) => i >= 0 && (int)i < names.Count ? names[(int)i] : null;

        internal static BodyIndex FindOrAdd(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return (BodyIndex)names.IndexOf(name);
        }
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        /// <summary>An unknown token comes back as itself.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string s) ? s : token;
    }

    public static class Util
    {
        public static string GetBestBodyName(GameObject bodyObject) =>
            bodyObject && bodyObject.GetComponent<CharacterBody>() is { } b && b ? Language.GetString(b.baseNameToken) : "???";
    }

    public class DamageReport
    {
        public CharacterMaster attackerMaster, attackerOwnerMaster;
        public TeamIndex attackerTeamIndex, victimTeamIndex;
        public float damageDealt;
    }

    public class DamageDealtMessage
    {
        public GameObject attacker, victim;
        public float damage;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageDealtMessage> onClientDamageNotified;
        internal static void ServerDamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r);
        internal static void ClientDamageNotified(DamageDealtMessage m) => onClientDamageNotified?.Invoke(m);
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunDestroyGlobal;
        private void Awake() => instance = this;
        private void OnDestroy() => onRunDestroyGlobal?.Invoke(this);
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        private static Stage current;
        private void Start() => onStageStartGlobal?.Invoke(this);

        /// <summary>The old stage and HUD go, a new HUD is made for the viewer, and the new stage
        /// starts on the next frame.</summary>
        public static void Load(CharacterMaster viewer)
        {
            if (current) DestroyImmediate(current.gameObject);
            foreach (UI.HUD hud in UI.HUD.readOnlyInstanceList.ToArray()) DestroyImmediate(hud.gameObject);
            if (!Run.instance) new GameObject("Run").AddComponent<Run>();
            current = new GameObject("Stage").AddComponent<Stage>();
            UI.HUD.Create(viewer);
        }
    }

    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Boss, Lunar, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier, Cursed, Page, Hex, NoTier }

    public class ItemDef
    {
        public string name;
        public ItemTier tier;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();
        /// <summary>Null for an unknown index.</summary>
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < defs.Count ? defs[(int)i] : null;
        public static int itemCount => defs.Count;

        /// <summary>Defines the item, or gives a defined one its new tier.</summary>
        public static ItemIndex Define(string name, ItemTier tier)
        {
            int i = defs.FindIndex(d => d.name == name);
            if (i < 0) { defs.Add(new ItemDef { name = name }); i = defs.Count - 1; }
            defs[i].tier = tier;
            return (ItemIndex)i;
        }
    }

    public class Inventory : MonoBehaviour
    {
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        private readonly Dictionary<ItemIndex, int> stacks = new Dictionary<ItemIndex, int>();
        public event Action onInventoryChanged;
        public int GetItemCount(ItemIndex i) => stacks.TryGetValue(i, out int n) ? n : 0;

        /// <summary>Replaces the contents with these items, in pickup order.</summary>
        public void SetItems(IEnumerable<(ItemIndex item, int count)> items)
        {
            itemAcquisitionOrder.Clear();
            stacks.Clear();
            foreach (var (item, count) in items)
            {
                if (!stacks.ContainsKey(item)) itemAcquisitionOrder.Add(item);
                stacks[item] = GetItemCount(item) + count;
            }
            onInventoryChanged?.Invoke();
        }
    }
}

namespace RoR2.Stats
{
    public class StatDef
    {
        public static readonly StatDef totalKills = new StatDef();
    }

    public class StatSheet
    {
        private readonly Dictionary<StatDef, ulong> values = new Dictionary<StatDef, ulong>();
        public ulong GetStatValueULong(StatDef def) => values.TryGetValue(def, out ulong v) ? v : 0;
        public void SetStatValueFromString(StatDef def, string value) => values[def] = ulong.Parse(value);
    }

    public class PlayerStatsComponent : MonoBehaviour
    {
        public StatSheet currentStats = new StatSheet();
    }
}
