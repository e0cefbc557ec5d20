// Stand-in for the Unity engine's runtime services: time, screen, input, cameras, canvases,
// textures and materials. Cameras project with a plain perspective; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        private static HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        /// <summary>The key goes down on the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>
        /// Is true only on the frame after Press, the same as GetKeyDown, unlike Unity, where
        /// GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => down.Contains(key);

        internal static void BeginFrame()
        {
            down = pressed;
            pressed = new HashSet<KeyCode>();
        }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, KeypadEnter
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    /// <summary>Looks along +Z from its position with a 60 degree vertical field of view.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 d = world - transform.position;
            float focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            return new Vector3(Screen.width * 0.5f + d.x / d.z * focal, Screen.height * 0.5f + d.y / d.z * focal, d.z);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var l) ? l.ToArray() : new CommandBuffer[0];

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.TryGetValue(evt, out var l)) buffers[evt] = l = new List<CommandBuffer>();
            l.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer);
        }
    }

    /// <summary>Screen-space overlay canvases only: their world space is screen pixels.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => cam ? (Vector2)cam.WorldToScreenPoint(world) : (Vector2)world;

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 local)
        {
            // Ignores the camera and always returns true, unlike Unity, which projects through a
            // given camera and returns false when the ray misses the rect's plane.
            local = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Does nothing in this stub; in Unity, Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Material : Object { }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector4 border;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeImageEffects, AfterImageEffects }
    public enum BuiltinRenderTextureType { CurrentActive, CameraTarget }

    public struct RenderTargetIdentifier
    {
        public Texture texture;
        public BuiltinRenderTextureType builtin;
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier { texture = t };
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType b) => new RenderTargetIdentifier { builtin = b };
        public override string ToString() => texture ? texture.width + "x" + texture.height : builtin.ToString();
    }

    /// <summary>Records its blits; the stand-in's cameras don't draw.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<(RenderTargetIdentifier from, RenderTargetIdentifier to)> blits = new List<(RenderTargetIdentifier, RenderTargetIdentifier)>();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => blits.Add((source, dest));
        public void Release() => blits.Clear();
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// Here active starts true and can be set, unlike Unity's NetworkServer, where it is read-only
    /// and false until a server is started.
    /// </summary>
    public static class NetworkServer
    {
        /// <summary>True while this game hosts; false as a client.</summary>
        public static bool active { get; set; } = true;
    }
}
