// Plain stand-in for the Unity engine: only the members that src/ and the start use. It is not
// the engine; the host (example/, tests/) plays its part and sets Time.time each frame.
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name;
        private bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        /// <summary>
        /// Marks the object destroyed at once, so it equals null straight away; Unity destroys it
        /// only after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.m_destroyed = true;
            if (obj is GameObject go)
                foreach (Component c in go.m_components) c.m_destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name) { this.name = name; }

        public Transform transform { get; } = new Transform();

        // An inactive object (a prefab) gets no Awake.
        public void SetActive(bool value) { m_active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            m_components.Add(c);
            // Only the flag at AddComponent time decides Awake here, so making the object active
            // later never awakens components added while it was inactive, unlike Unity, which
            // awakens them on activation.
            if (m_active) Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return null;
        }

        // Calls the named method (private or public, no arguments) on each component, as the
        // engine calls Awake and Update.
        public void SendMessage(string methodName)
        {
            foreach (Component c in m_components.ToArray()) Send(c, methodName);
        }

        private static void Send(Component c, string methodName)
        {
            c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null)?.Invoke(c, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform
    {
        private Vector3 m_forward = new Vector3(0f, 0f, 1f);
        public Vector3 position;
        public Vector3 forward { get => m_forward; set => m_forward = value.normalized; }
    }

    public class Sprite : Object { }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized
        {
            get
            {
                float m = (float)System.Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? this * (1f / m) : new Vector3();
            }
        }

        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)System.Math.Sqrt(new Vector3(a.x - b.x, a.y - b.y, a.z - b.z).sqrMagnitude);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
}
