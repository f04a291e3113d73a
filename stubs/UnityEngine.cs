// Stand-in for the Unity engine (UnityEngine): objects, components and transforms with Unity's
// rules, the frame messages, Time, Input and an IMGUI that records what it draws instead of
// rendering. Values only for physics, cursor and screen; no renderer, physics or audio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_name = "";
        /// <summary>A component's name is its GameObject's.</summary>
        public string name { get => this is Component c ? c.gameObject.name : m_name; set { if (this is Component c) c.gameObject.name = value; else m_name = value; } }
        internal bool m_destroyed;
        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>Destroys at once: a GameObject with its components and children, or one component.</summary>
        public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
        /// <summary>
        /// Does nothing in this stub, where there are no scenes; in Unity it keeps the object alive
        /// when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        internal virtual void OnDestroyed() => m_destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform { m_gameObject = this }; m_components.Add(transform); }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating wakes every component of this object and its children that has not woken yet.</summary>
        public void SetActive(bool value) { activeSelf = value; if (activeInHierarchy) foreach (var c in transform.Tree().SelectMany(t => t.gameObject.m_components).ToArray()) c.Wake(); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.s_all.Add(behaviour);
            if (activeInHierarchy) component.Wake();
            return component;
        }
        public T GetComponent<T>() => m_components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        internal override void OnDestroyed()
        {
            foreach (var child in transform.m_children.ToArray()) child.gameObject.OnDestroyed();
            foreach (var component in m_components.ToArray()) component.OnDestroyed();
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        bool m_awake;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>() => transform.Tree().Where(t => t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.m_components.Where(c => c).OfType<T>()).ToArray();
        /// <summary>
        /// Only Awake is sent: Unity also sends OnEnable right after Awake, and OnDisable when
        /// deactivated, and this stub sends neither.
        /// </summary>
        internal void Wake() { if (m_awake) return; m_awake = true; MonoBehaviour.Send(this, "Awake"); }
        internal override void OnDestroyed()
        {
            if (m_destroyed) return;
            base.OnDestroyed();
            if (m_awake) MonoBehaviour.Send(this, "OnDestroy");
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_all = new();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();
        internal bool m_started;

        /// <summary>Calls a Unity message by name, private ones and those of base classes included.</summary>
        internal static void Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>Runs one frame's messages on every live, active and enabled behaviour, in Unity's order.</summary>
        internal static void RunFrame()
        {
            s_all.RemoveAll(b => !b);
            foreach (var b in s_all.ToArray()) if (b.isActiveAndEnabled && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            // Each of these runs exactly once per frame here, while Unity runs FixedUpdate on its
            // fixed timestep, so zero or several times in one frame.
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in s_all.ToArray()) if (b.isActiveAndEnabled && b.m_started) Send(b, message);
            GUI.BeginFrame();
            // OnGUI is called once per frame with a single event, whereas Unity calls it several
            // times per frame, such as a layout pass and a repaint pass.
            foreach (var b in s_all.ToArray()) if (b.isActiveAndEnabled && b.m_started) Send(b, "OnGUI");
            GUI.EndFrame();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent => m_parent;
        public Vector3 position { get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition); set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => m_parent == null ? localRotation : m_parent.rotation * localRotation; set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        public Vector3 up => rotation * Vector3.up;
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            m_parent?.m_children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        /// <summary>
        /// Scale is ignored here because transforms have none; Unity's TransformPoint also applies
        /// lossy scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => rotation * p + position;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(m_children.ToArray().SelectMany(c => c.Tree()));
    }

    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } public static Vector2 zero => default; }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        /// <summary>Rotation by degrees about z, then x, then y, as Unity applies Euler angles.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        static Quaternion Axis(float ax, float ay, float az, float degrees) { double h = degrees * Math.PI / 360; float s = (float)Math.Sin(h); return new(ax * s, ay * s, az * s, (float)Math.Cos(h)); }
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v) { var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q); return new(r.x, r.y, r.z); }
    }

    /// <summary>
    /// Gives an all-zero matrix, not the translation-rotation-scale matrix Unity builds; GUI.matrix
    /// set from it has no effect here.
    /// </summary>
    public struct Matrix4x4 { public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => default; }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; } public static Color white => new(1, 1, 1); }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; unscaledTime += dt; }
    }

    public enum KeyCode { None, Escape, H, J, R, LeftShift, LeftControl }

    /// <summary>The keyboard as the driver works it: keys pressed together for the next frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new();
        /// <summary>
        /// GetKeyDown and GetKey agree here: a key pressed through Input.Press reads as both down
        /// and held for that one frame. In Unity, GetKeyDown is true only on the frame the key goes
        /// down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
        public static void Press(params KeyCode[] keys) => s_down.UnionWith(keys);
        internal static void EndFrame() => s_down.Clear();
    }

    public static class Debug { public static void LogException(Exception e) => Console.Error.WriteLine(e); }
    public static class Application { public static bool isBatchMode => false; }
    /// <summary>
    /// Fixed at 1920 by 1080, whereas Unity reports the real window or display size.
    /// </summary>
    public static class Screen { public static int width => 1920; public static int height => 1080; }
    public enum CursorLockMode { None, Locked, Confined }
    /// <summary>
    /// Starts Locked, whereas Unity starts with CursorLockMode.None. Both values are only stored
    /// here.
    /// </summary>
    public static class Cursor { public static CursorLockMode lockState = CursorLockMode.Locked; public static bool visible; }

    public class Texture : Object { }
    /// <summary>
    /// Stores no pixels, so SetPixel and Apply do nothing, unlike Unity, which writes to and
    /// uploads the texture.
    /// </summary>
    public sealed class Texture2D : Texture { public Texture2D(int width, int height) { } public void SetPixel(int x, int y, Color color) { } public void Apply() { } }
    public sealed class Sprite : Object { }

    public enum EventType { Repaint, KeyDown, Used }
    /// <summary>The event of the current OnGUI pass: the key the driver sent for this frame, else a repaint.</summary>
    public sealed class Event
    {
        static KeyCode s_pending;
        public static Event current { get; private set; } = new();
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
        public static void Send(KeyCode key) => s_pending = key;
        internal static void Next() { current = s_pending == KeyCode.None ? new Event() : new Event { type = EventType.KeyDown, keyCode = s_pending }; s_pending = KeyCode.None; }
    }

    public enum FontStyle { Normal, Bold }
    public class GUIStyle
    {
        public int fontSize; public FontStyle fontStyle; public bool wordWrap, richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText; }
    }
    public sealed class GUISkin { public GUIStyle label = new(), button = new(); }
    public sealed class GUILayoutOption { }

    /// <summary>
    /// IMGUI as a renderer stand-in: every label and button of a frame is recorded in Drawn (what a
    /// person would read), and a button returns true when the driver clicked its exact text for that
    /// frame while GUI.enabled was true.
    /// </summary>
    public static class GUI
    {
        static string s_click;
        public static readonly List<string> Drawn = new();
        public static GUISkin skin { get; } = new();
        public static Color color = Color.white;
        public static Matrix4x4 matrix;
        public static bool enabled = true;
        public static void Click(string text) => s_click = text;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static bool Button(Rect position, string text, GUIStyle style) => Pressed(text);
        internal static bool Pressed(string text) { Drawn.Add(text); return enabled && text == s_click; }
        internal static void BeginFrame() { Drawn.Clear(); Event.Next(); }
        internal static void EndFrame() { s_click = null; Input.EndFrame(); }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, GUIStyle style) => GUI.Drawn.Add(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static void Space(float pixels) { }
        public static GUILayoutOption Height(float height) => new();
    }

    public class Rigidbody : Component
    {
        public bool isKinematic, useGravity = true;
        /// <summary>
        /// Moves the transform at once; Unity moves the body at the next physics step instead.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rotation) => transform.rotation = rotation;
    }
    public class Collider : Component { public bool isTrigger; }
    public sealed class CapsuleCollider : Collider { public Vector3 center; public float height = 2, radius = .5f; }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public struct SoftJointLimit { public float limit; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    /// <summary>
    /// Only holds its settings, since there is no physics here, so no limit, spring or break force
    /// ever acts as it would in Unity.
    /// </summary>
    public sealed class ConfigurableJoint : Component
    {
        public bool autoConfigureConnectedAnchor = true;
        public Vector3 anchor, connectedAnchor;
        public Rigidbody connectedBody;
        public ConfigurableJointMotion xMotion, yMotion, zMotion;
        public SoftJointLimit linearLimit;
        public SoftJointLimitSpring linearLimitSpring;
        public float breakForce = float.PositiveInfinity;
    }
    public sealed class LineRenderer : Component
    {
        /// <summary>
        /// Holds exactly three points, so an index past 2 throws, and there is no positionCount as
        /// in Unity.
        /// </summary>
        readonly Vector3[] m_positions = new Vector3[3];
        public bool enabled;
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public static class Physics
    {
        /// <summary>
        /// Only records pairs for GetIgnoreCollision, since nothing collides in this stub.
        /// </summary>
        static readonly HashSet<(Collider, Collider)> s_ignored = new();
        static (Collider, Collider) Pair(Collider a, Collider b) => a.GetHashCode() <= b.GetHashCode() ? (a, b) : (b, a);
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) s_ignored.Add(Pair(a, b)); else s_ignored.Remove(Pair(a, b)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignored.Contains(Pair(a, b));
    }
}
