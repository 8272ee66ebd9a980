// Stand-in for UnityEngine.GameObject: components, activity, and the list of live objects the frame loop runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<GameObject> Live = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Transform transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            Live.Add(this);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        public Transform transform => (Transform)Components[0];

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            _activeSelf = value;
            // Only activation goes beyond the flag in this stub: Awake runs on components not yet
            // awake, but OnEnable and OnDisable are never sent, though Unity sends them.
            if (value)
            {
                Activated();
            }
        }

        internal void SetActiveQuiet(bool value)
        {
            _activeSelf = value;
        }

        /// <summary>Runs Awake on every component that becomes active for the first time.</summary>
        internal void Activated()
        {
            if (!activeInHierarchy)
            {
                return;
            }

            foreach (Component component in Components.ToArray())
            {
                (component as MonoBehaviour)?.RunAwake();
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.Activated();
            }
        }

        internal Component AttachQuiet(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            Component component = AttachQuiet(type);
            if (activeInHierarchy)
            {
                (component as MonoBehaviour)?.RunAwake();
            }

            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in Components)
            {
                if (component && type.IsInstanceOfType(component))
                {
                    return component;
                }
            }

            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && (!(component is Object obj) || obj);
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }

            foreach (Component component in go.Components)
            {
                if (component is T match && component)
                {
                    result.Add(match);
                }
            }

            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, result);
            }
        }

        public T GetComponentInParent<T>()
        {
            // Inactive parents are searched too in this stub; Unity's GetComponentInParent without
            // an includeInactive argument finds components only on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (!(found is Object obj) || obj))
                {
                    return found;
                }
            }

            return default;
        }

        internal override void DestroyNow()
        {
            if (Destroyed)
            {
                return;
            }

            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyNow();
            }

            // An object being destroyed must not wake as it leaves its parent.
            _activeSelf = false;
            transform.SetParent(null, false);
            Live.Remove(this);
            foreach (Component component in Components.ToArray())
            {
                component.DestroyOwned();
            }

            base.DestroyNow();
        }

        internal void Detach(Component component)
        {
            Components.Remove(component);
        }
    }
}
