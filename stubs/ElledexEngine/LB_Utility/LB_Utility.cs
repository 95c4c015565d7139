// Stand-in for the studio utility library LB_Utility, written from the hub scripts' calls:
// MonoBehaviour singletons, a type-keyed event manager, an initializer that runs its listeners
// once its scene has started, an in-game clock, logging, layer helpers and a Bezier point.
using System;
using System.Collections.Generic;
using System.Numerics;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace LB_Utility.Singletons
{
    /// <summary>The latest awoken instance of T; null once it is destroyed.</summary>
    public abstract class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviourSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }
}

namespace LB_Utility.DesignPatterns.ObjectPool
{
}

namespace LB_Utility.Maths
{
    public static class Math3d
    {
        public static Vector3 v3QuadraticBezier(float _t, Vector3 _v3Start, Vector3 _v3Control, Vector3 _v3End)
        {
            float u = 1f - _t;
            return u * u * _v3Start + 2f * u * _t * _v3Control + _t * _t * _v3End;
        }
    }
}

namespace LB_Utility.Unity
{
    public enum LogPrefix
    {
        Hub
    }

    public static class DebugHelper
    {
        public static void Log(string _strMessage, LogPrefix _ePrefix) => Debug.Log($"[{_ePrefix}] {_strMessage}");
    }

    public static class UnityHelper
    {
        /// <summary>The number of the single layer set in the mask.</summary>
        public static int SingularLayerMaskToLayerNumber(LayerMask _mask) => BitOperations.Log2((uint)_mask.value);
    }

    /// <summary>
    /// Base of a scene's initializer: listeners added before the initializer has started wait for
    /// its Start; later ones run at once.
    /// </summary>
    public abstract class OrderedInitializer<T> : MonoBehaviour where T : OrderedInitializer<T>
    {
        private static bool s_bInitialized;
        private static Action s_onInitialized;

        public static void AddInitializedListener(Action _listener)
        {
            if (s_bInitialized)
            {
                _listener();
            }
            else
            {
                s_onInitialized += _listener;
            }
        }

        protected virtual void Start()
        {
            s_bInitialized = true;
            Action onInitialized = s_onInitialized;
            s_onInitialized = null;
            onInitialized?.Invoke();
        }

        protected virtual void OnDestroy()
        {
            s_bInitialized = false;
            s_onInitialized = null;
        }
    }
}

namespace LB_Utility.Unity.Clock
{
    /// <summary>Measures game time (Time.time) between Start and Stop.</summary>
    public class IngameClock
    {
        private float m_fStartTime;
        private float m_fElapsed;
        private bool m_bRunning;

        public TimeSpan Elapsed => TimeSpan.FromSeconds(m_fElapsed + (m_bRunning ? Time.time - m_fStartTime : 0f));

        public void Start()
        {
            m_fStartTime = Time.time;
            m_bRunning = true;
        }

        public void Stop()
        {
            if (m_bRunning)
            {
                m_fElapsed += Time.time - m_fStartTime;
                m_bRunning = false;
            }
        }
    }
}

namespace LB_Utility.Unity.EventManager
{
    /// <summary>Delivers events derived from TBase to the listeners of their exact type.</summary>
    public class UnityEventManager<TBase> : Singletons.MonoBehaviourSingleton<UnityEventManager<TBase>>
    {
        private readonly Dictionary<Type, Delegate> m_dictListeners = new Dictionary<Type, Delegate>();

        public void AddListener<TEvent>(Action<TEvent> _listener) where TEvent : TBase
        {
            m_dictListeners.TryGetValue(typeof(TEvent), out Delegate listeners);
            m_dictListeners[typeof(TEvent)] = Delegate.Combine(listeners, _listener);
        }

        public void RemoveListener<TEvent>(Action<TEvent> _listener) where TEvent : TBase
        {
            if (m_dictListeners.TryGetValue(typeof(TEvent), out Delegate listeners))
            {
                m_dictListeners[typeof(TEvent)] = Delegate.Remove(listeners, _listener);
            }
        }

        public void TriggerEvent<TEvent>(TEvent _event) where TEvent : TBase
        {
            if (m_dictListeners.TryGetValue(typeof(TEvent), out Delegate listeners))
            {
                (listeners as Action<TEvent>)?.Invoke(_event);
            }
        }
    }
}

namespace LB_Utility.Unity.Extensions
{
    public static class GameObjectExtensions
    {
        private const int kiIgnoreRaycastLayer = 2;

        /// <summary>
        /// Switches the object's colliders; while they are off the object sits on the ignore-raycast
        /// layer, and its own layer is kept in _iLayer to come back to.
        /// </summary>
        public static void CustomEnableCollider(this GameObject _gameObject, bool _bEnable, ref int _iLayer)
        {
            if (!_bEnable && _gameObject.layer != kiIgnoreRaycastLayer)
            {
                _iLayer = _gameObject.layer;
            }
            _gameObject.layer = _bEnable ? _iLayer : kiIgnoreRaycastLayer;
            foreach (Collider collider in _gameObject.GetComponentsInChildren<Collider>())
            {
                collider.enabled = _bEnable;
            }
        }
    }
}
