// Stand-in for the Unity engine (UnityEngine): time, application, logging, input key codes,
// layers, 2D physics queries (which find nothing) and the rendering, animation and particle
// components (which hold their settings and draw nothing), with only what BoomOnline calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Return = 13,
        Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        O = 111,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
    }

    public struct LayerMask
    {
        // Layer names get numbers in the order they are first asked for; "Default" is 0.
        private static readonly List<string> Names = new List<string> { "Default" };

        public static int NameToLayer(string layerName)
        {
            int i = Names.IndexOf(layerName);
            if (i >= 0) return i;
            // Unity's NameToLayer returns -1 for any name not defined in the project's layer
            // settings, but here each new name gets the next number and -1 comes only once 32
            // names exist.
            if (Names.Count >= 32) return -1;
            Names.Add(layerName);
            return Names.Count - 1;
        }

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
    }

    public static class Physics2D
    {
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask) => 0;

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask) => Array.Empty<Collider2D>();
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }

        /// <summary>
        /// Always gives a default struct (not overlapped, distance 0, zero normal), whereas Unity
        /// measures the separation between the two colliders.
        /// </summary>
        public ColliderDistance2D Distance(Collider2D collider) => default;

        public bool OverlapPoint(Vector2 point) => false;
    }

    public struct ColliderDistance2D
    {
        public bool isOverlapped { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public MainModule main => new MainModule(this);

        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        /// <summary>
        /// Does nothing here; Unity spawns count particles at once.
        /// </summary>
        public void Emit(int count) { }

        public void Clear() { }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) { _system = system; }

            public float startRotation { get => _system._startRotation; set => _system._startRotation = value; }

            public Color startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        private float _startRotation;
        private Color _startColor = Color.white;
    }

    public sealed class Animator : Behaviour
    {
        public void SetTrigger(string name) { }

        public void ResetTrigger(string name) { }

        public void SetBool(string name, bool value) { }

        public void SetFloat(string name, float value) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Texture : Object { }

    public sealed class Sprite : Object { }

    public class Material : Object { }

    public static class Shader
    {
        public static void EnableKeyword(string keyword) { }
    }

    public static class Resources
    {
        // Every live object of the type, inactive ones and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }
}
