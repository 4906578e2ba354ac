// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken;
        internal bool m_EnabledState;
        internal bool m_Started;
        internal bool m_StartQueued;

        public GameObject gameObject { get { CheckAlive(); return m_GameObject; } }

        public Transform transform { get { CheckAlive(); return m_GameObject.m_Transform; } }

        internal virtual bool SelfEnabled => true;

        internal override string GetName() => m_GameObject != null ? gameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_GameObject != null) gameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            gameObject.CollectInChildren(result, includeInactive, false);
        }

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> result = new List<T>();
            gameObject.CollectInParent(result, includeInactive, false);
            return result.ToArray();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                Lifecycle.Refresh(this);
            }
        }

        // True from OnEnable to OnDisable, as in Unity.
        public bool isActiveAndEnabled => m_EnabledState;

        internal override bool SelfEnabled => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        internal int m_Coroutines;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);

        /// <summary>
        /// Unity also offers StopCoroutine overloads that take the IEnumerator or a method name;
        /// this stub stops a routine only by its Coroutine handle.
        /// </summary>
        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);
    }

    public class ScriptableObject : Object
    {
        internal bool m_EnabledState;

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T), null);

        // populate runs before Awake and OnEnable, as deserialized values are in place by then in Unity.
        internal static ScriptableObject CreateInstance(Type type, Action<ScriptableObject> populate)
        {
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            populate?.Invoke(instance);
            instance.Enable();
            return instance;
        }

        internal void Enable()
        {
            ObjectIndex.ScriptableObjects.Add(this);
            Messages messages = Messages.For(GetType());
            Lifecycle.Send(this, messages.Awake);
            if (m_Destroyed) return;
            m_EnabledState = true;
            Lifecycle.Send(this, messages.OnEnable);
        }

        internal override Object CloneAsset()
        {
            ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopyFields(this, copy, new Dictionary<Object, Object>());
            copy.Enable();
            return copy;
        }
    }
}
