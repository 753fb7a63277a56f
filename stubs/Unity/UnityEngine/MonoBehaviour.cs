// Stand-in for UnityEngine.MonoBehaviour and its coroutines: Awake/OnEnable when the object is
// (or becomes) active, OnDisable/OnDestroy, and coroutines that wait on null (one frame),
// WaitForSecondsRealtime, an AsyncOperation or a nested IEnumerator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Each behaviour tracks whether Awake has run and whether it is running; Refresh sends Awake
    /// once and OnEnable or OnDisable as activity changes, and disabling stops every coroutine.
    /// Messages are found by reflection on the concrete type and its bases below MonoBehaviour,
    /// cached per type and name, and exceptions they throw are logged. A coroutine keeps a stack of
    /// nested enumerators, steps at once when started, and later resumes only in a later frame once
    /// its yield instruction stops waiting.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private readonly List<Coroutine> coroutines = new List<Coroutine>();
        private bool awoken;
        private bool running;
        internal bool Started;

        internal bool Running => running;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!isActiveAndEnabled) throw new InvalidOperationException("Coroutine '" + routine + "' couldn't be started because " + name + " is inactive.");
            var coroutine = new Coroutine(routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in coroutines) coroutine.Stop();
            coroutines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!running) return;
                if (coroutine.Ready()) coroutine.Step();
                if (coroutine.Finished) coroutines.Remove(coroutine);
            }
        }

        /// <summary>Brings Awake/OnEnable/OnDisable in line with the object's activity and enabled state.</summary>
        internal void Refresh()
        {
            if (this == null) return;
            if (!gameObject.activeInHierarchy)
            {
                if (running) Disable();
                return;
            }
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            bool wanted = isActiveAndEnabled && this != null;
            if (wanted && !running)
            {
                running = true;
                Send("OnEnable");
            }
            else if (!wanted && running)
            {
                Disable();
            }
        }

        private void Disable()
        {
            running = false;
            StopAllCoroutines();
            Send("OnDisable");
        }

        internal override void DestroyNow()
        {
            if (this == null) return;
            if (running) Disable();
            if (awoken) Send("OnDestroy");
            Live.Remove(this);
            base.DestroyNow();
        }

        internal void Send(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        internal static bool Handles(MonoBehaviour behaviour, string message) => Find(behaviour.GetType(), message) != null;

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; found == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            Messages[(type, message)] = found;
            return found;
        }
    }

    public class YieldInstruction
    {
        internal virtual bool KeepWaiting() => false;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        private readonly double until;

        public WaitForSecondsRealtime(float time)
        {
            until = Time.realtimeSinceStartupAsDouble + time;
        }

        internal override bool KeepWaiting() => Time.realtimeSinceStartupAsDouble < until;
    }

    public abstract class AsyncOperation : YieldInstruction
    {
        public abstract bool isDone { get; }

        internal override bool KeepWaiting() => !isDone;
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private int yieldedFrame;

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        internal bool Finished => stack.Count == 0;

        internal override bool KeepWaiting() => !Finished;

        internal bool Ready()
        {
            if (Finished || Time.frameCount <= yieldedFrame) return false;
            return waitingOn == null || !((YieldInstruction)waitingOn).KeepWaiting();
        }

        internal void Stop() => stack.Clear();

        internal void Step()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception exception)
                {
                    stack.Clear();
                    Debug.LogException(exception);
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current != null && !(current is YieldInstruction))
                {
                    // Unity waits one frame for a yielded value of any other type, such as yield
                    // return 0; this stub throws instead.
                    throw new NotSupportedException("A coroutine yielded " + current.GetType().Name + ".");
                }
                waitingOn = current;
                yieldedFrame = Time.frameCount;
                return;
            }
        }
    }
}
