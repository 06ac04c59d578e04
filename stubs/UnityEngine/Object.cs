// Stand-in for Unity's UnityEngine.Object (not the real engine): names, fake-null after Destroy, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        private string _name = "";
        internal bool m_Destroyed;

        public string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _id;

        public static implicit operator bool(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!obj) return;
            // The allowDestroyingAssets flag is ignored, so an asset is destroyed here like any
            // other object. Unity refuses to destroy an asset unless the flag is true.
            obj.DestroyNow();
        }

        /// <summary>
        /// An empty body here, unlike Unity, which moves the object's root to a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Marks this object dead (the engine's teardown for components and game objects).</summary>
        internal virtual void DestroyNow() => m_Destroyed = true;

        /// <summary>A copy of a non-scene object (mesh, material ...); game objects and components override.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            copy.ResetIdentity();
            return copy;
        }

        internal void ResetIdentity()
        {
            _id = ++s_nextId;
            m_Destroyed = false;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            t?.SetParent(parent, worldPositionStays);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                if (parent != null) t.SetParent(parent, false);
                t.SetPositionAndRotation(position, rotation);
            }
            return copy;
        }

        public static Object Instantiate(Object original)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Component c)
            {
                GameObject go = GameObject.CloneTree(c.gameObject, out var map);
                return map[c];
            }
            if (original is GameObject g) return GameObject.CloneTree(g, out _);
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>
        /// The sortMode argument is ignored here. Unity sorts the result by instance ID when
        /// InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => EngineLoop.AllGameObjects().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.ComponentList).OfType<T>().Where(o => o).ToArray();
    }
}
