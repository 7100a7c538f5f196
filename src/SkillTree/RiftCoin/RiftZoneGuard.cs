using UnityEngine;

namespace JaldaRel.SkillTree.RiftCoin
{
    /// <summary>
    /// Keeps skills inside a rift arena and blocks leaving it by return. The arena that would open
    /// a zone is not part of this plug-in, so no zone is ever active: positions pass unchanged and
    /// nothing is blocked.
    /// </summary>
    public static class RiftZoneGuard
    {
        public static Vector3 Clamp(Vector3 pos)
        {
            return pos;
        }

        public static bool IsBlocked()
        {
            return false;
        }
    }
}
