// Stand-in for Unity's player loop (not available here): one call runs a frame for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time;
        public static float fixedTime;
        public static float deltaTime = 1f / 60f;
        public static float fixedDeltaTime = 0.02f;
        public static float unscaledTime;
        public static float unscaledDeltaTime = 1f / 60f;
        public static float realtimeSinceStartup;
        public static float timeScale = 1f;
        public static int frameCount;
    }

    /// <summary>
    /// The host's frame: FixedUpdate (once per fixedDeltaTime of elapsed time), Update, coroutines and LateUpdate on
    /// live, enabled behaviours, then Time moves on by deltaTime. Not part of Unity's API; the host program and the tests call it.
    /// </summary>
    public static class HostLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();

        public static IEnumerable<GameObject> LiveObjects => Objects.Where(o => !o.destroyed);

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            var behaviours = Behaviours();
            foreach (var b in behaviours) if (Live(b)) b.RunStart();
            // FixedUpdate once per fixedDeltaTime of elapsed time, with Time at the fixed step's values, as Unity does: the
            // steps catch up to the frame's time, so in Update fixedTime is the last step's time, at or below time.
            float frameTime = Time.time;
            Time.deltaTime = Time.fixedDeltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= frameTime)
            {
                Time.time = Time.fixedTime += Time.fixedDeltaTime;
                foreach (var b in behaviours) if (Live(b)) b.Call("FixedUpdate");
            }
            Time.time = frameTime;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            foreach (var b in behaviours) if (Live(b)) b.Call("Update");
            foreach (var b in behaviours) if (!b.destroyed) { foreach (var c in b.routines.ToList()) if (Live(b)) Step(c); b.routines.RemoveAll(c => c.done); }
            foreach (var b in behaviours) if (Live(b)) b.Call("LateUpdate");
            foreach (var b in behaviours) if (Live(b)) b.Call("OnGUI");
            GUIHost.EndPhase();
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            DestroyDue();
            InputSystem.InputDevice.EndFrameAll();
        }

        /// <summary>Runs frames until the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds; t += deltaTime) RunFrame(deltaTime);
        }

        /// <summary>Runs a routine to its end outside any behaviour (the host's own loading steps).</summary>
        public static void RunToEnd(IEnumerator routine, int maxFrames = 100000)
        {
            var coroutine = new Coroutine(routine);
            Step(coroutine);
            for (int i = 0; i < maxFrames && !coroutine.done; i++)
            {
                RunFrame();
                Step(coroutine);
            }
        }

        /// <summary>Live behaviours, ordered by [DefaultExecutionOrder] (then by creation).</summary>
        private static List<MonoBehaviour> Behaviours() =>
            Objects.ToList().SelectMany(o => o.components.OfType<MonoBehaviour>()).OrderBy(Order).ToList();

        private static int Order(MonoBehaviour b) =>
            ((DefaultExecutionOrder)Attribute.GetCustomAttribute(b.GetType(), typeof(DefaultExecutionOrder)))?.order ?? 0;

        internal static readonly List<(Object target, float at)> PendingDestroys = new List<(Object, float)>();

        private static void DestroyDue()
        {
            foreach (var due in PendingDestroys.Where(p => p.at <= Time.time).ToList())
            {
                PendingDestroys.Remove(due);
                due.target.DestroyNow();
            }
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        /// <summary>Moves a coroutine on until it waits for a later frame.</summary>
        internal static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.waiting != null && !Ready(c.waiting)) return;
                c.waiting = null;
                if (c.stack.Count == 0) { c.done = true; return; }
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                var current = top.Current;
                if (current is IEnumerator nested && !(current is WaitUntil) && !(current is WaitWhile)) { c.stack.Push(nested); continue; }
                c.waiting = current ?? new WaitForEndOfFrame();
                if (current is IEnumerator) continue;
                return;
            }
        }

        private static bool Ready(object waiting)
        {
            switch (waiting)
            {
                case WaitForSeconds w: return Time.time >= w.until;
                case WaitForSecondsRealtime w: return Time.realtimeSinceStartup >= w.until;
                case Coroutine other: return other.done;
                case IEnumerator e: return !e.MoveNext();
                case WaitForEndOfFrame _: return true;
                default: return true;
            }
        }
    }
}
