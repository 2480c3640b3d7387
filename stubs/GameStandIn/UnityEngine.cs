// Stand-in for UnityEngine: objects and components, the main-thread frame loop with its coroutines,
// Time, and the little image work (textures, blits, PNG) that the plugin asks of it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        private readonly int _id;
        internal bool destroyed;

        public Object()
        {
            lock (Live) { _id = ++_nextId; Live[_id] = this; }
        }

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;

        /// <summary>The live object with this instance id, or null.</summary>
        public static Object FindByInstanceID(int id)
        {
            lock (Live) return Live.TryGetValue(id, out var o) ? o : null;
        }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, and OnDestroy runs inside this call, unlike Unity,
            // which delays the actual destruction until after the current Update loop.
            if (obj is null || obj.destroyed) return;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            destroyed = true;
            lock (Live) Live.Remove(_id);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        /// <summary>
        /// An inactive object's components wait for their Awake until it is first activated, as an
        /// instantiated prefab's do; a prefab asset itself stays inactive.
        /// </summary>
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            var waking = value && !activeSelf;
            activeSelf = value;
            if (waking)
                foreach (var c in components.ToArray())
                    if (c is MonoBehaviour b && !b.awake && !b.destroyed) Engine.Added(b);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            components.Add(c);
            if (activeSelf && c is MonoBehaviour b) Engine.Added(b);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T t && !c.destroyed) return t;
            return null;
        }

        public IEnumerable<Component> GetComponents() => components.Where(c => !c.destroyed).ToArray();

        internal override void OnDestroyed()
        {
            // Every component hears OnDestroy while its siblings can still be found, as in Unity.
            var live = components.Where(c => !c.destroyed).ToArray();
            foreach (var c in live) c.NotifyDestroy();
            foreach (var c in live) c.MarkDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject != null ? gameObject.name : ""; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();

        internal override void OnDestroyed()
        {
            NotifyDestroy();
            base.OnDestroyed();
        }

        internal void NotifyDestroy()
        {
            if (this is MonoBehaviour b && b.awake) Engine.Message(b, "OnDestroy");
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine { }

    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>
    /// The player loop: one main thread, about 60 frames a second. Awake runs when a component is added,
    /// Start on the next frame, then every coroutine advances once a frame.
    /// </summary>
    public static class Engine
    {
        private sealed class Routine
        {
            public MonoBehaviour Owner;
            public readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
            public double WaitUntil;
        }

        private static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        private static readonly List<Routine> Routines = new List<Routine>();
        private static readonly List<Action> NextFrame = new List<Action>();
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();

        internal static void Added(MonoBehaviour b)
        {
            b.awake = true;
            Message(b, "Awake");
            PendingStart.Add(b);
        }

        /// <summary>Calls a Unity message (Awake, Start, OnDestroy, OnApplicationQuit) if the type declares it.</summary>
        public static void Message(MonoBehaviour b, string message)
        {
            for (var t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + message + ": " + e.InnerException); }
                return;
            }
        }

        /// <summary>Runs an action at the start of a later frame (frames from now, at least one).</summary>
        public static void Later(int frames, Action action)
        {
            if (frames <= 1) { NextFrame.Add(action); return; }
            NextFrame.Add(() => Later(frames - 1, action));
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Routine { Owner = owner };
            r.Stack.Push(routine);
            Routines.Add(r);
            Step(r);
            return new Coroutine();
        }

        public static void RunFrame()
        {
            Time.frameCount++;
            var actions = NextFrame.ToArray();
            NextFrame.Clear();
            foreach (var a in actions) a();
            var starting = PendingStart.ToArray();
            PendingStart.Clear();
            foreach (var b in starting)
                if (b) Message(b, "Start");
            foreach (var r in Routines.ToArray())
                if (Time.realtimeSinceStartupAsDouble >= r.WaitUntil) Step(r);
        }

        private static void Step(Routine r)
        {
            while (true)
            {
                if (!r.Owner || r.Stack.Count == 0) { Routines.Remove(r); return; }
                var top = r.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Console.WriteLine("[Error  : Unity] Coroutine failed: " + e);
                    Routines.Remove(r);
                    return;
                }
                if (!more) { r.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSecondsRealtime w:
                        r.WaitUntil = Time.realtimeSinceStartupAsDouble + w.waitTime;
                        return;
                    case IEnumerator nested:
                        r.Stack.Push(nested);
                        continue;
                    default:
                        r.WaitUntil = 0;
                        return;
                }
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        /// <summary>
        /// This reads the running clock, so it changes within a frame, unlike Unity, where
        /// unscaledTime is fixed for the whole frame.
        /// </summary>
        public static float unscaledTime => (float)Engine.Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)Engine.Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        public static string version { get; set; } = "";
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(To8(c.r), To8(c.g), To8(c.b), To8(c.a));
        private static byte To8(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        /// <summary>RGBA rows, bottom row first, as Unity stores them.</summary>
        internal byte[] pixels;
    }

    public class Texture2D : Texture
    {
        public uint updateCount { get; private set; }

        /// <summary>
        /// The format and mipChain arguments are ignored: every texture holds four bytes a pixel
        /// and has no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        /// <summary>Fills the texture with one colour, as the stand-in's blank placeholder icons are.</summary>
        public void Fill(Color32 c)
        {
            for (var i = 0; i < pixels.Length; i += 4) { pixels[i] = c.r; pixels[i + 1] = c.g; pixels[i + 2] = c.b; pixels[i + 3] = c.a; }
            updateCount++;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active ?? throw new InvalidOperationException("No active RenderTexture.");
            for (var y = 0; y < (int)source.height; y++)
            for (var x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < 0 || sy < 0 || sx >= src.width || sy >= src.height || dx >= width || dy >= height) continue;
                Buffer.BlockCopy(src.pixels, (sy * src.width + sx) * 4, pixels, (dy * width + dx) * 4, 4);
            }
        }

        public void Apply() => updateCount++;

        public byte[] EncodeToPNG()
        {
            // PNG rows run top to bottom.
            var flipped = new byte[pixels.Length];
            var row = width * 4;
            for (var y = 0; y < height; y++) Buffer.BlockCopy(pixels, y * row, flipped, (height - 1 - y) * row, row);
            using (var stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(flipped, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores depthBuffer, unlike Unity, which reuses
        /// released temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
            => new RenderTexture { width = width, height = height, pixels = new byte[width * height * 4] };

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// Only a same-size copy is done; when the sizes differ the destination is left untouched,
        /// unlike Unity, which scales the source to fill it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source.width == dest.width && source.height == dest.height)
                Buffer.BlockCopy(source.pixels, 0, dest.pixels, 0, source.pixels.Length);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect textureRect { get; set; }
    }
}

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value;
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public class NetworkIdentity : Component
    {
        private static uint _next;
        /// <summary>
        /// Each identity takes the next number as soon as it is constructed, unlike Unity's UNet,
        /// where netId stays zero until the object is spawned on the network.
        /// </summary>
        public NetworkInstanceId netId { get; } = new NetworkInstanceId { Value = ++_next };
    }
}
