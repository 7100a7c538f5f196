using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>Tanker job helpers shared by the hook and the guard.</summary>
    public static class TankerSkills
    {
        /// <summary>The Tanker's own effects on the player end with their death.</summary>
        public static void CleanupTankerOnDeath(Player p)
        {
            if (p == null) return;
            JaldaRel.VFX.TankerCryVFX.EndReflect(p);
        }

        /// <summary>
        /// Where a pulled character can stand on the way from `from` to `desired`: short of walls,
        /// on the ground. A player may pass over small obstacles.
        /// </summary>
        public static Vector3 ResolvePullDestination(Vector3 from, Vector3 desired, bool isPlayer)
        {
            return RiftCoin.RiftZoneGuard.Clamp(MonsterMoveGuard.ResolveDestination(from, desired, isPlayer));
        }
    }
}
