using System;

namespace JaldaRel.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        var options = new HostOptions();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--admin": options.Admin = true; break;
                case "--profile": options.ProfilePath = args[++i]; break;
                case "--config": options.ConfigDir = args[++i]; break;
                case "--server": options.ServerPeerId = long.Parse(args[++i]); break;
                case "--mod": options.Mods.Add(args[++i]); break;
                default:
                    System.Console.Error.WriteLine("usage: Host [--admin] [--profile <character.json>] [--config <dir>] [--server <peer id>] [--mod <Marketplace|BlacksmithingExpanded|EpicMMOSystem|ServerSync>]...");
                    return 2;
            }
        }

        var host = GameBoot.Boot(options);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            System.Console.WriteLine("> " + line);
            try
            {
                host.Run(line);
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"error: {e.GetBaseException().Message}");
            }
        }
        return 0;
    }
}
