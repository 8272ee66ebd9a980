// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the messages Unity sends a script, found by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null)
                {
                    _gameObject.name = value;
                }
            }
        }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => _gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => _gameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        /// <summary>Destroying a component alone takes it off its object.</summary>
        internal override void DestroyNow()
        {
            // Destroying a Transform takes the whole object down in this stub; Unity refuses, logs
            // an error and leaves the object in place.
            if (this is Transform)
            {
                _gameObject.DestroyNow();
                return;
            }

            DestroyOwned();
            _gameObject.Detach(this);
        }

        internal virtual void DestroyOwned()
        {
            Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField]
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            // Toggling only stores the flag here; Unity also sends OnEnable or OnDisable to the
            // script when the change takes effect.
            set => m_Enabled = value;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal bool Awoken;
        internal bool Started;

        /// <summary>The instance method of that name and no parameters, on the type or a base, or null.</summary>
        internal static MethodInfo Message(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo method))
            {
                return method;
            }

            for (Type t = type; t != null && method == null; t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            }

            Methods[(type, name)] = method;
            return method;
        }

        internal void Send(string message)
        {
            Message(GetType(), message)?.Invoke(this, null);
        }

        internal void RunAwake()
        {
            if (Awoken)
            {
                return;
            }

            Awoken = true;
            Send("Awake");
        }

        internal override void DestroyOwned()
        {
            if (!Destroyed && Awoken)
            {
                Send("OnDestroy");
            }

            base.DestroyOwned();
        }

        /// <summary>Calls the method of that name once the delay has passed.</summary>
        public void Invoke(string methodName, float time)
        {
            PlayerLoop.Invokes.Add((this, methodName, Time.time + time));
        }
    }
}
