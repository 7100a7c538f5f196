// Stand-in for UnityEngine's Input: answers the keys and mouse buttons that the host presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_HostHeld = new HashSet<KeyCode>();
        private static readonly List<KeyCode> s_Pending = new List<KeyCode>();
        internal static Vector3 s_MousePosition;

        public static bool GetKey(KeyCode key)
        {
            return s_Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_Down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return s_Up.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return s_Down.Contains(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return s_Up.Contains(KeyCode.Mouse0 + button);
        }

        public static Vector3 mousePosition
        {
            get { return s_MousePosition; }
        }

        internal static void Press(KeyCode key)
        {
            s_Pending.Add(key);
        }

        internal static void Hold(KeyCode key, bool down)
        {
            if (down)
            {
                s_HostHeld.Add(key);
            }
            else
            {
                s_HostHeld.Remove(key);
            }
        }

        /// <summary>
        /// Key state changes only here, once per host step, and only from keys the host pressed or
        /// holds. Unity reads the real devices instead.
        /// </summary>
        internal static void Latch()
        {
            HashSet<KeyCode> before = new HashSet<KeyCode>(s_Held);
            HashSet<KeyCode> now = new HashSet<KeyCode>(s_HostHeld);
            List<KeyCode> later = new List<KeyCode>();
            foreach (KeyCode k in s_Pending)
            {
                if (s_HostHeld.Contains(k))
                {
                    continue;
                }
                if (before.Contains(k))
                {
                    later.Add(k);
                }
                else
                {
                    now.Add(k);
                }
            }
            s_Pending.Clear();
            s_Pending.AddRange(later);
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode k in now)
            {
                if (!before.Contains(k))
                {
                    s_Down.Add(k);
                }
            }
            foreach (KeyCode k in before)
            {
                if (!now.Contains(k))
                {
                    s_Up.Add(k);
                }
            }
            s_Held.Clear();
            s_Held.UnionWith(now);
        }
    }
}
