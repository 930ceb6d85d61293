/*
 * Stand-in for the Unity engine, which can't be had here: only the members that the plug-in and
 * the game's stand-ins call. Components wake and are destroyed as Unity does, by calling their
 * Awake and OnDestroy methods, and a destroyed object compares equal to null. There is no frame
 * loop, so a delayed Destroy takes effect at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return a ? ReferenceEquals(a, b) : !b;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj && this == obj;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Destroying a GameObject destroys its components; each destroyed component gets its
        /// OnDestroy call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;

            obj.destroyed = true;
            if (obj is GameObject gameObject) {
                foreach (var component in gameObject.components.ToArray())
                    Destroy(component);
            } else if (obj is Component component) {
                component.gameObject.components.Remove(component);
                component.Send("OnDestroy");
            }
        }

        public static void Destroy(Object obj, float t)
        {
            Destroy(obj);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// The component wakes at once on an active object, or when the object is activated.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (active)
                component.Wake();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(component => component is T);
        }

        public void SetActive(bool value)
        {
            active = value;
            if (active) {
                foreach (var component in components.ToArray())
                    component.Wake();
            }
        }
    }

    public class Component : Object
    {
        private bool awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        internal void Wake()
        {
            if (awake)
                return;
            awake = true;
            Send("Awake");
        }

        /// <summary>
        /// Calls a private or public message method such as Awake, as Unity does by name.
        /// </summary>
        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
                method.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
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

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public sealed class Sprite : Object
    {
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        /// <summary>
        /// Returns min up to, but not including, max.
        /// </summary>
        public static int Range(int min, int max)
        {
            return generator.Next(min, max);
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples => data.Length;
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>
    /// There is no sound device here: Play reports the clip on the console.
    /// </summary>
    public sealed class AudioSource : Component
    {
        public float spatialBlend;
        public float volume = 1f;
        public AudioClip clip;

        public void Play()
        {
            Console.WriteLine("AudioSource plays '" + clip.name + "': " + clip.samples + " samples at " +
                clip.frequency + " Hz");
        }
    }
}
