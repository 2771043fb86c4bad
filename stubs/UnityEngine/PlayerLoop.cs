// Stand-in for the Unity engine (UnityEngine): the player loop. Unity itself calls the message
// methods (Awake, Start, Update, ...) of every live MonoBehaviour; here the host program calls
// PlayerLoop.RunFrame once per frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private static readonly Dictionary<(Type, string), MethodInfo?> Methods = new Dictionary<(Type, string), MethodInfo?>();
        private static float _fixedAccumulator;

        /// <summary>
        /// One frame of the engine: advances Time by <paramref name="deltaTime"/> (unscaled
        /// seconds), runs Start on behaviours that have not started, FixedUpdate (per elapsed fixed
        /// step), Update, the coroutines, LateUpdate, then carries out the frame's Destroy calls.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);

            foreach (var mb in Behaviours.ToArray())
                if (!mb.Started && Runs(mb)) { mb.Started = true; Call(mb, "Start"); }

            // Fixed steps see deltaTime = fixedDeltaTime; a backlog beyond 8 steps is dropped.
            float frameDelta = Time.deltaTime;
            _fixedAccumulator += frameDelta;
            Time.deltaTime = Time.fixedDeltaTime;
            for (int steps = 0; _fixedAccumulator >= Time.fixedDeltaTime && steps < 8; steps++)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Each("FixedUpdate");
            }
            if (_fixedAccumulator >= Time.fixedDeltaTime) _fixedAccumulator = 0f;
            Time.deltaTime = frameDelta;

            Each("Update");
            foreach (var mb in Behaviours.ToArray())
                foreach (var co in mb.Routines.ToArray())
                    if (!mb.Destroyed) co.Step();
            Each("LateUpdate");

            while (PendingDestroy.Count > 0)
            {
                var obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                Object.DestroyImmediate(obj);
            }
        }

        private static bool Runs(MonoBehaviour mb) => !mb.Destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static void Each(string message)
        {
            foreach (var mb in Behaviours.ToArray())
                if (mb.Started && Runs(mb)) Call(mb, message);
        }

        // Calls a parameterless message method (any visibility, declared anywhere up to
        // MonoBehaviour) if the behaviour's type has one. Exceptions are logged, as the engine does.
        internal static void Call(MonoBehaviour mb, string message)
        {
            var type = mb.GetType();
            if (!Methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
