// Stand-in for Unity's coroutines and their yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class WaitForSecondsRealtime
    {
        /// <summary>
        /// Unity's WaitForSecondsRealtime is a CustomYieldInstruction with a settable waitTime;
        /// this stub is a plain class whose time is fixed at construction and read only by
        /// Coroutine.
        /// </summary>
        internal readonly float m_Seconds;

        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public class AsyncOperation
    {
        public bool isDone { get; private set; }

        /// <summary>
        /// Unity calls a handler that is added after the operation has completed right away; this
        /// plain event does not, so such a handler never runs.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Complete()
        {
            isDone = true;
            completed?.Invoke(this);
        }
    }

    // A running coroutine: it steps after Update each frame its yield instruction allows (null: the next frame;
    // WaitForSeconds: scaled time; WaitForSecondsRealtime: unscaled time; AsyncOperation: once done; a nested
    // IEnumerator or Coroutine: when that one ends).
    public sealed class Coroutine
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        private MonoBehaviour m_Owner;
        private IEnumerator m_Routine;
        private bool m_Done;
        private Coroutine m_Waiter;
        private object m_Wait;
        private int m_ReadyFrame;
        private double m_WakeTime;

        private Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine { m_Owner = owner, m_Routine = routine };
            owner.m_Coroutines++;
            running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void Stop(Coroutine coroutine)
        {
            if (coroutine == null || coroutine.m_Done) return;
            coroutine.m_Done = true;
            coroutine.m_Owner.m_Coroutines--;
            running.Remove(coroutine);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in running.ToArray())
                if (coroutine.m_Owner == (object)owner) Stop(coroutine);
        }

        internal static void Clear() => running.Clear();

        // The coroutine pass of a frame.
        internal static void Tick()
        {
            foreach (Coroutine coroutine in running.ToArray())
                if (!coroutine.m_Done && coroutine.Ready()) coroutine.Step();
        }

        private bool Ready()
        {
            if (Time.frameCount < m_ReadyFrame) return false;
            switch (m_Wait)
            {
                case Coroutine _: return false;
                case AsyncOperation operation: return operation.isDone;
                case WaitForSeconds _: return Time.timeAsDouble >= m_WakeTime;
                case WaitForSecondsRealtime _: return Time.unscaledTimeAsDouble >= m_WakeTime;
                default: return true;
            }
        }

        private void Step()
        {
            while (!m_Done)
            {
                bool more;
                try { more = m_Routine.MoveNext(); }
                catch (Exception exception)
                {
                    Debug.LogUnhandled(exception, m_Owner);
                    more = false;
                }
                if (m_Done) return;
                if (!more)
                {
                    Stop(this);
                    Coroutine waiter = m_Waiter;
                    m_Waiter = null;
                    if (waiter != null && !waiter.m_Done) waiter.Step();
                    return;
                }
                m_Wait = m_Routine.Current;
                m_ReadyFrame = Time.frameCount + 1;
                Coroutine child = null;
                switch (m_Wait)
                {
                    case WaitForSeconds wait: m_WakeTime = Time.timeAsDouble + wait.m_Seconds; break;
                    case WaitForSecondsRealtime wait: m_WakeTime = Time.unscaledTimeAsDouble + wait.m_Seconds; break;
                    case IEnumerator nested: child = Start(m_Owner, nested); break;
                    case Coroutine other: child = other; break;
                }
                if (child == null && m_Wait is IEnumerator) continue;
                if (child != null && child.m_Done) continue;
                if (child != null)
                {
                    m_Wait = child;
                    child.m_Waiter = this;
                }
                return;
            }
        }
    }
}
