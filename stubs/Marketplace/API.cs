// Replacement for Marketplace's API for other mods: each Register* keeps its handler, and Marketplace calls it
// where it would (the group and guild chat commands, NPC dialogue conditions and commands, quest rewards).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Marketplace
{
    public static class API
    {
        internal class QuestReward
        {
            public string DisplayName;
            public Action<string[]> Give;
            public Func<string[], string> Describe;
        }

        internal static Func<List<long>> GroupMembers;
        internal static string GroupChatPrefix;
        internal static string GuildChatPrefix;
        internal static Func<string> GuildName;
        internal static readonly List<Action> GuildChangedListeners = new List<Action>();
        internal static readonly Dictionary<string, Func<string[], (bool passed, string reason)>> Conditions =
            new Dictionary<string, Func<string[], (bool passed, string reason)>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, Action<string[]>> Commands =
            new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, QuestReward> Rewards =
            new Dictionary<string, QuestReward>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterGroupHandler(Func<List<long>> getMembers) => GroupMembers = getMembers;

        public static void RegisterGroupChatCommand(string prefix) => GroupChatPrefix = prefix;

        // Marketplace hands the mod a callback of its own, to be called whenever the guild changes.
        public static void RegisterGuildHandler(string chatPrefix, Func<string> getGuildName, Action<Action> subscribeGuildChanged)
        {
            GuildChatPrefix = chatPrefix;
            GuildName = getGuildName;
            subscribeGuildChanged?.Invoke(() => Marketplace.Log($"[Marketplace] guild now: {GuildName?.Invoke() ?? "none"}"));
        }

        public static void RegisterDialogueCondition(string name, Func<string[], (bool passed, string reason)> check) => Conditions[name] = check;

        public static void RegisterDialogueCommand(string name, Action<string[]> run) => Commands[name] = run;

        public static void RegisterQuestReward(string id, string displayName, Action<string[]> give, Sprite icon, Func<string[], string> describe) =>
            Rewards[id] = new QuestReward { DisplayName = displayName, Give = give, Describe = describe };
    }
}
