/*
 * Makes the chat box invisible by forcing the alpha of every Graphic under it to zero each frame,
 * while leaving its objects active. LateUpdate finds the ChatBox lazily and toggles a sticky shown
 * state on a double press of the configured key. The chat stays visible while the player is typing
 * or when hiding is off in config. The Graphic list is cached and refreshed after chat changes,
 * and OnDestroy restores full alpha and scale.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace RarityHUD
{
    /// <summary>Hides the chat box until the toggle key is double-pressed or the player is typing.</summary>
    internal class ChatHider : MonoBehaviour
    {
        /// <summary>
        /// Starts far in the past so the first press is not read as the second half of a double
        /// press.
        /// </summary>
        private float lastPress = -10f;
        private HUD hud;
        private ChatBox chat;
        private readonly List<Graphic> graphics = new List<Graphic>();
        private bool graphicsDirty = true;
        private bool shown;            // double-press toggled it open
        private bool wasHidden;        // for putting the alphas back when shown

        private void OnEnable() { Chat.onChatChanged += MarkDirty; graphicsDirty = true; }
        private void OnDisable() { Chat.onChatChanged -= MarkDirty; }
        private void MarkDirty() { graphicsDirty = true; }

        public static void Attach(HUD hud)
        {
            if (!hud || !hud.mainContainer) return;
            GameObject go = new GameObject("RarityHUD_ChatHider");
            go.transform.SetParent(hud.mainContainer.transform, false);
            go.AddComponent<ChatHider>().hud = hud;
        }

        private void LateUpdate()
        {
            try
            {
                if (!chat) { chat = hud ? hud.GetComponentInChildren<ChatBox>(true) : null; graphicsDirty = true; }
                if (!chat) return;
                // Keep the chat at full scale.
                if (chat.transform.localScale != Vector3.one) chat.transform.localScale = Vector3.one;

                float now = Time.unscaledTime;
                if (Plugin.ChatToggleKey.Value.IsDown())
                {
                    // A press within the window of the previous one flips shown and resets
                    // lastPress, so a third quick press begins a new pair instead of toggling
                    // back.
                    if (now - lastPress <= Plugin.ChatDoublePressWindow.Value)
                    { shown = !shown; lastPress = -10f; }
                    else lastPress = now;
                }

                bool typing = chat.showInput || (chat.inputField && chat.inputField.isFocused);
                bool wantHidden = Plugin.ChatHiddenByDefault.Value && !shown && !typing;

                if (wantHidden)
                {
                    // The cached list is rebuilt only after onChatChanged fires or the ChatBox is
                    // looked up again; otherwise the same list is re-zeroed every frame.
                    if (graphicsDirty) { chat.GetComponentsInChildren<Graphic>(true, graphics); graphicsDirty = false; }
                    foreach (Graphic g in graphics)
                        if (g && g.canvasRenderer) g.canvasRenderer.SetAlpha(0f);
                }
                else if (wasHidden)
                {
                    // Runs only on the frame hiding ends; a fresh gather restores Graphics added
                    // since the last cache refresh as well.
                    chat.GetComponentsInChildren<Graphic>(true, graphics);
                    foreach (Graphic g in graphics)
                        if (g && g.canvasRenderer) g.canvasRenderer.SetAlpha(1f);
                }

                wasHidden = wantHidden;
            }
            catch (Exception e) { Attacher.ErrorOnce("Chat hider", e); }
        }

        private void OnDestroy()
        {
            if (!chat) return;
            chat.transform.localScale = Vector3.one;
            chat.GetComponentsInChildren<Graphic>(true, graphics);
            foreach (Graphic g in graphics)
                if (g && g.canvasRenderer) g.canvasRenderer.SetAlpha(1f);
        }
    }
}
