// Stand-in for UnityEngine's Event: the current GUI event, a Repaint event unless a host sets another.
namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8
    }

    public sealed class Event
    {
        private static Event currentEvent = new Event { type = EventType.Repaint };

        public static Event current
        {
            get => currentEvent;
            set => currentEvent = value ?? new Event { type = EventType.Repaint };
        }

        public EventType type { get; set; }
    }
}
