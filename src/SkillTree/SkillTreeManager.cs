using System;
using System.Collections.Generic;

namespace JaldaRel.SkillTree;

/// <summary>
/// The skill tree: its nodes, and the local player's learned levels, which live in the player's
/// m_customData under "JaldaRel_SkillLevel_&lt;nodeId&gt;" so a saved character keeps them.
/// </summary>
public class SkillTreeManager
{
    public const string LevelKeyPrefix = "JaldaRel_SkillLevel_";

    /// <summary>The manager made at plug-in start; null before.</summary>
    public static SkillTreeManager Instance { get; internal set; }

    public Dictionary<string, SkillNode> SkillNodes { get; } = new Dictionary<string, SkillNode>(StringComparer.Ordinal);

    public SkillTreeManager()
    {
        Instance = this;
        PaladinJudgment.RegisterNode();
        RogueStormStrike.RegisterNode();
        TankerHook.RegisterHookNode();
    }

    /// <summary>Adds a node, replacing one with the same id.</summary>
    public void AddSkill(SkillNode node)
    {
        if (node == null || string.IsNullOrEmpty(node.Id))
        {
            Plugin.Log.LogWarning("[SkillTreeManager] id 없는 노드 무시");
            return;
        }
        SkillNodes[node.Id] = node;
    }

    /// <summary>The local player's level of a node or job; 0 when absent or with no local player.</summary>
    public int GetSkillLevel(string nodeId) => GetStoredLevel(Player.m_localPlayer, nodeId);

    /// <summary>A player's level of a node or job as their custom data keeps it; 0 when absent.</summary>
    public static int GetStoredLevel(Player player, string nodeId)
    {
        if (string.IsNullOrEmpty(nodeId) || player == null || player.m_customData == null) return 0;
        if (player.m_customData.TryGetValue(LevelKeyPrefix + nodeId, out string stored) && int.TryParse(stored, out int level))
            return Math.Max(0, level);
        return 0;
    }

    /// <summary>True when the config names an extra item (prefab) the node needs to be learned.</summary>
    public bool HasConfiguredPrefabRequirement(string nodeId)
    {
        string list = SkillTreeConfig.SkillPrefabRequirements?.Value;
        if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(list)) return false;
        foreach (string pair in list.Split(','))
        {
            int colon = pair.IndexOf(':');
            if (colon > 0 && pair.Substring(0, colon).Trim() == nodeId && pair.Substring(colon + 1).Trim().Length > 0)
                return true;
        }
        return false;
    }

    /// <summary>The base points from the config plus the local player's permanent quest and rift-coin points.</summary>
    public int GetTotalMaxPoints()
    {
        Player player = Player.m_localPlayer;
        return SkillTreeConfig.BaseSkillPointsValue + NpcQuestPoints.GetPermanentPoints(player) + RiftCoinPoints.GetPermanentPoints(player);
    }
}
