using UnityEngine;

namespace JaldaRel.Audio
{
    /// <summary>
    /// Embedded WAV clips of the staff fan cast and staff heal (staff_fancast_form, _ready, _launch,
    /// _flight, _blast, staff_heal_cast, staff_heal_bolt). They are loaded and played by FireRainAudio,
    /// which already serves the spear frost clips the same way: 3D, on the game's SFX mixer group.
    /// </summary>
    internal static class StaffFanCastAudio
    {
        /// <summary>True when the clip is embedded.</summary>
        internal static bool Has(string clip)
        {
            return typeof(Plugin).Assembly.GetManifestResourceInfo("JaldaRel.asset.Resources." + clip + ".wav") != null;
        }

        /// <summary>Plays the clip once at pos; false when it can't be loaded.</summary>
        internal static bool PlayAt(string clip, Vector3 pos, float volume, float minDist, float maxDist)
        {
            return FireRainAudio.PlayAt(clip, pos, volume, minDist, maxDist);
        }

        /// <summary>Null when the clip can't be loaded; the caller plays and destroys the source.</summary>
        internal static AudioSource CreateSource(string clip, Transform parent, Vector3 pos, float volume, float minDist, float maxDist, bool loop)
        {
            return FireRainAudio.CreateSource(clip, parent, pos, volume, minDist, maxDist, loop);
        }
    }
}
