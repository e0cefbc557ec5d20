/*
 * Shows chat lines as speech bubbles on each HUD. Attach gives every HUD one component with a
 * full-size layer and a font taken from that HUD, and the component puts itself in a static list
 * while it is enabled. Show passes a line to every listed instance. Add removes any earlier bubble
 * from the same speaker, then builds a frosted background, a styled name and a hidden body text.
 * Each frame, Tick ages every bubble, reveals its text, fades it, and moves it toward the
 * speaker's head on screen or into a stack between the health bar and the skill bar.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RarityHUD;

// Speech bubbles shown over a boss's head, or stacked in a fixed HUD slot, fading out after a while.
internal class BossBubbles : MonoBehaviour
{
    // =========================================================================
    //  Frosted bubble style
    // =========================================================================
    private static Sprite frosted;
    /// <summary>
    /// Live bubbles for this HUD. Add appends to the list and Tick removes entries, always walking
    /// backward so RemoveAt never skips an entry.
    /// </summary>
    private readonly List<Bubble> bubbles = new List<Bubble>();

    /// <summary>
    /// Attach sets hud, layer and font; if no TextMeshProUGUI was found, font stays null and Label
    /// leaves the label's font unset.
    /// </summary>
    private HUD hud;
    private RectTransform layer;
    private TMP_FontAsset font;

    internal static Sprite Frosted()
    {
        // The sprite is built once and shared; Unity's bool check also rebuilds it if the cached
        // sprite was destroyed.
        if (frosted) return frosted;
        const int s = 64;
        var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "RarityHUD_Frosted" };
        var px = new Color[s * s];
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                // Each pixel is measured against the nearest point of the inner square from 18 to
                // 46, and alpha falls from 1 to 0 as that distance goes from 14 to 18. For
                // example, x=0, y=32 gives distance 17.5 and alpha 0.125, x=4 gives alpha 1, and
                // the corner pixel gives distance 24.7 and alpha 0, so the result is a rounded
                // rectangle with a 4px soft edge.
                float cx = Mathf.Clamp(x + 0.5f, 18f, s - 18f), cy = Mathf.Clamp(y + 0.5f, 18f, s - 18f);
                float dist = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                px[y * s + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((18f - dist) / 4f));
            }
        tex.SetPixels(px);
        // No mipmaps, and the pixel data is made unreadable after upload, so this texture cannot
        // be written with SetPixels again.
        tex.Apply(false, true);
        // The 24px borders contain the rounded corners and their fade, so 9-slicing stretches only
        // the flat middle.
        return frosted = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(24, 24, 24, 24));
    }

    // Name styling: certain bosses get fitting name effects, everyone else gets a gentle wave.
    private static string NameStyle(string name, GameObject speaker)
    {
        // The lowercased copy is used only for matching, and the first matching rule wins. The
        // brace tags are passed to TextFx.Show in Add, and Add has already replaced a blank name
        // with "???".
        string n = (name ?? "").ToLowerInvariant();
        var cb = speaker ? speaker.GetComponent<CharacterBody>() : null;
        string body = cb ? (BodyCatalog.GetBodyName(cb.bodyIndex)?.ToLowerInvariant() ?? "") : "";
        if (n.Contains("mithrix") || body.StartsWith("brother")) return "{shake}{fancy}<size=115%>" + name + "</size>{/fancy}{/shake}";
        if (n.Contains("false son") || body.Contains("falseson")) return "{wave}{pulse}<size=112%>" + name + "</size>{/pulse}{/wave}";
        if (n.Contains("alloy hunter") || body.Contains("hunter")) return "{robot}{glitch}" + name + "{/glitch}{/robot}";
        if (n.Contains("solus heart") || n.Contains("heart")) return "{glitch}{robot}<size=110%>" + name.ToUpperInvariant() + "</size>{/robot}{/glitch}";
        return "{wave}" + name + "{/wave}";
    }

    // Accent and opacity default to the configured values.
    internal static void ApplyFrostedStyle(Transform bubble) =>
        ApplyFrostedStyle(bubble, BubbleAccent());

    /// <summary>
    /// This overload and the next one fill in the configured opacity and then no solid colour,
    /// ending in the four-argument version.
    /// </summary>
    internal static void ApplyFrostedStyle(Transform bubble, Color accent) =>
        ApplyFrostedStyle(bubble, accent, Plugin.BossBubbleOpacity.Value);

    internal static void ApplyFrostedStyle(Transform bubble, Color accent, float frost) =>
        ApplyFrostedStyle(bubble, accent, frost, null);

    // The bevelled 64px sprite is 9-sliced, so the soft rim keeps its size and the rest stretches.
    internal static void ApplyFrostedStyle(Transform bubble, Color accent, float frost, Color? solid)
    {
        // Each Layer call inserts as first sibling, so Shade ends up drawn behind Tint, and Solid
        // behind both. With frost 0.8, Tint gets alpha 0.28 and Shade gets 0.48.
        float a = Mathf.Clamp01(frost);
        var fill = Layer(bubble, "Tint", Frosted(), new Color(accent.r, accent.g, accent.b, a * 0.35f));
        Layer(bubble, "Shade", Frosted(), new Color(0f, 0f, 0f, a * 0.6f));

        // A solid colour always forces alpha 1 and skips the blur, whatever the blur setting is.
        if (solid is { } opaque)
        {
            // Opaque mode: a fully opaque layer in the given colour, no blur.
            var c = opaque; c.a = 1f;
            Layer(bubble, "Solid", Frosted(), c);
        }
        else if (Plugin.BossBubbleBlur.Value)
        {
            // Translucent styles get a blurred backdrop behind them.
            BackdropBlurImage.AddTo(bubble, Frosted());
        }

        // Accent rim around the tint layer.
        var outline = fill.gameObject.AddComponent<Outline>();
        // The outline sits on the Tint image and is shifted 1.5 units right and down.
        outline.effectColor = new Color(accent.r, accent.g, accent.b, 0.9f);
        outline.effectDistance = new Vector2(1.5f, -1.5f);
    }

    /// <summary>
    /// The config string is parsed as an HTML colour; if parsing fails, the accent is mid grey.
    /// </summary>
    internal static Color BubbleAccent() => ColorUtility.TryParseHtmlString(Plugin.BubbleAccentColor.Value, out var c) ? c : new Color(0.64f, 0.64f, 0.64f);

    /// <summary>
    /// Creates a child image that fills its parent with zero offsets and draws behind the existing
    /// children. It is sliced only when a sprite is given, and it lets clicks pass through.
    /// </summary>
    internal static Image Layer(Transform parent, string name, Sprite sprite, Color color, Material mat = null)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.transform.SetAsFirstSibling();
        // Layout-ignored so our background never steals the vertical group's space from the text.
        go.AddComponent<LayoutElement>().ignoreLayout = true;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.type = sprite ? Image.Type.Sliced : Image.Type.Simple;
        img.color = color;
        img.raycastTarget = false;
        if (mat) img.material = mat;
        return img;
    }

    // The boss bubble lays itself out each frame from the health bar + skill bar corners, and
    // needs those measured against our own layer. Borrow the game's TMP font.
    public static void Attach(HUD hud)
    {
        // Without a HUD or its main container there is nothing to parent to, so no component is
        // added.
        if (!hud || !hud.mainContainer) return;
        var go = new GameObject("RarityHUD_BossBubbles", typeof(RectTransform));
        go.transform.SetParent(hud.mainContainer.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        var bb = go.AddComponent<BossBubbles>();
        bb.hud = hud;
        bb.layer = rt;
        // The search includes inactive children, so the font is found even while parts of the HUD
        // are hidden.
        if (hud.GetComponentInChildren<TextMeshProUGUI>(true) is { } sample) bb.font = sample.font;
    }

    /// <summary>
    /// Shared across all HUDs: OnEnable adds the instance and OnDisable removes it, so disabled or
    /// destroyed components get no lines.
    /// </summary>
    private static readonly List<BossBubbles> instances = new List<BossBubbles>();
    private void OnEnable() => instances.Add(this);
    private void OnDisable() => instances.Remove(this);

    /// <summary>Show a chat line as a bubble over its speaker on every active HUD.</summary>
    public static bool Show(GameObject speaker, string name, string line)
    {
        // Blank lines are rejected. Show returns true when at least one instance accepted the
        // line, and false when none exist or all of them threw.
        if (string.IsNullOrWhiteSpace(line)) return false;
        bool any = false;
        // Iterating over a copy keeps the loop valid if the list changes. Each failure is reported
        // through Attacher.ErrorOnce and does not stop the other instances.
        foreach (var bb in instances.ToArray()) try { bb.Add(speaker, name, line); any = true; } catch (System.Exception e) { Attacher.ErrorOnce("Boss bubbles", e); }
        return any;
    }

    /// <summary>
    /// Creates a top-left, word-wrapped rich-text label that lets clicks pass through, with the
    /// borrowed font when there is one.
    /// </summary>
    private TextMeshProUGUI Label(Transform parent, float size, Color color)
    {
        var go = new GameObject("Text", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        if (font) t.font = font;
        t.fontSize = size;
        t.color = color;
        t.richText = true;
        t.enableWordWrapping = true;
        t.raycastTarget = false;
        t.alignment = TextAlignmentOptions.TopLeft;
        return t;
    }

    /// <summary>
    /// The speaker check means null or destroyed speakers never replace each other, so several
    /// bubbles without a speaker can be shown together.
    /// </summary>
    private void Add(GameObject speaker, string name, string line)
    {
        // One bubble per boss — a new line replaces theirs.
        for (int j = bubbles.Count - 1; j >= 0; j--)
            if (bubbles[j].Speaker == speaker && speaker)
            {
                Destroy(bubbles[j].Rt.gameObject);
                bubbles.RemoveAt(j);
            }

        // Scale goes on localScale, so all the layout numbers below are in unscaled units; Tick
        // divides the slot width by this scale.
        float scale = Plugin.BossBubbleScale.Value;

        var go = new GameObject("Bubble", typeof(RectTransform));
        go.transform.SetParent(layer, false);
        var rt = (RectTransform)go.transform;
        // Pivot at bottom-centre, so bubbles grow up and the tail points at the boss.
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.localScale = Vector3.one * scale;

        // Frosted glass on a 64px bevelled sprite, 9-sliced.
        float frost = Mathf.Clamp01(Plugin.BossBubbleOpacity.Value);
        // Uses the configured accent and opacity; frost above is used only for the tail colour.
        ApplyFrostedStyle(go.transform);

        var group = go.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;

        var vlg = go.AddComponent<VerticalLayoutGroup>();
        // The padding is 22 on the sides, 14 at the top and 18 at the bottom. Width stays at the
        // 560 set below while height follows the content, so the text wraps at 516 units.
        vlg.padding = new RectOffset(22, 22, 14, 18);
        vlg.spacing = 6;
        vlg.childControlWidth = true;
        vlg.childControlHeight = true;
        vlg.childForceExpandWidth = true;
        vlg.childForceExpandHeight = false;
        var csf = go.AddComponent<ContentSizeFitter>();
        csf.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        rt.sizeDelta = new Vector2(560, 100);

        if (string.IsNullOrWhiteSpace(name)) name = "???";
        var nameText = Label(go.transform, 24f, Color.white);
        nameText.fontStyle = FontStyles.Bold;
        nameText.enableWordWrapping = false;
        if (Plugin.BossNameEffects.Value)
        {
            TextFx.ScanFonts(font);
            var fx = nameText.gameObject.AddComponent<TextFx>();
            fx.Bind(nameText);
            // Enabled reads the setting each time it is called, rather than keeping the value from
            // when the bubble was made.
            fx.Enabled = () => Plugin.BossNameEffects.Value;
            fx.CharsPerSecond = 10000f;   // the name appears in full; the body content is the reveal
            fx.Show(NameStyle(name, speaker));
        }
        else nameText.text = name;
        var content = Label(go.transform, 30f, Color.white);
        if (content.isActiveAndEnabled) { content.outlineWidth = 0.18f; content.outlineColor = new Color32(0, 0, 0, 220); }
        content.text = line;
        // The body starts hidden. ForceMeshUpdate fills textInfo now, so characterCount is valid
        // before the first Tick.
        content.maxVisibleCharacters = 0;
        content.ForceMeshUpdate(false, false);

        // Little tail pointing down at the boss's head.
        var tailGo = new GameObject("Tail", typeof(RectTransform));
        tailGo.transform.SetParent(go.transform, false);
        tailGo.AddComponent<LayoutElement>().ignoreLayout = true;
        var tail = (RectTransform)tailGo.transform;
        // The tail is a 22-unit square with no sprite, centred on the bottom edge and turned 45
        // degrees so one corner points down. It uses the Tint layer's colour and alpha.
        tail.anchorMin = tail.anchorMax = new Vector2(0.5f, 0f);
        tail.sizeDelta = new Vector2(22, 22);
        tail.anchoredPosition = new Vector2(0, -2);
        tail.localRotation = Quaternion.Euler(0, 0, 45);
        var tailImg = tailGo.AddComponent<Image>();
        var accent = BubbleAccent();
        tailImg.color = new Color(accent.r, accent.g, accent.b, frost * 0.35f);
        tailImg.raycastTarget = false;

        int total = content.textInfo.characterCount;
        // Lifetime grows with the length of the line.
        bubbles.Add(new Bubble { Speaker = speaker, Rt = rt, Group = group, Text = content, Total = total, Tail = tailGo,
            Life = Mathf.Max(3.0f, Plugin.BossBubbleSeconds.Value + total / 16f) });
    }

    private void Update()
    {
        // Exceptions go to Attacher.ErrorOnce so they do not leave Update.
        try { Tick(); } catch (System.Exception e) { Attacher.ErrorOnce("Boss bubbles", e); }
    }

    /// <summary>
    /// Cached slot measurements: slotValid is false until the first UpdateSlot, and slotTimer
    /// counts down to the next measurement.
    /// </summary>
    private float slotTimer, slotWidth = 560, slotCenterX, slotBottomY;
    private bool slotValid;

    // Screen rect of a hud element in layer space, or false if we can't measure it right now.
    private bool Corners(Component c, out Vector2 min, out Vector2 max)
    {
        // Returns false for a missing or inactive element. Otherwise all four world corners are
        // mapped into the layer, and the min and max cover any rotation or scale.
        min = max = default;
        var rt = c ? c.transform as RectTransform : null;
        if (!rt) return false;
        if (!rt.gameObject.activeInHierarchy) return false;
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        min = new Vector2(float.MaxValue, float.MaxValue);
        max = new Vector2(float.MinValue, float.MinValue);
        foreach (var wc in corners)
        {
            var p = (Vector2)layer.InverseTransformPoint(wc);
            min = Vector2.Min(min, p);
            max = Vector2.Max(max, p);
        }
        return true;
    }

    // The strip between the health bar and the skill bar.
    private void UpdateSlot()
    {
        var r = layer.rect;
        Transform skillBar = null;
        if (hud.skillIcons != null)
            foreach (var s in hud.skillIcons)
                if (s) { skillBar = s.transform.parent; break; }
        // The skill bar is taken as the parent of the first non-null skill icon.
        bool okH = Corners(hud.healthBar, out var h0, out var h1);
        bool okS = Corners(skillBar, out var s0, out var s1);
        // For example, if the health bar's right edge is at -300 and the skill bar's left edge is
        // at 200, the 500-unit gap is over 240. The slot then runs from -276 to 176, so its centre
        // is -50 and its width 452, clamped to 260–640. Its bottom is 8 above the lower of the two
        // bars.
        if (okH && okS && s0.x - h1.x > 240f)
        {
            float left = h1.x + 24f, right = s0.x - 24f;
            slotCenterX = (left + right) * 0.5f;
            slotWidth = Mathf.Clamp(right - left, 260f, 640f);
            slotBottomY = Mathf.Min(h0.y, s0.y) + 8f;
        }
        else
        {
            // Fallback: centred on the layer, 560 wide, 6% of the height above the bottom.
            slotCenterX = r.center.x;
            slotWidth = 560f;
            slotBottomY = r.yMin + r.height * 0.06f;
        }
        slotValid = true;
    }

    private void Tick()
    {
        if (bubbles.Count == 0) return;
        var cam = hud && hud.cameraRigController ? hud.cameraRigController.sceneCam : null;
        var canvas = hud ? hud.canvas : null;
        // An overlay canvas needs a null camera for ScreenPointToLocalPointInRectangle.
        Camera uiCam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var r = layer.rect;
        // Unscaled time keeps bubbles moving and expiring while game time is slowed or paused.
        float dt = Time.unscaledDeltaTime;

        // Fixed slot: between the health bar and the skill bar, re-measured twice a second.
        // Every bubble is resized to the slot's width.
        bool fixedSlot = Plugin.BossBubblePlacement.Value == Plugin.BubblePlacement.BetweenHealthAndSkills;
        slotTimer -= dt;
        // The timer runs in both modes, but the slot is measured only in fixed mode, at most every
        // 0.5 s unless no measurement exists yet.
        if (fixedSlot && (!slotValid || slotTimer <= 0f)) { UpdateSlot(); slotTimer = 0.5f; }
        // The loop runs from newest to oldest, so the newest bubble sits at the slot bottom and
        // each older one is raised by the scaled height plus 8 of those before it.
        float stackBottom = slotBottomY;    // stacks upward, one bubble at a time

        for (int i = bubbles.Count - 1; i >= 0; i--)
        {
            var b = bubbles[i];
            // A bubble whose object was destroyed elsewhere is dropped without aging.
            if (!b.Rt) { bubbles.RemoveAt(i); continue; }
            b.Age += dt;
            if (b.Age >= b.Life) { Destroy(b.Rt.gameObject); bubbles.RemoveAt(i); continue; }

            b.Reveal += dt * 40f;   // chars per second
            b.Text.maxVisibleCharacters = Mathf.Min(b.Total, Mathf.FloorToInt(b.Reveal));

            float fadeIn = Mathf.Clamp01(b.Age / 0.2f);
            float fadeOut = Mathf.Clamp01((b.Life - b.Age) / 0.5f);
            // Fades in over 0.2 s and out over the last 0.5 s. With Life 8 and Age 7.75, the alpha
            // is 0.5.
            b.Group.alpha = Mathf.Min(fadeIn, fadeOut);

            float s = b.Rt.localScale.x;
            Vector2 target;
            if (fixedSlot)
            {
                if (b.Tail && b.Tail.activeSelf) b.Tail.SetActive(false);
                // Dividing by the scale makes the on-screen width match the slot: a 452 slot at
                // scale 1.25 gives 361.6 units. Changes under half a unit are not applied.
                float w = slotWidth / Mathf.Max(0.01f, s);
                if (Mathf.Abs(b.Rt.sizeDelta.x - w) > 0.5f) b.Rt.sizeDelta = new Vector2(w, b.Rt.sizeDelta.y);
                target = new Vector2(slotCenterX, stackBottom);
                stackBottom += b.Rt.rect.height * b.Rt.localScale.y + 8f;
            }
            else
            {
                if (b.Tail && !b.Tail.activeSelf) b.Tail.SetActive(true);
                // Anchors are at the centre, so the default spot is horizontally centred and 28%
                // of the layer height above the middle.
                target = new Vector2(0f, r.height * 0.28f);
                // Track the speaker above its head while it's on screen; otherwise use the default spot.
                var body = b.Speaker ? b.Speaker.GetComponent<CharacterBody>() : null;
                if (body && cam)
                {
                    // The head point is 1.6 body radii plus 2.5 world units above the core. A
                    // negative z means it is behind the camera, so the default spot is kept.
                    var head = body.corePosition + Vector3.up * (body.radius * 1.6f + 2.5f);
                    var sp = cam.WorldToScreenPoint(head);
                    if (sp.z > 0 && RectTransformUtility.ScreenPointToLocalPointInRectangle(layer, sp, uiCam, out var p))
                        target = p;
                }
                // Because the pivot is at the bottom, halfH holds the full scaled height, which
                // keeps the top 20 units inside the layer. The bottom keeps 40 units and the sides
                // 20 plus half the width.
                float halfW = b.Rt.rect.width * s * 0.5f, halfH = b.Rt.rect.height * b.Rt.localScale.y;
                target.x = Mathf.Clamp(target.x, r.xMin + halfW + 20f, r.xMax - halfW - 20f);
                target.y = Mathf.Clamp(target.y, r.yMin + 40f, r.yMax - halfH - 20f);
            }
            // For the first 0.05 s the bubble snaps to its target instead of sliding from the
            // centre. After that it closes a dt×12 share of the gap each frame, about 0.2 at 60
            // fps.
            b.Rt.anchoredPosition = Vector2.Lerp(b.Rt.anchoredPosition, target, b.Age < 0.05f ? 1f : Mathf.Clamp01(dt * 12f));
        }
    }

    /// <summary>
    /// Per-bubble state. It is a class, so Tick's changes to Age and Reveal stay in the list; Life
    /// and Age are in seconds and Reveal counts characters.
    /// </summary>
    private class Bubble
    {
        public GameObject Speaker;
        public RectTransform Rt;
        public CanvasGroup Group;
        public TextMeshProUGUI Text;
        public float Life, Age, Reveal;
        public int Total;
        public GameObject Tail;
    }
}
