/*
 * Produces a blurred copy of what a scene camera renders, shared by reference count among the UI
 * images that show it. Acquire and Release count users per camera. The first Acquire builds a
 * command buffer attached after image effects, and the last Release removes it and frees its
 * textures. Ensure, called each frame by users, rebuilds when the screen size or configured
 * strength changes, and TextureFor hands out the quarter-resolution result; destroyed cameras are
 * purged from the table on Acquire and on Release of an unknown camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RarityHUD
{
    internal static class BackdropBlur
    {
        private class State
        {
            public Camera Cam;
            public CommandBuffer Cmd;
            public RenderTexture Result;
            public readonly List<RenderTexture> Chain = new List<RenderTexture>();
            public int Users;
            /// <summary>
            /// Screen size and strength the current buffer was built for; Ensure compares them
            /// against the live values to decide on a rebuild.
            /// </summary>
            public int BuiltW, BuiltH, BuiltStrength;
        }

        private static readonly Dictionary<Camera, State> states = new Dictionary<Camera, State>();
        /// <summary>
        /// Reused scratch list, because entries can't be removed from states while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Camera> deadCams = new List<Camera>();

        /// <summary>
        /// Clamped so the blur chain always has between two and six levels.
        /// </summary>
        private static int Strength { get { return Mathf.Clamp(Plugin.BossBubbleBlurStrength.Value, 1, 5); } }

        public static Texture TextureFor(Camera sceneCam)
        {
            State s;
            // Null for an unknown or destroyed camera, and also whenever the state has been torn
            // down, since Teardown clears Result.
            return sceneCam && states.TryGetValue(sceneCam, out s) ? s.Result : null;
        }

        // ------------- validity ----------------------------------------------

        public static void Acquire(Camera sceneCam)
        {
            if (!sceneCam) return;
            DropDeadCameras();
            State s;
            if (!states.TryGetValue(sceneCam, out s)) states[sceneCam] = s = new State { Cam = sceneCam };
            s.Users++;
            Ensure(sceneCam);
        }

        public static void Release(Camera sceneCam)
        {
            State s;
            if (!sceneCam || !states.TryGetValue(sceneCam, out s))
            {
                DropDeadCameras();
                return;
            }
            // Clamped at zero so an extra Release can't drive the count negative; reaching zero
            // frees everything and drops the entry, so a later Acquire starts fresh.
            s.Users = Mathf.Max(0, s.Users - 1);
            if (s.Users == 0)
            {
                Teardown(s);
                states.Remove(sceneCam);
            }
        }

        /// <summary>Make sure the command buffer matches the current screen size and strength.</summary>
        public static void Ensure(Camera sceneCam)
        {
            State s;
            if (!sceneCam || !states.TryGetValue(sceneCam, out s) || s.Users <= 0) return;

            if (s.Cmd == null || s.BuiltW != Screen.width || s.BuiltH != Screen.height || s.BuiltStrength != Strength)
                Rebuild(s);
        }

        private static void DropDeadCameras()
        {
            deadCams.Clear();
            foreach (KeyValuePair<Camera, State> kv in states)
                if (!kv.Key) deadCams.Add(kv.Key);
            foreach (Camera c in deadCams)
            {
                Teardown(states[c]);
                states.Remove(c);
            }
            deadCams.Clear();
        }

        // ------------- build -------------------------------------------------

        private static void Rebuild(State s)
        {
            Teardown(s);
            s.BuiltW = Screen.width;
            s.BuiltH = Screen.height;
            s.BuiltStrength = Strength;

            // Example at 1920x1080 with strength 2: chain levels 960x540, 480x270 and 240x135,
            // plus a 480x270 result; the minimums of 8 and 4 keep tiny screens from reaching zero
            // size.
            int w = Mathf.Max(8, s.BuiltW / 2), h = Mathf.Max(8, s.BuiltH / 2);
            for (int i = 0; i < s.BuiltStrength + 1; i++)
            {
                s.Chain.Add(NewRT(w, h));
                w = Mathf.Max(4, w / 2);
                h = Mathf.Max(4, h / 2);
            }
            s.Result = NewRT(Mathf.Max(8, s.BuiltW / 4), Mathf.Max(8, s.BuiltH / 4));

            s.Cmd = new CommandBuffer { name = "RarityHUD backdrop blur" };
            s.Cmd.Blit(BuiltinRenderTextureType.CurrentActive, s.Chain[0]);

            // Down-pass: each level is a bilinear downsample of the one before it.
            for (int i = 1; i < s.Chain.Count; i++)
                s.Cmd.Blit(s.Chain[i - 1], s.Chain[i]);
            // Up-pass: each smaller level is upsampled back into the next larger one.
            for (int i = s.Chain.Count - 2; i >= 1; i--)
                s.Cmd.Blit(s.Chain[i + 1], s.Chain[i]);
            // Since strength is at least 1 the chain has at least two levels, so this always reads
            // level 1; with strength 1 the up-pass loop runs zero times and level 1 is just the
            // plain downsample.
            s.Cmd.Blit(s.Chain[Mathf.Min(1, s.Chain.Count - 1)], s.Result);

            s.Cam.AddCommandBuffer(CameraEvent.AfterImageEffects, s.Cmd);
        }

        private static RenderTexture NewRT(int w, int h)
        {
            RenderTexture rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.name = "RarityHUD_Blur";
            rt.Create();
            return rt;
        }

        private static void Teardown(State s)
        {
            // Removing the buffer from the camera is skipped once the camera is destroyed, but the
            // buffer and all textures are still released.
            if (s.Cam && s.Cmd != null) s.Cam.RemoveCommandBuffer(CameraEvent.AfterImageEffects, s.Cmd);
            if (s.Cmd != null) s.Cmd.Release();
            s.Cmd = null;
            foreach (RenderTexture rt in s.Chain) if (rt) { rt.Release(); UnityEngine.Object.Destroy(rt); }
            s.Chain.Clear();
            if (s.Result) { s.Result.Release(); UnityEngine.Object.Destroy(s.Result); }
            s.Result = null;
        }
    }
}
