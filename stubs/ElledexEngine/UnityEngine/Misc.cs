// Stand-in for the rest of UnityEngine the hub scripts name: Debug (writes to the console), the
// inspector attributes, WaitForSeconds, Coroutine, and UnityEngine.Events.UnityEvent.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object _message) => Console.WriteLine(_message);
        public static void Log(object _message, Object _context) => Console.WriteLine(_message);
        public static void LogError(object _message) => Console.Error.WriteLine(_message);
        public static void LogError(object _message, Object _context) => Console.Error.WriteLine(_message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string _strTooltip)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }

    public class WaitForSeconds
    {
        internal readonly float m_fSeconds;

        public WaitForSeconds(float _fSeconds)
        {
            m_fSeconds = _fSeconds;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal int m_iResumeFrame;
        internal float m_fResumeTime;
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> m_liListeners = new List<Action>();

        public void AddListener(Action _listener) => m_liListeners.Add(_listener);

        public void Invoke()
        {
            foreach (Action listener in m_liListeners.ToArray())
            {
                listener();
            }
        }
    }
}
