// Stand-in for UnityEngine's Light: its settings are kept so a host can print them; it lights nothing.
namespace UnityEngine
{
    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;

        public float intensity { get; set; } = 1f;
    }
}
