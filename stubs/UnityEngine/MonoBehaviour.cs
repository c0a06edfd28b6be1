// Stands in for the Unity engine: scripts, coroutines, game time and the frame loop that the engine runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Component
    {
        internal bool started;
        internal List<Coroutine> coroutines;
        internal MethodInfo start, update;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.MoveNext()) coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        internal float resumeTime;

        internal Coroutine(IEnumerator routine) => this.routine = routine;

        /// <summary>Runs the routine to its next yield; false when it has ended or thrown.</summary>
        internal bool MoveNext()
        {
            try
            {
                if (!routine.MoveNext()) return false;
                // Any yield other than WaitForSeconds resumes next frame in this stub, even a
                // yielded Coroutine, which Unity waits on until it ends.
                resumeTime = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static double lastFrame;

        public static float timeScale { get; set; } = 1;
        /// <summary>Game time: the real time between frames, scaled by timeScale, summed.</summary>
        public static float time { get; private set; }

        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The step is not capped here, unlike Unity, which limits each frame's step to
            // Time.maximumDeltaTime.
            time += (float)(now - lastFrame) * timeScale;
            lastFrame = now;
        }
    }

    /// <summary>Only in the stand-in: the engine's frame loop, one frame a call.</summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviour.started = false;
            behaviour.coroutines = new List<Coroutine>();
            behaviour.start = Find(behaviour, "Start");
            behaviour.update = Find(behaviour, "Update");
            behaviours.Add(behaviour);
        }

        /// <summary>Every live MonoBehaviour on an active GameObject gets Start once and then Update, then its coroutines whose wait has passed go on.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            _ = behaviours.RemoveAll(behaviour => behaviour.gameObject.destroyed);
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.gameObject.destroyed || !behaviour.gameObject.activeSelf) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, behaviour.start);
                }
                Call(behaviour, behaviour.update);
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                {
                    if (behaviour.coroutines.Contains(coroutine) && Time.time >= coroutine.resumeTime && !coroutine.MoveNext())
                        _ = behaviour.coroutines.Remove(coroutine);
                }
            }
        }

        private static MethodInfo Find(MonoBehaviour behaviour, string name) =>
            behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);

        private static void Call(MonoBehaviour behaviour, MethodInfo method)
        {
            try
            {
                // The return value is dropped, so a Start written as an IEnumerator never runs its
                // body here, unlike Unity, which runs it as a coroutine.
                _ = method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}
