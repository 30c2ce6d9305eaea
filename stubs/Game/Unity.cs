// Stand-in for the parts of Unity that the plugin and the stand-in game use.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component
    {
        private readonly List<Component> m_attached = new List<Component>();

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_attached) if (c is T found) return found;
            return this as T;
        }

        public T AddComponent<T>(T component) where T : Component
        {
            m_attached.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Component { }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Time
    {
        // seconds since the game started, set by the game's frame loop
        public static float unscaledTime;
    }
}
