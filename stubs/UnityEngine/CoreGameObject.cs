// Stand-in for UnityEngine's GameObject and SceneManagement.Scene (engine not available here).
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true, m_dying;
        private readonly Transform m_transform;

        public GameObject(string name)
        {
            m_name = name;
            m_transform = new Transform { m_go = this };
            m_components.Add(m_transform);
            s_gameObjects.Add(this);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => m_destroyed ? default : new Scene { m_handle = 1 };
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy =>
            m_activeSelf && !m_dying && !m_destroyed && (m_transform.m_parent is null || m_transform.m_parent.m_go.activeInHierarchy);

        public void SetActive(bool value)
        {
            // A destroyed object silently ignores this call in this stub, while Unity throws
            // MissingReferenceException.
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Lifecycle.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // On a destroyed object this stub returns null, while Unity throws
            // MissingReferenceException.
            if (m_destroyed) return null;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            c.m_go = this;
            m_components.Add(c);
            Lifecycle.Sync(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        // by class name (a base class name matches too)
        public Component GetComponent(string type)
        {
            foreach (var c in m_components)
                for (var t = c.GetType(); t != null && !c.m_destroyed; t = t.BaseType)
                    if (t.Name == type || t.FullName == type) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) list.Add(t);
            return list.ToArray();
        }

        // depth first, this object included; inactive objects only when asked for
        private void Collect<T>(List<T> into, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_components)
                if (c is T t && !c.m_destroyed) { into.Add(t); if (first) return; }
            foreach (var ch in m_transform.m_children.ToArray())
            {
                ch.m_go.Collect(into, includeInactive, first);
                if (first && into.Count > 0) return;
            }
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive, false);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                var c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Every primitive gets a box mesh of its size in this stub; a Capsule, for example, gets
        /// an eight-corner 1 by 2 by 1 box, while Unity gives spheres, capsules and cylinders round
        /// meshes and planes and quads flat ones.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            Mesh mesh = BoxMesh(type, size);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // an axis-aligned box of the given size around the origin (the primitives' shared stand-in shape)
        private static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new();
        private static Mesh BoxMesh(PrimitiveType type, Vector3 size)
        {
            if (s_primitives.TryGetValue(type, out var m) && m) return m;
            var h = size * 0.5f;
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
            m = new Mesh { name = type.ToString(), vertices = v };
            m.triangles = new[] { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 };
            m.RecalculateBounds();
            m.RecalculateNormals();
            return s_primitives[type] = m;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // every live object sits in the one loaded scene
    public struct Scene
    {
        internal int m_handle;
        public bool IsValid() => m_handle != 0;
    }
}
