// Stand-in for UnityEngine's Light: a component the plug-in only names as a type; it lights nothing.
namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
    }
}
