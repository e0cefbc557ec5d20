using System;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RarityHUD
{
    /// <summary>
    /// Shows the camera blur inside a bubble. While enabled and the option is on, it holds exactly
    /// one reference on that camera's blur.
    /// </summary>
    internal class BackdropBlurImage : MonoBehaviour
    {
        private RawImage img;
        private HUD hud;
        private Camera acquiredCam;

        // ------------- construction ------------------------------------------

        public static void AddTo(Transform bubble, Sprite roundedShape)
        {
            // Mask: the blur only shows inside the rounded bubble shape.
            GameObject maskGo = new GameObject("BlurMask", typeof(RectTransform));
            maskGo.transform.SetParent(bubble, false);
            // First sibling so it draws behind the rest of the bubble.
            maskGo.transform.SetAsFirstSibling();
            // Ignored by layout groups so it keeps stretching over the whole bubble.
            maskGo.AddComponent<LayoutElement>().ignoreLayout = true;
            RectTransform mrt = (RectTransform)maskGo.transform; mrt.anchorMin = Vector2.zero; mrt.anchorMax = Vector2.one; mrt.offsetMin = mrt.offsetMax = Vector2.zero;
            Image filler = maskGo.AddComponent<Image>();    // its sprite is the rounded shape
            filler.sprite = roundedShape;
            filler.type = Image.Type.Sliced;
            filler.raycastTarget = false;
            // Clips the blur to the sprite's shape without drawing the sprite itself.
            maskGo.AddComponent<Mask>().showMaskGraphic = false;

            GameObject blurGo = new GameObject("Blur", typeof(RectTransform));
            blurGo.transform.SetParent(maskGo.transform, false);
            RectTransform rt = (RectTransform)blurGo.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
            RawImage raw = blurGo.AddComponent<RawImage>();
            raw.raycastTarget = false; raw.color = Color.white;
            blurGo.AddComponent<BackdropBlurImage>().img = raw;
        }

        // sceneCam may be null: then nothing is acquired and the image stays off

        private Camera SceneCam
        {
            get
            {
                // The HUD is looked up once and cached.
                if (!hud) hud = GetComponentInParent<HUD>();
                return hud && hud.cameraRigController ? hud.cameraRigController.sceneCam : null;
            }
        }

        // ------------- lifetime ----------------------------------------------

        private void OnEnable() { Sync(); }
        // True while this image holds a reference on a camera's blur.
        private bool HoldsCam { get { return !ReferenceEquals(acquiredCam, null); } }
        private void OnDisable()
        {
            // Gives back the single reference taken in Sync.
            if (HoldsCam) BackdropBlur.Release(acquiredCam);
            acquiredCam = null;
        }

        /// <summary>Follow the effective camera (flag / scene) as it changes.</summary>
        private void Sync()
        {
            Camera want = Plugin.BossBubbleBlur.Value ? SceneCam : null;
            if (!want) want = null;                         // Unity camera references can look non-null after destruction; keep this branch honest
            // Returns when nothing changed. A held camera that was destroyed compares equal to
            // null, so the second test lets it fall through to be released.
            if (want == acquiredCam && (!HoldsCam || acquiredCam)) return;
            if (HoldsCam) BackdropBlur.Release(acquiredCam);
            acquiredCam = want;
            if (HoldsCam) BackdropBlur.Acquire(acquiredCam);
        }

        private readonly Vector3[] corners = new Vector3[4];    // reused: world corners fill this fixed buffer

        private void LateUpdate()
        {
            try
            {
                Sync();
                if (!img) return;
                if (!acquiredCam) { img.enabled = false; return; }

                BackdropBlur.Ensure(acquiredCam);
                Texture tex = BackdropBlur.TextureFor(acquiredCam);
                // A missing texture hides the image rather than showing a blank rect.
                img.enabled = tex;
                if (!tex) return;

                img.texture = tex;
                Canvas canvas = hud ? hud.canvas : null;
                // Screen-space overlay canvases map to the screen with a null camera.
                Camera uiCam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

                // The blurred texture covers the whole screen, so the rect's screen region is its UV rect.
                ((RectTransform)transform).GetWorldCorners(corners);
                Vector2 min = RectTransformUtility.WorldToScreenPoint(uiCam, corners[0]);
                Vector2 max = RectTransformUtility.WorldToScreenPoint(uiCam, corners[2]);
                float w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
                // At 1920x1080, corners (480,270) and (1440,810) give the UV rect (0.25, 0.25,
                // 0.5, 0.5).
                Rect uv = new Rect(min.x / w, min.y / h, (max.x - min.x) / w, (max.y - min.y) / h);
                // Mirrors vertically, so (0.25, 0.25, 0.5, 0.5) becomes (0.25, 0.75, 0.5, -0.5).
                if (Plugin.BubbleBlurFlip.Value) uv = new Rect(uv.x, 1f - uv.y, uv.width, -uv.height);
                img.uvRect = uv;
            }
            catch (Exception e) { Attacher.ErrorOnce("Backdrop blur", e); }
        }
    }
}
