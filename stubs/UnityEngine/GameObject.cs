// Stand-in for Unity's GameObject (not the real engine): the component tree, activation, cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        /// <summary>
        /// Only this one-type constructor exists here, filling m_Type0 alone; Unity's
        /// RequireComponent also has constructors taking two or three types, which fill m_Type1 and
        /// m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        private bool _activeSelf = true;
        /// <summary>An asset (a bundle's prefab): not part of the scene, its behaviours never run.</summary>
        internal bool IsAsset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            IsAsset = asset;
            var t = new Transform();
            t.Attach(this);
            ComponentList.Add(t);
            if (!asset) EngineLoop.Register(this);
        }

        public Transform transform => (Transform)ComponentList[0];

        public GameObject gameObject => this;

        public int layer { get; set; }

        /// <summary>The host tags the game's camera "MainCamera" (Camera.main looks for it).</summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !_activeSelf) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        internal bool InScene => !m_Destroyed && !transform.root.gameObject.IsAsset;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            List<GameObject> before = Subtree().Where(g => g.activeInHierarchy).ToList();
            _activeSelf = value;
            if (value)
            {
                foreach (GameObject g in Subtree())
                    if (g.activeInHierarchy) g.Activate();
            }
            else
            {
                foreach (GameObject g in before)
                    foreach (Behaviour b in g.ComponentList.OfType<Behaviour>().ToList())
                        b.Deactivate();
                foreach (GameObject g in before) EngineLoop.StopCoroutinesOf(g);
            }
        }

        /// <summary>Runs Awake and OnEnable of behaviours that become live.</summary>
        internal void Activate()
        {
            if (IsAsset || !InScene) return;
            foreach (Behaviour b in ComponentList.OfType<Behaviour>().ToList())
                b.Activate();
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (Transform c in transform.Children.ToList())
                foreach (GameObject g in c.gameObject.Subtree())
                    yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return transform;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.Attach(this);
            ComponentList.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => c && c.GetType().Name == type);

        public T[] GetComponents<T>() => ComponentList.Where(c => c).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => Subtree().Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g.ComponentList).Where(c => c).OfType<T>().ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
                // Cylinder falls to this default and gets a BoxCollider here, while Unity gives
                // its cylinder primitive a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform c in transform.Children.ToList()) c.gameObject.DestroyNow();
            bool live = activeInHierarchy;
            foreach (Component c in ComponentList.ToList())
                if (c is Behaviour b && live) b.Deactivate();
            foreach (Component c in ComponentList.ToList()) c.Teardown();
            EngineLoop.StopCoroutinesOf(this);
            transform.SetParent(null, false);
            base.DestroyNow();
            EngineLoop.Unregister(this);
        }

        // ---- Instantiate: copy the tree, remap references inside it, then wake the copy ----

        internal static GameObject CloneTree(GameObject source, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            GameObject root = CopyObjects(source, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform))
                    CopyFields(from, pair.Value, from.GetType(), map);
            root.name = source.name + "(Clone)";
            Transform st = source.transform;
            root.transform.SetPositionAndRotation(st.position, st.rotation);
            root.transform.localScale = st.localScale;
            foreach (GameObject g in root.Subtree())
                if (g.activeInHierarchy) g.Activate();
            return root;
        }

        private static GameObject CopyObjects(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, false) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go._activeSelf = src._activeSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.ComponentList)
            {
                if (c is Transform || !c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.ComponentList.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children)
            {
                GameObject cc = CopyObjects(child.gameObject, map);
                cc.transform.SetParent(go.transform, false);
            }
            return go;
        }

        /// <summary>
        /// Copies a component's fields as Unity serializes them: every field of an engine component,
        /// public and [SerializeField] fields of a script; arrays, lists and [Serializable] classes by value.
        /// </summary>
        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                bool engineLevel = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.Name == "m_GameObject") continue;
                    if (!engineLevel && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) ||
                        typeof(Delegate).IsAssignableFrom(f.FieldType) ||
                        f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() != typeof(List<>))) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in list) copy.Add(CopyValue(e, map));
                    return copy;
            }
            Type t = v.GetType();
            if (t.IsClass && t.IsSerializable && !t.IsGenericType && t.Assembly != typeof(object).Assembly)
            {
                object copy = Activator.CreateInstance(t, true);
                for (Type b = t; b != null && b != typeof(object); b = b.BaseType)
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized) f.SetValue(copy, CopyValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }
    }
}
