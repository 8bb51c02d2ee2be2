// Stand-in for Unity's frame loop, coroutines, Resources and the Debug log. PlayerLoop.Tick is
// stand-in only: it advances Time, calls Start once, then Update, steps coroutines and calls
// LateUpdate on active behaviours, invoking the messages by reflection as the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Tick(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviour[] active = Object.Live.OfType<Behaviour>().Where(IsActive).ToArray();
            foreach (MonoBehaviour mb in active.OfType<MonoBehaviour>().Where(m => !m.started))
            {
                mb.started = true;
                SendMessage(mb, "Start");
            }

            foreach (Behaviour b in active.Where(IsActive))
            {
                SendMessage(b, "Update");
            }

            // Coroutines of a behaviour that is disabled or inactive at the start of the tick are
            // not stepped, while Unity keeps stepping them on a disabled behaviour as long as its
            // GameObject stays active.
            foreach (MonoBehaviour mb in active.OfType<MonoBehaviour>())
            {
                foreach (Coroutine c in mb.Coroutines.ToArray())
                {
                    c.Step();
                }

                mb.Coroutines.RemoveAll(c => c.Done);
            }

            foreach (Behaviour b in active.Where(IsActive))
            {
                SendMessage(b, "LateUpdate");
            }
        }

        private static bool IsActive(Behaviour b) => b != null && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static void SendMessage(Component target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogError($"{type.Name}.{message}: {ex.InnerException}");
            }
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        private float _resumeAt;

        internal Coroutine(IEnumerator routine) => _routine = routine;

        internal bool Done { get; set; }

        internal void Step()
        {
            if (Done || Time.time < _resumeAt)
            {
                return;
            }

            if (!_routine.MoveNext())
            {
                Done = true;
                return;
            }

            // Anything yielded other than WaitForSeconds, a started Coroutine included, resumes on
            // the next Tick, while Unity waits for a yielded Coroutine to finish.
            _resumeAt = _routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    /// <summary>
    /// Only Error and Log exist; their numbers match Unity's, which also has Assert, Warning and
    /// Exception.
    /// </summary>
    public enum LogType
    {
        Error,
        Log = 3
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Always passes an empty stack trace, while Unity passes the caller's.
        /// </summary>
        internal static void Write(string message, LogType type) => logMessageReceived?.Invoke(message, string.Empty, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(message?.ToString(), LogType.Log);
        public static void LogError(object message) => Application.Write(message?.ToString(), LogType.Error);
    }
}
