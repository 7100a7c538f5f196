using HarmonyLib;
using UnityEngine;

namespace JaldaRel.SkillTree
{
    /// <summary>
    /// Short, mod-wide lockout that blocks activating active skills until a given time.
    /// </summary>
    public static class ActiveSkillSilence
    {
        public const int ApiVersion = 1;

        private static float _until;
        private static string _message;
        private static string _lastShownMessage;
        /// <summary>
        /// Starts far in the past so the first blocked message shows at once, since Time.time minus
        /// -100 is at least 1.
        /// </summary>
        private static float _lastShownTime = -100f;

        public static void SetSilencedUntil(float gameTime, string blockedMessage)
        {
            // Replaces any earlier lockout, even one ending later.
            _until = gameTime;
            _message = blockedMessage;
        }

        public static bool IsSilenced
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.IsDead())
                {
                    // Clearing here means a lockout never outlasts a death or a missing player.
                    Clear();
                    return false;
                }
                // Compares against Time.time, so callers must pass an end time on that clock.
                return Time.time < _until;
            }
        }

        public static void Clear()
        {
            _until = 0f;
            _message = null;
        }

        /// <summary>
        /// Returns true while silenced and shows the blocked message, at most once a second
        /// unless the message changes.
        /// </summary>
        internal static bool BlockIfSilenced()
        {
            if (!IsSilenced) return false;
            // A null or empty message still blocks, but without a notice.
            if (!string.IsNullOrEmpty(_message)
                && (_message != _lastShownMessage || Time.time - _lastShownTime >= 1f))
            {
                _lastShownMessage = _message;
                _lastShownTime = Time.time;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, _message, 0, null, false, true);
            }
            return true;
        }
    }
}
