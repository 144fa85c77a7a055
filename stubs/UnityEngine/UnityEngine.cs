// Stand-in for the Unity engine (assembly UnityEngine): only the members that the plug-in, the start and the
// tests call. MonoBehaviour.Step is the one member the real engine lacks: a host calls it once a frame to
// resume the running coroutines, as the engine's frame loop does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal bool Destroyed { get; private set; }

        public static void Destroy(Object obj)
        {
            obj.Destroyed = true;
            obj.Call("OnDestroy");
        }

        internal void Call(string message) => GetType().GetMethod(message, AnyInstance)?.Invoke(this, null);
    }

    public sealed class GameObject : Object
    {
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public Transform transform { get; } = new Transform();
    }

    public sealed class Transform
    {
        public Vector3 position;
    }

    public sealed class Coroutine
    {
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Running = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                Running.Add((this, routine));
            }

            return new Coroutine();
        }

        /// <summary>One engine frame: resumes each running coroutine once and drops the finished ones and
        /// those whose behaviour was destroyed.</summary>
        public static void Step()
        {
            foreach (var running in Running.ToArray())
            {
                if (running.Owner.Destroyed || !running.Routine.MoveNext())
                {
                    Running.Remove(running);
                }
            }
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Time
    {
        private static readonly DateTime ProcessStart = Process.GetCurrentProcess().StartTime;

        public static float realtimeSinceStartup => (float)(DateTime.Now - ProcessStart).TotalSeconds;
    }
}
