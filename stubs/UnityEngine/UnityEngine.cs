// UnityEngine: a plain stand-in for the Unity engine, which no registry serves.
// It holds only what this project calls, so that its code runs outside the engine; it is not Unity.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
    }

    public class Component : Object
    {
        // The engine's part: calls the named method of this component, non-public ones too.
        public void SendMessage(string methodName) {
            // A missing method throws NullReferenceException here; Unity's SendMessage logs an
            // error instead.
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        public GameObject(string name) { }

        public Component AddComponent(Type componentType) {
            return (Component)Activator.CreateInstance(componentType);
        }
    }

    public static class Debug
    {
        public static void Log(object message) {
            Console.WriteLine(message);
        }

        public static void Log(object message, Object context) {
            Console.WriteLine(message);
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) {
            return Math.Clamp(value, 0f, 1f);
        }

        public static bool Approximately(float a, float b) {
            return Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
        }
    }

    public static class Application
    {
        // No browser here: the URL is printed and kept.
        public static string LastOpenedURL { get; private set; }

        public static void OpenURL(string url) {
            Console.WriteLine($"OpenURL: {url}");
            LastOpenedURL = url;
        }
    }

    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
    }
}
