// Stand-in for the Unity engine (not Unity itself): input as state that the player (the example or
// a test) sets between frames. A key pressed with Press is down for the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        LeftShift = 304, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    public struct Touch
    {
        public Vector2 position;
        public Vector2 deltaPosition;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static Touch[] touches { get; set; } = new Touch[0];
        public static int touchCount => touches.Length;
        public static Touch GetTouch(int index) => touches[index];

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        /// <summary>Holds a key (or mouse button) down until Release; it is "down" for one frame.</summary>
        public static void Hold(KeyCode key)
        {
            if (s_Held.Add(key)) s_Down.Add(key);
        }

        public static void Release(KeyCode key) => s_Held.Remove(key);

        /// <summary>Down for the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            s_Down.Add(key);
            s_Held.Add(key);
            s_Released.Add(key);
        }

        static readonly HashSet<KeyCode> s_Released = new HashSet<KeyCode>();

        internal static void EndFrame()
        {
            s_Down.Clear();
            foreach (var key in s_Released) s_Held.Remove(key);
            s_Released.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }
}
