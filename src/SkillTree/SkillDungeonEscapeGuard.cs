/*
 * Keeps a player from leaving a dungeon while a skill moves them. Begin records the cast position,
 * but only when it is above the dungeon height. Finish checks once and snaps the player back if
 * they escaped, then starts Watch, which keeps checking every frame for a short time. A position
 * counts as escaped when it is below the dungeon height, more than 10 units below the origin, or
 * more than 40 units away horizontally.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    internal static class SkillDungeonEscapeGuard
    {
        private const float DungeonMinY = 4000f;
        private const float MaxDropBelowOrigin = 10f;
        private const float MaxHorizontalDistance = 40f;
        /// <summary>
        /// These private fields are looked up by reflection; if a lookup returns null, the matching
        /// ?.SetValue step in Restore is skipped.
        /// </summary>
        private static readonly FieldInfo CurrentVelField = typeof(Character).GetField("m_currentVel", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo MaxAirAltitudeField = typeof(Character).GetField("m_maxAirAltitude", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A null result makes Finish do nothing, so callers can pass it straight through.
        /// </summary>
        internal static Vector3? Begin(Player player)
        {
            if (player == null) return null;
            Vector3 origin = player.transform.position;
            return origin.y > DungeonMinY ? origin : (Vector3?)null;
        }

        internal static bool IsEscaped(Player player, Vector3 origin)
        {
            if (player == null) return false;
            // A teleporting player is never treated as escaped, so a deliberate teleport is not
            // undone.
            if (player.IsTeleporting()) return false;
            Vector3 position = player.transform.position;
            if (position.y < DungeonMinY) return true;
            // Example: with origin y 4050, a position at y 4039 is below 4040 and counts as
            // escaped.
            if (position.y < origin.y - MaxDropBelowOrigin) return true;
            // Height is ignored here; an offset of 30 on x and 30 on z gives about 42.4, which
            // exceeds 40.
            Vector2 horizontal = new Vector2(position.x - origin.x, position.z - origin.z);
            return horizontal.magnitude > MaxHorizontalDistance;
        }

        internal static void Restore(Player player, Vector3 origin)
        {
            if (player == null) return;
            // Both the transform and the rigidbody are moved, and velocities are zeroed, so
            // leftover motion does not carry the player straight back out.
            player.transform.position = origin;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = origin;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            CurrentVelField?.SetValue(player, Vector3.zero);
            // Only the owner writes the ZDO position, so the networked position matches the
            // restored one.
            ZNetView view = Traverse.Create(player).Field("m_nview").GetValue<ZNetView>();
            if (view != null && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null) zdo.SetPosition(origin);
            }
            // Resetting the tracked peak air altitude to the origin height stops the height gained
            // during the escape from carrying over after the restore.
            MaxAirAltitudeField?.SetValue(player, origin.y);
            Plugin.Log.LogInfo("[던전 이탈 방지] 스킬 중 던전 밖으로 나가 시전 위치로 복귀시켰습니다.");
        }

        internal static void Finish(Player player, Vector3? origin)
        {
            if (!origin.HasValue || player == null || player.IsDead()) return;
            if (IsEscaped(player, origin.Value)) Restore(player, origin.Value);
            // Watch needs a MonoBehaviour to run on; if the listener instance is null, no
            // follow-up check happens.
            SkillTreeInputListener.Instance?.StartCoroutine(Watch(player, origin.Value));
        }

        internal static System.Collections.IEnumerator Watch(Player player, Vector3 origin, float seconds = 2f)
        {
            // The check runs once per frame for the given number of seconds (2 by default), and
            // stops after the first restore or when the player is gone, dead or teleporting.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                if (player == null || player.IsDead() || player.IsTeleporting()) yield break;
                if (IsEscaped(player, origin))
                {
                    Restore(player, origin);
                    yield break;
                }
                yield return null;
            }
        }
    }
}
