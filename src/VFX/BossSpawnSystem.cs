namespace JaldaRel.VFX
{
    using HarmonyLib;
    using System;
    using UnityEngine;

    /// <summary>
    /// Helper do VFX de boss. Dispara prefab VFX (e SFX opcional) numa world-pos.
    /// </summary>
    public static class BossVFXHelper
    {
        public static void PlayAt(string prefabName, Vector3 position, float duration = 5f)
        {
            // A null or empty name plays nothing. The two-name overload does not return early; it
            // passes null names on as empty strings.
            if (string.IsNullOrEmpty(prefabName)) return;
            VFXManager.PlayVFXMultiplayer(prefabName, "", position, Quaternion.identity, duration, 1f);
        }

        public static void PlayAt(string vfxName, string sfxName, Vector3 position, float duration = 5f)
        {
            VFXManager.PlayVFXMultiplayer(vfxName ?? "", sfxName ?? "", position, Quaternion.identity, duration, 1f);
        }
    }

    /// <summary>
    /// Finalizer do ShieldDomeParticleColor.Start que suprime qualquer exceção lançada nele.
    /// </summary>
    [HarmonyPatch(typeof(ShieldDomeParticleColor), "Start")]
    internal static class Patch_ShieldDomeParticleColor_Start
    {
        /// <summary>
        /// Returning null from a Harmony finalizer swallows any exception thrown by
        /// ShieldDomeParticleColor.Start.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            return null; // suprime
        }
    }
}
