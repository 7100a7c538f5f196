// Stand-in for UnityEngine.Audio's AudioMixerGroup: a named mixer route that audio sources can point at.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
