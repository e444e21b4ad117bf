// Stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem, TMPro): object lifetime, game
// objects with components, a frame loop and immediate-mode GUI labels, only as far as the plugin,
// the start program and the tests use them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Unity destroys at the end of the current frame, but this stub destroys at once, so the
        /// object and its children read as null right after the call.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.m_components) c.m_destroyed = true;
                GameObject.s_all.Remove(go);
                go.transform.parent = null;
            }
            if (o != null) o.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.s_all.SelectMany(g => g.m_components).OfType<T>().Where(c => c).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> m_components = new();
        private readonly HashSet<Component> m_awake = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeSelf) Wake(c);
            return c;
        }

        // Components added while inactive wake when the object is activated, after their fields are set.
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value) foreach (Component c in m_components.ToList()) Wake(c);
        }

        private void Wake(Component c)
        {
            if (m_awake.Add(c)) Engine.Call(c, "Awake");
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault(c => (Object)(object)c);

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// This stub also searches inactive children, while Unity's GetComponentInChildren without
        /// arguments returns only components on active objects.
        /// </summary>
        public T GetComponentInChildren<T>() where T : class
            => GetComponent<T>() ?? transform.m_children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        private Transform m_parent;
        /// <summary>
        /// In this stub the position is a plain field that parents never move, while Unity's
        /// position is the world position derived through the hierarchy.
        /// </summary>
        public Vector3 position;

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                value?.m_children.Add(this);
            }
        }

        /// <summary>
        /// Only a direct child's name matches here, while Unity's Find also takes a slash-separated
        /// path to a deeper child.
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(c => c.gameObject.name == childName);
    }

    // The engine's player loop: the host calls Frame once per frame.
    public static class Engine
    {
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<MonoBehaviour> behaviours = Live();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.m_started))
            {
                b.m_started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in behaviours.Where(b => b)) Call(b, "Update");
            GUI.Drawn.Clear();
            // Unity calls OnGUI at least twice a frame, with a Layout event before Repaint, but
            // this stub calls it once, always with Repaint.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour b in Live()) Call(b, "OnGUI");
        }

        /// <summary>
        /// This stub checks only each object's own activeSelf, so a child of an inactive object
        /// still runs here, unlike Unity, where it is inactive in the hierarchy.
        /// </summary>
        private static List<MonoBehaviour> Live() => GameObject.s_all.Where(g => g.activeSelf)
            .SelectMany(g => g.m_components).OfType<MonoBehaviour>().Where(b => b && b.enabled).ToList();

        // Unity calls the most derived message method, public or not.
        internal static void Call(Component c, string message)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { System.Console.WriteLine("[Unity] Exception in " + t.Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static int frameCount;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Min(params int[] values) => values.Min();
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new(1f, 0f, 0f);
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter }
    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current = new();
        public EventType type;
    }

    public static class Screen
    {
        /// <summary>
        /// This stub keeps a fixed width, while Unity reports the real window's width.
        /// </summary>
        public static int width = 1920;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; normal.textColor = other.normal.textColor; }
    }

    public class GUISkin
    {
        public GUIStyle label = new();
    }

    public static class GUI
    {
        public static GUISkin skin = new();
        // What was drawn this frame, in order, so the host can show it.
        public static readonly List<(Rect Rect, string Text, GUIStyle Style)> Drawn = new();
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((position, text, style));
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, LeftMeta, RightMeta,
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public string path;
    }

    public static class InputSystem
    {
        /// <summary>
        /// Any non-empty path gives a control in this stub, while the Input System returns null
        /// when no device has a matching control.
        /// </summary>
        public static InputControl FindControl(string path) => string.IsNullOrEmpty(path) ? null : new InputControl { path = path };
    }

    public struct InputBinding
    {
        public string effectivePath { get; set; }
    }

    public class InputAction
    {
        public List<InputBinding> bindings = new();
    }

    public static class InputControlPath
    {
        // A binding path matches a control's path ignoring case, with * standing for any text.
        public static bool Matches(string expected, InputControl control)
            => Regex.IsMatch(control.path, "^" + Regex.Escape(expected).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
    }
}
