// Stand-in for Unity's Component, Behaviour and MonoBehaviour (not the real engine).
using System;
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        internal void Attach(GameObject go)
        {
            m_GameObject = go;
            name = go.name;
        }

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        public new string name
        {
            get => m_GameObject != null ? m_GameObject.name : base.name;
            set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently skipped in this stub, unlike Unity, which logs an
            // error that the transform component cannot be destroyed.
            if (m_Destroyed || this is Transform) return;
            if (this is Behaviour b && gameObject.activeInHierarchy) b.Deactivate();
            Teardown();
            gameObject.ComponentList.Remove(this);
        }

        /// <summary>The component's own end: OnDestroy for a script that woke, then dead.</summary>
        internal virtual void Teardown()
        {
            if (m_Destroyed) return;
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        [NonSerialized] internal bool m_Awoken;
        [NonSerialized] internal bool m_OnEnabled;
        [NonSerialized] internal bool m_Started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Activate();
                else Deactivate();
            }
        }

        public bool isActiveAndEnabled => _enabled && m_OnEnabled && !m_Destroyed;

        internal void Activate()
        {
            if (m_Destroyed || !gameObject.InScene) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Send(this, "Awake");
                if (m_Destroyed || !gameObject.activeInHierarchy) return;
            }
            if (_enabled && !m_OnEnabled)
            {
                m_OnEnabled = true;
                EngineLoop.Send(this, "OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!m_OnEnabled) return;
            m_OnEnabled = false;
            EngineLoop.Send(this, "OnDisable");
        }

        internal override void Teardown()
        {
            if (m_Destroyed) return;
            if (m_Awoken) EngineLoop.Send(this, "OnDestroy");
            base.Teardown();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { EngineLoop.Track(this); }

        /// <summary>
        /// The stub starts the coroutine whatever the owner's state, unlike Unity, which logs an
        /// error and refuses when the game object is inactive.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal Func<bool> Ready;
        internal bool WaitsForFixed;
        internal bool Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Operations here are done from the start unless a subclass says otherwise, whereas
        /// Unity's report progress until they finish.
        /// </summary>
        public virtual bool isDone { get; internal set; } = true;
    }
}
