/*
 * Attaches each HUD add-on to a RoR2 HUD at most once, and keeps per-HUD progress in a Marker
 * component on the HUD object. AttachAll walks the Features table in order and calls each Attach
 * delegate. A success is recorded as done. A throw counts an attempt, deletes any child objects
 * the feature left behind by its object name, and is logged. A feature is retried on later calls
 * until it succeeds or has used MaxAttempts tries on that HUD, while ErrorOnce is a shared logger
 * other components use to report a repeating error only the first time.
 */
using System;
using System.Collections.Generic;
using RoR2.UI;
using UnityEngine;

namespace RarityHUD
{
    internal static class Attacher
    {
        /// <summary>
        /// Counted per feature and per HUD; after the third failed call the feature is skipped on
        /// that HUD from then on.
        /// </summary>
        private const int MaxAttempts = 3;

        private struct Feature
        {
            public string Name;
            public string ObjectName;
            public Action<HUD> Attach;
        }

        private class Marker : MonoBehaviour
        {
            public readonly HashSet<string> Done = new HashSet<string>();
            public readonly Dictionary<string, int> Attempts = new Dictionary<string, int>();
        }

        /// <summary>
        /// RemovePartial finds a failed feature's leftovers by matching GameObject names against
        /// ObjectName.
        /// </summary>
        private static readonly Feature[] Features =
        {
            new Feature { Name = "Stats", ObjectName = "RarityHUD_StatsPanel", Attach = StatsPanel.Attach },
            new Feature { Name = "Friend DPS", ObjectName = "RarityHUD_DpsOverlay", Attach = DpsOverlay.Attach },
            new Feature { Name = "Chat hider", ObjectName = "RarityHUD_ChatHider", Attach = ChatHider.Attach },
            new Feature { Name = "Boss bubbles", ObjectName = "RarityHUD_BossBubbles", Attach = BossBubbles.Attach },
        };

        /// <summary>
        /// Static, so deduplication spans every HUD rather than resetting per HUD.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        public static void AttachAll(HUD hud)
        {
            if (!hud || !hud.mainContainer) return;
            Marker marker = hud.GetComponent<Marker>();
            // Fast path once every feature has succeeded on this HUD; a feature that gave up keeps
            // Done short, so such a HUD still walks the loop but skips everything.
            if (marker && marker.Done.Count == Features.Length) return;
            if (!marker) marker = hud.gameObject.AddComponent<Marker>();

            List<string> attached = null;
            foreach (Feature feature in Features)
            {
                if (marker.Done.Contains(feature.Name)) continue;
                int tries;
                marker.Attempts.TryGetValue(feature.Name, out tries);
                if (tries >= MaxAttempts) continue;
                // The count is bumped before the call so a throwing attempt still counts: tries 0,
                // 1, 2 log attempts 1/3, 2/3, 3/3, and the third failure reports giving up.
                marker.Attempts[feature.Name] = tries + 1;
                try
                {
                    feature.Attach(hud);
                    marker.Done.Add(feature.Name);
                    if (attached == null) attached = new List<string>();
                    attached.Add(feature.Name);
                }
                catch (Exception e)
                {
                    RemovePartial(hud, feature.ObjectName);
                    bool givingUp = tries + 1 >= MaxAttempts;
                    Plugin.Log.LogError(string.Format("[{0}] setup failed (attempt {1}/{2}{3}):\n{4}",
                        feature.Name, tries + 1, MaxAttempts, givingUp ? ", giving up on this HUD" : ", will retry", e));
                }
            }
            if (attached != null)
                Plugin.Log.LogInfo("Attached to HUD '" + hud.name + "': " + string.Join(", ", attached));
        }

        private static void RemovePartial(HUD hud, string objectName)
        {
            try
            {
                foreach (Transform t in hud.GetComponentsInChildren<Transform>(true))
                    if (t && t.name == objectName) UnityEngine.Object.Destroy(t.gameObject);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't clean up '" + objectName + "': " + e.Message);
            }
        }

        public static void ErrorOnce(string where, Exception e)
        {
            // Exceptions with the same location, type name and message share a key, so repeats
            // from a per-frame caller are logged once even if their stack traces differ.
            string key = where + ":" + e.GetType().Name + ":" + e.Message;
            if (reported.Add(key))
                Plugin.Log.LogError(string.Format("[{0}] error (shown once):\n{1}", where, e));
        }
    }
}
