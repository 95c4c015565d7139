// Stand-in for what the Unity player does by itself: it delivers the messages Awake, Start,
// FixedUpdate, OnDestroy, OnTriggerEnter and OnTriggerExit to MonoBehaviours (private methods
// found by name, as Unity does), runs coroutines on a frame clock, finds trigger contacts between
// box colliders, and quits. EngineLoop itself has no Unity counterpart: the example steps it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        /// <summary>Length of one frame in seconds.</summary>
        public const float kfFrameSeconds = 0.02f;

        private static List<MonoBehaviour> s_liAwaitingAwake;
        private static readonly List<MonoBehaviour> s_liAwaitingStart = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_liCoroutines = new List<Coroutine>();
        private static HashSet<(Collider, Collider)> s_hashContacts = new HashSet<(Collider, Collider)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_dictMessages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Plays one frame: pending Starts, finished scene loads, FixedUpdate, trigger contacts, coroutines.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.time += kfFrameSeconds;

            foreach (MonoBehaviour behaviour in s_liAwaitingStart.ToArray())
            {
                s_liAwaitingStart.Remove(behaviour);
                Send(behaviour, "Start");
            }

            SceneManager.CompleteLoads();

            foreach (MonoBehaviour behaviour in SceneManager.AllObjects.Where(go => go.activeInHierarchy).SelectMany(go => go.Components).OfType<MonoBehaviour>())
            {
                Send(behaviour, "FixedUpdate");
            }

            UpdateTriggerContacts();

            foreach (Coroutine coroutine in s_liCoroutines.ToArray())
            {
                if (s_liCoroutines.Contains(coroutine) && Time.frameCount >= coroutine.m_iResumeFrame && Time.time >= coroutine.m_fResumeTime)
                {
                    Advance(coroutine);
                }
            }
        }

        /// <summary>Plays frames until the given seconds of game time have passed.</summary>
        public static void Run(float _fSeconds)
        {
            float fEnd = Time.time + _fSeconds;
            while (Time.time < fEnd)
            {
                Step();
            }
        }

        /// <summary>Unloads every scene and forgets all pending work, as a new start of the player would.</summary>
        public static void Reset()
        {
            SceneManager.UnloadAll();
            s_liAwaitingStart.Clear();
            s_liCoroutines.Clear();
            s_hashContacts.Clear();
            Time.time = 0f;
            Time.frameCount = 0;
        }

        internal static void BuildScene(Action _build)
        {
            List<MonoBehaviour> liBuilt = s_liAwaitingAwake = new List<MonoBehaviour>();
            try
            {
                _build();
            }
            finally
            {
                s_liAwaitingAwake = null;
            }
            // As in a loaded scene, every object's fields are set before the first Awake.
            foreach (MonoBehaviour behaviour in liBuilt.Where(behaviour => !behaviour.m_bDestroyed))
            {
                Awaken(behaviour);
            }
        }

        internal static void OnComponentAdded(Component _component)
        {
            if (_component is MonoBehaviour behaviour)
            {
                if (s_liAwaitingAwake != null)
                {
                    s_liAwaitingAwake.Add(behaviour);
                }
                else
                {
                    Awaken(behaviour);
                }
            }
        }

        internal static void OnComponentDestroyed(Component _component)
        {
            if (_component is MonoBehaviour behaviour && behaviour.m_bAwoken)
            {
                s_liAwaitingStart.Remove(behaviour);
                s_liCoroutines.RemoveAll(coroutine => coroutine.m_owner == behaviour);
                Send(behaviour, "OnDestroy");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour _owner, IEnumerator _routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = _owner, m_routine = _routine };
            s_liCoroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine _coroutine) => s_liCoroutines.Remove(_coroutine);

        private static void Awaken(MonoBehaviour _behaviour)
        {
            _behaviour.m_bAwoken = true;
            s_liAwaitingStart.Add(_behaviour);
            Send(_behaviour, "Awake");
        }

        private static void Advance(Coroutine _coroutine)
        {
            if (!_coroutine.m_routine.MoveNext())
            {
                s_liCoroutines.Remove(_coroutine);
                return;
            }
            _coroutine.m_iResumeFrame = Time.frameCount + 1;
            _coroutine.m_fResumeTime = _coroutine.m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_fSeconds : 0f;
        }

        private static void UpdateTriggerContacts()
        {
            Collider[] arColliders = SceneManager.AllObjects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.Components).OfType<Collider>().Where(collider => collider.enabled).ToArray();
            HashSet<(Collider, Collider)> hashContacts = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < arColliders.Length; i++)
            {
                for (int j = i + 1; j < arColliders.Length; j++)
                {
                    (Collider a, Collider b) = arColliders[i].m_iId < arColliders[j].m_iId ? (arColliders[i], arColliders[j]) : (arColliders[j], arColliders[i]);
                    if ((a.isTrigger || b.isTrigger) && a.bounds.Intersects(b.bounds))
                    {
                        hashContacts.Add((a, b));
                    }
                }
            }

            foreach ((Collider a, Collider b) in hashContacts.Except(s_hashContacts))
            {
                SendTrigger("OnTriggerEnter", a, b);
            }
            foreach ((Collider a, Collider b) in s_hashContacts.Except(hashContacts).Where(pair => pair.Item1 != null && pair.Item2 != null))
            {
                SendTrigger("OnTriggerExit", a, b);
            }
            s_hashContacts = hashContacts;
        }

        private static void SendTrigger(string _strMessage, Collider _a, Collider _b)
        {
            foreach (MonoBehaviour behaviour in _a.gameObject.Components.OfType<MonoBehaviour>())
            {
                Send(behaviour, _strMessage, _b);
            }
            foreach (MonoBehaviour behaviour in _b.gameObject.Components.OfType<MonoBehaviour>())
            {
                Send(behaviour, _strMessage, _a);
            }
        }

        private static void Send(MonoBehaviour _behaviour, string _strMessage, params object[] _arArgs)
        {
            if (_behaviour.m_bDestroyed && _strMessage != "OnDestroy")
            {
                return;
            }
            (Type, string) key = (_behaviour.GetType(), _strMessage);
            if (!s_dictMessages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(_strMessage, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                s_dictMessages[key] = method;
            }
            method?.Invoke(_behaviour, BindingFlags.DoNotWrapExceptions, null, method.GetParameters().Length == 0 ? null : _arArgs, null);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Folder of the save files; a setting of this stand-in, pointed at this machine by its caller.</summary>
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "ElledexHub");

        public static event Action quitting;

        /// <summary>Raises quitting, then unloads everything.</summary>
        public static void Quit()
        {
            quitting?.Invoke();
            EngineLoop.Reset();
        }
    }
}
