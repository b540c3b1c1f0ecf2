// Stand-in for the Unity engine: only the members that the plug-in and its host (example/,
// tests/) call, each doing its plain work. FrameDriver, not Unity's API, is the engine's own part.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;
        /// <summary>A missing or destroyed object is false.</summary>
        public static implicit operator bool(Object exists) { return exists != null && !exists.destroyed; }
        public static void Destroy(Object target) { FrameDriver.Destroy(target); }
    }
    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { internal bool started; }
    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public GameObject() { transform = new Transform { gameObject = this }; components.Add(transform); }
        /// <summary>As in Unity, a behaviour's Awake and OnEnable run before this returns.</summary>
        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this };
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null) FrameDriver.Enable(behaviour);
            return component;
        }
        public T GetComponent<T>() where T : class {
            foreach (Component component in components) if (component && component is T) return component as T;
            return null;
        }
    }
    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude { get { return x * x + y * y; } }
    }
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
    }
    public static class Mathf { public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; } }
    public static class Time {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }
    /// <summary>The host sets the window's focus.</summary>
    public static class Application { public static bool isFocused { get; set; } = true; }
    public static class SystemInfo { public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11; }
    public static class JsonUtility { public static T FromJson<T>(string json) { return JsonConvert.DeserializeObject<T>(json); } }

    /// <summary>
    /// The engine's loop, which the example and the tests call: it runs the live behaviours'
    /// Awake, OnEnable, Start, Update, OnDisable and OnDestroy and advances Time a frame at a time.
    /// </summary>
    public static class FrameDriver {
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static void Enable(MonoBehaviour behaviour) { live.Add(behaviour); Call(behaviour, "Awake"); Call(behaviour, "OnEnable"); }
        /// <summary>One frame of deltaTime unscaled seconds; a behaviour added during it starts on the next.</summary>
        public static void Frame(float deltaTime) {
            Time.unscaledTime += deltaTime; Time.deltaTime = deltaTime * Time.timeScale; Time.time += Time.deltaTime;
            foreach (MonoBehaviour behaviour in live.ToArray()) {
                if (behaviour && !behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                if (behaviour) Call(behaviour, "Update");
            }
        }
        /// <summary>60 frames a second for the given seconds, kept to the wall clock so the sound device keeps pace.</summary>
        public static void Run(float seconds) { for (int frame = 0; frame < seconds * 60f; frame++) { Frame(1f / 60f); Thread.Sleep(16); } }
        /// <summary>Destroys at once: every behaviour's OnDisable, then every OnDestroy, then all are gone.</summary>
        internal static void Destroy(Object target) {
            if (!target) return;
            GameObject gameObject = target as GameObject;
            Component[] parts = gameObject != null ? gameObject.components.ToArray() : new[] { (Component)target };
            foreach (Component part in parts) if (part is MonoBehaviour && live.Remove((MonoBehaviour)part)) Call((MonoBehaviour)part, "OnDisable");
            foreach (Component part in parts) if (part is MonoBehaviour && part) Call((MonoBehaviour)part, "OnDestroy");
            foreach (Component part in parts) part.destroyed = true;
            target.destroyed = true;
        }
        private static void Call(MonoBehaviour behaviour, string message) {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(behaviour, null); return; }
            }
        }
    }
}

namespace UnityEngine.Rendering {
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}
