using System;
using System.Collections.Generic;
using JaldaRel.Localization;
using UnityEngine;

namespace JaldaRel.SkillTree;

/// <summary>One node of the skill tree, filled in with an object initializer.</summary>
public class SkillNode
{
    /// <summary>Node id, also the skill id used by the cooldown registry and the level store.</summary>
    public string Id { get; set; }
    public string NameKey { get; set; }
    public string DescriptionKey { get; set; }
    /// <summary>The tooltip text; the tooltip classes rewrite it when their config changes.</summary>
    public string Description { get; set; }
    public string Category { get; set; }
    public string IconName { get; set; }
    public string IconNameLocked { get; set; }
    public string IconNameUnlocked { get; set; }
    /// <summary>Points needed to learn the node, read each time so synced config values apply.</summary>
    public Func<int> RequiredPointsResolver { get; set; }
    public int MaxLevel { get; set; } = 1;
    public int Tier { get; set; }
    public Vector2 Position { get; set; }
    /// <summary>Node or job ids that must be learned first.</summary>
    public List<string> Prerequisites { get; set; } = new List<string>();
    public List<string> NextNodes { get; set; } = new List<string>();
    /// <summary>Called with the new level when the level changes.</summary>
    public Action<int> ApplyEffect { get; set; }

    /// <summary>The display name: the localized NameKey, or the id when no key is set.</summary>
    public string Name => string.IsNullOrEmpty(NameKey) ? Id : L.Get(NameKey);
}
