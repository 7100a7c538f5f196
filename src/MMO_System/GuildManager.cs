using System;

namespace JaldaRel.MMO_System
{
    /// <summary>
    /// The local player's guild. For now state only: nothing sets it yet, so the player is in no
    /// guild.
    /// </summary>
    public static class GuildManager
    {
        /// <summary>Raised when the guild, or membership of one, changes.</summary>
        public static event Action OnGuildChanged;

        /// <summary>The guild's name; null outside a guild.</summary>
        public static string MyGuildName { get; private set; }

        public static bool IsInGuild => MyGuildName != null;
    }
}
