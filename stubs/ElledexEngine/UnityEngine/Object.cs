// Stand-in for the UnityEngine core: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour and ScriptableObject, written from the hub scripts' calls. It is not the engine:
// objects live in plain lists, a destroyed object compares equal to null, and the messages
// (Awake, Start, OnDestroy, ...) are delivered by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int s_iNextId;
        private string m_strName;
        internal readonly int m_iId = ++s_iNextId;
        internal bool m_bDestroyed;

        public virtual string name { get => m_strName; set => m_strName = value; }

        public static void Destroy(Object _obj)
        {
            if (_obj is GameObject gameObject)
            {
                gameObject.DestroyObject();
            }
            else if (_obj is Component component && !component.m_bDestroyed)
            {
                component.gameObject.RemoveComponent(component);
            }
            else if (_obj != null)
            {
                _obj.m_bDestroyed = true;
            }
        }

        public static bool operator ==(Object _a, Object _b)
        {
            bool bANull = _a is null || _a.m_bDestroyed;
            bool bBNull = _b is null || _b.m_bDestroyed;
            return bANull || bBNull ? bANull && bBNull : ReferenceEquals(_a, _b);
        }

        public static bool operator !=(Object _a, Object _b) => !(_a == _b);
        public override bool Equals(object _other) => _other is Object other ? this == other : _other is null && m_bDestroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_liComponents = new List<Component>();
        private bool m_bActiveSelf = true;

        public GameObject(string _strName = "GameObject")
        {
            name = _strName;
            transform = new Transform { gameObject = this };
            m_liComponents.Add(transform);
            SceneManager.AddToScene(this);
        }

        public Transform transform { get; }
        public Scene scene { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_bActiveSelf;
        public bool activeInHierarchy => m_bActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool _bValue) => m_bActiveSelf = _bValue;
        public bool CompareTag(string _strTag) => tag == _strTag;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_liComponents.Add(component);
            EngineLoop.OnComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_liComponents)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public bool TryGetComponent<T>(out T _component)
        {
            _component = GetComponent<T>();
            return _component != null;
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_liComponents.OfType<T>().Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        internal IEnumerable<Component> Components => m_liComponents.ToArray();

        internal void RemoveComponent(Component _component)
        {
            m_liComponents.Remove(_component);
            _component.m_bDestroyed = true;
            EngineLoop.OnComponentDestroyed(_component);
        }

        internal void DestroyObject()
        {
            if (m_bDestroyed)
            {
                return;
            }
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.DestroyObject();
            }
            foreach (Component component in m_liComponents.ToArray().Reverse())
            {
                RemoveComponent(component);
            }
            transform.SetParent(null);
            m_bDestroyed = true;
            SceneManager.RemoveFromScene(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public bool CompareTag(string _strTag) => gameObject.CompareTag(_strTag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T _component) => gameObject.TryGetComponent(out _component);
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_liChildren = new List<Transform>();

        /// <summary>World position; a parent only groups objects, it does not move them.</summary>
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        internal IReadOnlyList<Transform> Children => m_liChildren;

        public void SetParent(Transform _parent)
        {
            parent?.m_liChildren.Remove(this);
            parent = _parent;
            _parent?.m_liChildren.Add(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_bAwoken;

        public Coroutine StartCoroutine(IEnumerator _routine) => EngineLoop.StartCoroutine(this, _routine);
        public void StopCoroutine(Coroutine _coroutine) => EngineLoop.StopCoroutine(_coroutine);
    }
}
