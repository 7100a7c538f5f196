using System;
using System.Collections.Generic;
using JaldaRel.VFX;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Helpers shared by the temporary portals: an expiry kept in the portal's ZDO, so every client
    /// counts down to the same moment, and the portal's glow and connect effect.
    /// </summary>
    public static class ProducerPortal
    {
        private static readonly int ExpiryHash = "CST_PortalExpiryMs".GetStableHashCode();

        private const string ConnectedVfx = "vfx_spawn_small";

        private const string ConnectedSfx = "sfx_dverger_heal_finish";

        /// <summary>Portals whose connect effect has played here, so it plays once per portal.</summary>
        private static readonly HashSet<ZDOID> _connectedPlayed = new HashSet<ZDOID>();

        private static long NowMs => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.time * 1000f);

        public static void StampExpiry(ZNetView nview, float lifetimeSeconds)
        {
            if (nview == null || !nview.IsValid())
            {
                Plugin.Log.LogWarning("[스킬포탈] 유효한 ZNetView 없음 - 만료 시각을 기록하지 못함");
                return;
            }
            nview.GetZDO().Set(ExpiryHash, NowMs + (long)(Mathf.Max(0f, lifetimeSeconds) * 1000f));
        }

        /// <summary>Whole seconds left, rounded up and never below 0; -1 when the portal was never stamped.</summary>
        public static int GetRemainingSeconds(ZNetView nview)
        {
            if (nview == null || !nview.IsValid())
            {
                return -1;
            }
            long expiry = nview.GetZDO().GetLong(ExpiryHash, -1L);
            if (expiry < 0L)
            {
                return -1;
            }
            return Math.Max(0, (int)Math.Ceiling((expiry - NowMs) / 1000.0));
        }

        /// <summary>Switches the portal's glow on, as the game does when a portal is connected.</summary>
        public static void ActivateEffectFade(EffectFade fade)
        {
            if (fade == null)
            {
                return;
            }
            fade.gameObject.SetActive(true);
            fade.enabled = true;
        }

        public static void PlayConnectedEffect(Vector3 pos, Quaternion rot, ZDOID id)
        {
            if (!id.IsNone() && !_connectedPlayed.Add(id))
            {
                return;
            }
            VFXManager.PlayVFXAtPosition(ConnectedVfx, pos, 3f, 1f);
            VFXManager.PlaySound(ConnectedSfx, pos, 3f);
        }
    }
}
