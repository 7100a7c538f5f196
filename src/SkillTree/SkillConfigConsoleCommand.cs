using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Entities;

namespace JaldaRel.SkillTree;

/// <summary>
/// Console command "skillconfig [filter]": lists the server-synced skill config values with their
/// local value and, where the server sent a different one, the server's value (the one in force).
/// </summary>
public sealed class SkillConfigConsoleCommand : ConsoleCommand
{
    public override string Name => "skillconfig";

    public override string Help => "Shows the synced skill config values: local, and the server's where it differs [filter]";

    public override void Run(string[] args)
    {
        global::Console console = global::Console.instance;
        if (console == null) return;

        string filter = args != null && args.Length > 0 ? args[0] : null;
        Dictionary<string, float> local = SkillTreeConfig.BuildSyncData();
        var keys = new List<string>(local.Keys);
        keys.Sort(StringComparer.Ordinal);

        console.Print($"[skillconfig] {keys.Count} synced values; server values: {(SkillTreeConfig.HasServerValues ? "received" : "none (local values in force)")}");
        foreach (string key in keys)
        {
            if (filter != null && key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            string line = $"{key} = {Format(local[key])}";
            if (SkillTreeConfig.TryGetServerValue(key, out float server) && !server.Equals(local[key]))
                line += $"  (server: {Format(server)})";
            console.Print(line);
        }
    }

    private static string Format(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
