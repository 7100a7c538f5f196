using UnityEngine;

namespace JaldaRel.SkillTree
{
    public class ProducerPortalTriggerComponent : MonoBehaviour
    {
        /// <summary>
        /// The local player's saved spawn point as the game keeps it: the bed spawn if one is set,
        /// else the home point (the world's start).
        /// </summary>
        public static Vector3 GetSavedSpawnPoint()
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (profile == null)
            {
                return Vector3.zero;
            }
            return profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
        }
    }
}
