// Stand-in for the Unity engine's UnityEngine types that the mod calls, and for the engine's
// frame loop. Not Unity: objects live in one list, messages (Awake, Update, OnDestroy) are found
// by name as the engine finds them, and Engine.RunFrame takes the place of the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Video;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();

        public Object() => Live.Add(this);

        public string name { get; set; }

        internal bool IsLive => Live.Contains(this);

        // Immediate rather than at the end of the frame: OnDestroy runs before Destroy returns,
        // and a GameObject takes its components with it.
        public static void Destroy(Object obj)
        {
            if (obj == null || !Live.Remove(obj)) return;
            if (obj is GameObject go)
                foreach (var component in go.Components.ToList()) Destroy(component);
            if (obj is Component c) c.gameObject.Components.Remove(c);
            if (obj is MonoBehaviour) Engine.SendMessage(obj, "OnDestroy");
        }

        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) => this.name = name;

        // Awake runs before AddComponent returns, as in the engine.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            if (component is MonoBehaviour) Engine.SendMessage(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component { }

    public class Texture : Object { }

    public enum RenderTextureFormat { ARGB32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    public class RenderTexture : Texture
    {
        private bool _created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public bool Create() => _created = true;
        public void Release() => _created = false;
        public bool IsCreated() => _created;
    }

    public class AudioClip : Object { }

    public class AudioSource : Component
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public static class Application
    {
        // Set by the host (the example or a test) to the game's data folder.
        public static string dataPath { get; set; } = System.IO.Path.GetFullPath("Data");
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    // The stand-in's player loop: the host calls RunFrame in place of the engine's frames.
    public static class Engine
    {
        public static void RunFrame(float seconds)
        {
            Time.time += seconds;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                if (behaviour.IsLive) SendMessage(behaviour, "Update");
            foreach (var player in Object.FindObjectsOfType<VideoPlayer>())
                if (player.IsLive) player.Advance(seconds);
        }

        internal static void SendMessage(Object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, null);
    }
}
