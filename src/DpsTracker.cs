using System.Collections.Generic;
using UnityEngine.Networking;
using RoR2;
using UnityEngine;

namespace RarityHUD
{
    // damage sum per player master over a sliding window. the server counts
    // damage reports, clients count the damage messages they receive.
    // minion damage can be credited to the owner.
    internal static class DpsTracker
    {
        /// <summary>
        /// hits in arrival order, with Sum kept equal to the total damage still queued.
        /// </summary>
        class Window
        {
            /// <summary>
            /// key is the Time.time of the hit, value its damage.
            /// </summary>
            public readonly Queue<KeyValuePair<float, float>> Hits = new Queue<KeyValuePair<float, float>>();
            public double Sum;
        }

        static readonly Dictionary<CharacterMaster, Window> windows = new Dictionary<CharacterMaster, Window>();
        // damage dealt by the master itself, minions not credited to an owner
        static readonly Dictionary<CharacterMaster, Window> ownWindows = new Dictionary<CharacterMaster, Window>();
        static readonly List<CharacterMaster> scratch = new List<CharacterMaster>();

        /// <summary>
        /// never under 0.5 s, which also keeps the division in Rate off zero.
        /// </summary>
        static float WindowSeconds => Mathf.Max(0.5f, Plugin.DpsWindow.Value);

        public static void Init()
        {
            GlobalEventManager.onServerDamageDealt += OnServerDamage;
            GlobalEventManager.onClientDamageNotified += OnClientDamage;
            // fresh meters every run
            Run.onRunDestroyGlobal += _ => Clear();
            // prunes dead masters per stage, not per frame
            Stage.onStageStartGlobal += _ => Prune();
            // turning the meter off wipes both maps, so re-enabling starts from zero.
            Plugin.DpsEnabled.SettingChanged += (_, __) => { if (!Plugin.DpsEnabled.Value) Clear(); };
        }

        static void Clear() { windows.Clear(); ownWindows.Clear(); }

        // server: every damage report between different teams
        static void OnServerDamage(DamageReport report)
        {
            // the NetworkServer.active test splits the two handlers, so a host counts each hit
            // only through this one.
            if (!Plugin.DpsEnabled.Value || !NetworkServer.active
                || report == null || report.victimTeamIndex == report.attackerTeamIndex) return;

            // the own meter always takes the attacker itself, the credited
            // meter may take the minion's owner
            AddOwn(report.attackerMaster, report.damageDealt);
            // the owner when minions are included and one exists, otherwise the attacker.
            var credited = (Plugin.DpsIncludeMinions.Value && report.attackerOwnerMaster)
                ? report.attackerOwnerMaster : report.attackerMaster;
            Add(credited, report.damageDealt);
        }

        // client: damage messages from the server, damage reports only run
        // on the server
        static void OnClientDamage(DamageDealtMessage msg)
        {
            if (!Plugin.DpsEnabled.Value || NetworkServer.active || msg == null || !msg.attacker) return;
            var ab = msg.attacker.GetComponent<CharacterBody>();
            if (!ab || !ab.master) return;
            // mirrors the server's team filter when the victim is known
            if (msg.victim)
            {
                var vt = TeamComponent.GetObjectTeam(msg.victim);
                // same-team hits are dropped. With no victim object every hit counts.
                if (vt == ab.teamComponent?.teamIndex) return;
            }

            var master = ab.master;
            AddOwn(master, msg.damage);
            if (Plugin.DpsIncludeMinions.Value && master.minionOwnership && master.minionOwnership.ownerMaster)
                master = master.minionOwnership.ownerMaster;
            Add(master, msg.damage);
        }

        static bool Valid(float dmg) => dmg > 0f && !float.IsInfinity(dmg) && !float.IsNaN(dmg);

        static void Add(CharacterMaster master, float dmg)
        {
            if (!master || !Valid(dmg)) return;
            // credited meters only exist for player masters.
            if (!master.playerCharacterMasterController) return;
            Push(windows, master, dmg);
        }

        static void AddOwn(CharacterMaster master, float dmg)
        {
            if (!master || !Valid(dmg)) return;
            // own meters take any master on the player team, so allied minions get one too.
            if (master.teamIndex != TeamIndex.Player) return;
            Push(ownWindows, master, dmg);
        }

        static void Push(Dictionary<CharacterMaster, Window> map, CharacterMaster master, float dmg)
        {
            if (!map.TryGetValue(master, out var w)) map[master] = w = new Window();
            float now = Time.time;
            // expiring on every push keeps the queue bounded by the window even when nobody reads
            // it.
            Expire(w, now - WindowSeconds);
            w.Hits.Enqueue(new KeyValuePair<float, float>(now, dmg));
            w.Sum += dmg;
        }

        static void Expire(Window w, float cutoff)
        {
            while (w.Hits.Count > 0 && w.Hits.Peek().Key < cutoff)
                w.Sum -= w.Hits.Dequeue().Value;
            if (w.Hits.Count == 0) w.Sum = 0f; // float drift guard
        }

        // a master's own damage rate, shown on non-player ally cards
        public static float GetOwnDps(CharacterMaster master)
        {
            if (!master || !ownWindows.TryGetValue(master, out var w)) return 0f;
            return Rate(w);
        }

        /// <summary>Damage per second for a player master over the window.</summary>
        public static float GetDps(CharacterMaster master)
        {
            if (!master || !windows.TryGetValue(master, out var w)) return 0f;
            return Rate(w);
        }

        static float Rate(Window w)
        {
            float window = WindowSeconds;
            Expire(w, Time.time - window);
            // 3000 damage within a 5 s window gives 600 DPS. The Max guards against a slightly
            // negative Sum from float drift.
            return Mathf.Max(0f, (float)w.Sum) / window;
        }

        static void Prune()
        {
            PruneMap(windows);
            PruneMap(ownWindows);
        }

        static void PruneMap(Dictionary<CharacterMaster, Window> map)
        {
            scratch.Clear();
            // Unity's null check finds masters destroyed since the last stage.
            foreach (var k in map.Keys)
                if (!k) scratch.Add(k);
            foreach (var k in scratch) map.Remove(k);
            scratch.Clear();
        }

        /// <summary>0 decimals, honors the shorten display toggle.</summary>
        public static string Format(float dps) => NumberFormat.Format(dps, "0");
    }
}
