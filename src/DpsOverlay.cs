using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace RarityHUD
{
    // friend DPS display, two panels fed by DpsTracker:
    //   - ally cards: each ally's DPS beside their health card
    //   - overhead: one screen space label per connected player above their
    //     character, optionally capped by DpsOverheadMaxDistance
    internal class DpsOverlay : MonoBehaviour
    {
        // where the overhead labels live, first sibling in the main container
        // so the rest of the HUD draws over them
        RectTransform overheadRoot;
        HUD hud;
        TMP_FontAsset font;

        Dictionary<AllyCardController, TextMeshProUGUI> cardLabels
            = new Dictionary<AllyCardController, TextMeshProUGUI>();
        Dictionary<CharacterMaster, TextMeshProUGUI> overheadLabels
            = new Dictionary<CharacterMaster, TextMeshProUGUI>();
        // reused each refresh so the 4Hz scan allocates nothing
        readonly List<AllyCardController> cardScratch = new List<AllyCardController>();
        readonly List<AllyCardController> goneCards = new List<AllyCardController>();
        readonly HashSet<CharacterMaster> seen = new HashSet<CharacterMaster>();
        readonly List<CharacterMaster> deadMasters = new List<CharacterMaster>();

        // amber labels
        static readonly Color DpsColor = new Color(1f, 0.82f, 0.35f);

        /// <summary>
        /// starts at zero, so the first frame scans the ally cards right away.
        /// </summary>
        float scanTimer;
        const float TextInterval = 0.2f;  // overhead text change rate

        // overhead text refresh throttle
        float overheadTextTimer;
        /// <summary>
        /// starts true because no overhead label exists yet, so there is nothing to hide.
        /// </summary>
        bool overheadHidden = true;

        // creates the overlay under the HUD's main container
        public static void Attach(HUD hud)
        {
            // Unity's null check, also true for a destroyed HUD or container, and no overlay is
            // made then.
            if (!hud || !hud.mainContainer) return;
            var go = new GameObject("RarityHUD_DpsOverlay", typeof(RectTransform));
            go.transform.SetParent(hud.mainContainer.transform, false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // stretched over the whole container, so label positions computed in its local space
            // span the full HUD area.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.SetAsFirstSibling();

            var overlay = go.AddComponent<DpsOverlay>();
            overlay.hud = hud;
            overlay.overheadRoot = rect;
            // the first TextMeshProUGUI in the HUD, inactive ones included. If none exists, the
            // labels keep TextMeshPro's default font.
            var template = hud.GetComponentInChildren<TextMeshProUGUI>(true);
            if (template) overlay.font = template.font;
        }

        // per element gate: needs the master toggle on AND the element itself
        // selected, so each panel has its own switch and a shared on/off
        bool CardsOn => Plugin.DpsEnabled.Value && (Plugin.FriendDps.Value == Plugin.FriendDpsMode.AllyCards
                                                    || Plugin.FriendDps.Value == Plugin.FriendDpsMode.Both);
        bool OverheadOn => Plugin.DpsEnabled.Value && (Plugin.FriendDps.Value == Plugin.FriendDpsMode.Overhead
                                                       || Plugin.FriendDps.Value == Plugin.FriendDpsMode.Both);

        TextMeshProUGUI MakeLabel(Transform parent, string name, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var label = go.AddComponent<TextMeshProUGUI>();
            if (font) label.font = font;
            label.fontSize = size;
            label.color = DpsColor;
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Overflow;
            // labels ignore pointer raycasts so they never block clicks on the HUD beneath.
            label.raycastTarget = false;
            // outline width only on a label that is active and enabled
            if (label.isActiveAndEnabled) label.outlineWidth = 0.25f;
            label.outlineColor = new Color32(0, 0, 0, 220);
            return label;
        }

        void Update()
        {
            // an exception here ends only this frame's update, and the next frame runs again.
            try { UpdateInner(); }
            catch (System.Exception e) { Attacher.ErrorOnce("Friend DPS", e); }
        }

        void UpdateInner()
        {
            // ally cards rescan at 4Hz, the overhead panel updates every frame
            scanTimer -= Time.unscaledDeltaTime;
            if (scanTimer <= 0f)
            {
                // 0.25 s between scans gives the 4Hz rate. Unscaled time keeps it steady when the
                // game's time scale changes.
                scanTimer = 0.25f;
                UpdateCards();
            }
            UpdateOverhead();
        }

        void UpdateCards()
        {
            // drop destroyed cards or labels, collected first since the
            // dictionary can't change while it is iterated
            goneCards.Clear();
            // Unity's overloaded null check, so destroyed cards and labels count as null here.
            foreach (var kv in cardLabels)
                if (!kv.Key || !kv.Value) goneCards.Add(kv.Key);
            foreach (var c in goneCards) cardLabels.Remove(c);
            goneCards.Clear();

            // disabled labels are only hidden, so switching back on reuses them.
            if (!CardsOn)
            {
                foreach (var l in cardLabels.Values)
                    if (l.gameObject.activeSelf) l.gameObject.SetActive(false);
                return;
            }

            // fills the reused list, inactive cards skipped
            hud.GetComponentsInChildren(false, cardScratch);
            foreach (var card in cardScratch)
            {
                var master = card.sourceMaster;
                if (!master) continue;
                // players show their credited DPS, other allies their own
                bool showTeam = master.playerCharacterMasterController;
                // one label per card, created on first sight and kept until the card or label
                // is destroyed.
                if (!cardLabels.TryGetValue(card, out var label))
                {
                    label = MakeLabel(card.transform, "RarityHUD_Dps", 18f);
                    // the card's own name font wins over the HUD template font.
                    if (card.nameLabel) label.font = card.nameLabel.font;
                    var r = label.rectTransform;
                    // anchored to the card's right edge and pivoted on its left, so the label
                    // starts 8 px right of the card, vertically centered.
                    r.anchorMin = r.anchorMax = new Vector2(1f, 0.5f);
                    r.pivot = new Vector2(0f, 0.5f);
                    r.anchoredPosition = new Vector2(8f, 0f);
                    r.sizeDelta = new Vector2(120f, 24f);
                    label.alignment = TextAlignmentOptions.MidlineLeft;
                    cardLabels[card] = label;
                }

                // GetDps may include minion damage credited to the player, GetOwnDps never
                // does.
                float dps = showTeam ? DpsTracker.GetDps(master) : DpsTracker.GetOwnDps(master);
                if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                SetText(label, DpsTracker.Format(dps) + " DPS");
            }
            // emptied so the list holds no card references between scans.
            cardScratch.Clear();
        }

        /// <summary>
        /// assigning text makes TextMeshPro rebuild the mesh, so an unchanged string is skipped.
        /// </summary>
        static void SetText(TextMeshProUGUI label, string s)
        { if (label.text != s) label.text = s; }

        void UpdateOverhead()
        {
            // the scene camera of the HUD's camera rig
            Camera cam = !hud.cameraRigController ? null : hud.cameraRigController.sceneCam;

            // the hide pass runs once per switch-off, and overheadHidden keeps it from walking the
            // labels every frame.
            if (!OverheadOn || !cam)
            {
                if (!overheadHidden)
                {
                    foreach (var l in overheadLabels.Values)
                        if (l && l.gameObject.activeSelf) l.gameObject.SetActive(false);
                    overheadHidden = true;
                }
                return;
            }
            overheadHidden = false;

            // the viewed player gets no label, an overlay canvas takes no camera
            Canvas canvas = hud.canvas;
            Camera uiCam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            CharacterMaster targetMaster = hud.targetMaster;

            Vector3 cp = cam.transform.position;
            float maxDist = Plugin.DpsOverheadMaxDistance.Value;
            overheadTextTimer -= Time.unscaledDeltaTime;
            // true at most once per TextInterval, so at 0.2 s that is 5 text updates per second
            // while positions move every frame.
            bool retext = overheadTextTimer <= 0f;
            if (retext) overheadTextTimer = TextInterval;

            seen.Clear();
            // one label per connected player, keyed by master
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc ? pcmc.master : null;
                if (!master || master == targetMaster) continue;
                var body = master.GetBody();
                // no label for dead or bodiless players. An existing one gets hidden by the unseen
                // pass below.
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;

                // above the body plus the configured height
                Vector3 worldPos = body.corePosition + Vector3.up
                                   * (body.radius + 1.6f + Plugin.DpsOverheadHeight.Value);
                // measured from the camera to the label point, not to the body.
                float dist = Vector3.Distance(cp, worldPos);
                // a max distance of zero or less disables the cap.
                if (maxDist > 0f && dist > maxDist) continue;

                Vector3 sp = cam.WorldToScreenPoint(worldPos);
                // a point behind the camera has z at or below zero and would otherwise get a
                // mirrored screen position.
                if (sp.z <= 0f) continue;

                bool created = false;
                // a destroyed label is replaced and its dictionary entry overwritten.
                if (!overheadLabels.TryGetValue(master, out var label) || !label)
                {
                    // the display name only names the GameObject.
                    label = MakeLabel(overheadRoot, "Dps_" + pcmc.GetDisplayName(), 20f);
                    label.alignment = TextAlignmentOptions.Center;
                    var rect = label.rectTransform;
                    rect.sizeDelta = new Vector2(160f, 26f);
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                    overheadLabels[master] = label;
                    created = true;
                }
                // on failure the player is not marked seen, so the label gets hidden below, a
                // freshly created one included.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    overheadRoot, sp, uiCam, out Vector2 lp)) continue;
                label.rectTransform.anchoredPosition = lp;
                // text only every TextInterval, on creation, or when reshown
                if (retext || created || !label.gameObject.activeSelf)
                    SetText(label, DpsTracker.Format(DpsTracker.GetDps(master)) + " DPS");

                // closer players get larger labels, clamped
                float scale = Mathf.Clamp(30f / Mathf.Max(dist, 1f), 0.6f, 1.1f);
                // distance 30 gives scale 1.0, distance 60 gives 0.5 which clamps to 0.6, and
                // anything under about 27.3 hits the 1.1 cap.
                label.rectTransform.localScale = new Vector3(scale, scale, scale);

                // shown only after the text is set, since the reshown test above has to see the
                // inactive state first.
                if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                // only labels marked here stay visible after this frame's pass.
                seen.Add(master);
            }

            // labels of destroyed masters are removed, unseen ones hidden
            deadMasters.Clear();
            foreach (var kv in overheadLabels)
            {
                // key or label destroyed: the label object goes too and the entry is removed after
                // the loop.
                if (!kv.Key || !kv.Value)
                {
                    if (kv.Value) Object.Destroy(kv.Value.gameObject);
                    deadMasters.Add(kv.Key);
                    continue;
                }
                // unseen labels are hidden but kept, so a player coming back into view reuses
                // theirs.
                if (!seen.Contains(kv.Key) && kv.Value.gameObject.activeSelf)
                    kv.Value.gameObject.SetActive(false);
            }
            foreach (var m in deadMasters) overheadLabels.Remove(m);
            deadMasters.Clear();
        }
    }
}
