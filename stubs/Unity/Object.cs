// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject). Destroyed objects compare equal to null, AddComponent runs Awake and
// Instantiate clones a GameObject tree with its components, as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;

        private string _name = string.Empty;

        public virtual string name { get => _name; set => _name = value; }

        public Object()
        {
            Live.Add(this);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once rather than at the end of the frame as Unity does, and passing a
        /// Transform returns silently where Unity logs an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            if (obj is Transform)
            {
                return;
            }

            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    Destroy(child.gameObject);
                }

                foreach (Component c in go.Components.ToArray())
                {
                    Destroy(c);
                }

                go.transform.destroyed = true;
                Live.Remove(go.transform);
            }
            else if (obj is Component component)
            {
                PlayerLoop.SendMessage(component, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }

            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// The clone keeps the source's name without Unity's "(Clone)" suffix, and Awake runs on
        /// every copied component even under an inactive GameObject, where Unity would not call it.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>();
            GameObject clone = CloneTree(original, map);
            foreach (object made in map.Values)
            {
                if (made is Component c && !(c is Transform))
                {
                    RemapFields(c, map);
                }
            }

            clone.transform.SetPositionAndRotation(position, rotation);
            foreach (object made in map.Values)
            {
                if (made is Component c && !(c is Transform))
                {
                    PlayerLoop.SendMessage(c, "Awake");
                }
            }

            return clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { activeSelf = source.activeSelf };
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.position = source.transform.position;
            go.transform.rotation = source.transform.rotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform)
                {
                    continue;
                }

                // MemberwiseClone copies every field, private and non-serialized ones included,
                // sharing any reference they hold unless OnCloned replaces it; Unity copies only
                // serialized fields.
                var copy = (Component)c.MemberwiseClone();
                Live.Add(copy);
                copy.gameObject = go;
                copy.OnCloned();
                go.Components.Add(copy);
                map[c] = copy;
            }

            foreach (Transform child in source.transform.Children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(go.transform);
            }

            return go;
        }

        private static void RemapFields(Component c, Dictionary<object, object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(c);
                    if (value != null && map.TryGetValue(value, out object replacement))
                    {
                        f.SetValue(c, replacement);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag: OnEnable, OnDisable and a pending Awake are never called here,
        /// unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // Awake runs even when the GameObject is inactive, while Unity waits until it is
            // activated.
            PlayerLoop.SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T found)
                {
                    return found;
                }
            }

            return default;
        }

        /// <summary>
        /// Searches inactive children too, while Unity's GetComponentInChildren skips them by
        /// default.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            if (found != null)
            {
                return found;
            }

            foreach (Transform child in transform.Children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Gives a fresh copy of Instantiate its own mutable state.</summary>
        internal virtual void OnCloned()
        {
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> Coroutines = new List<Coroutine>();
        internal bool started;

        internal override void OnCloned()
        {
            Coroutines = new List<Coroutine>();
            started = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Done = true;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Calls no Awake or OnEnable, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
