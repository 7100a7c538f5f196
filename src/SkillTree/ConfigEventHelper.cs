using System;
using BepInEx.Configuration;

namespace JaldaRel.SkillTree;

/// <summary>Small helpers for wiring config change events.</summary>
public static class ConfigEventHelper
{
    /// <summary>
    /// Calls <paramref name="onChanged"/> whenever any of the given entries changes. Null entries
    /// (not bound yet) are skipped.
    /// </summary>
    public static void RegisterIntEntries(Action onChanged, params ConfigEntry<int>[] entries)
    {
        if (onChanged == null || entries == null) return;
        foreach (ConfigEntry<int> entry in entries)
        {
            if (entry != null)
                entry.SettingChanged += (s, a) => onChanged();
        }
    }
}
