using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace JaldaRel.Host;

public class HostOptions
{
    public bool Admin;
    public string ProfilePath;
    public string ConfigDir;
    public string PlayerName = "Player";
    public long ServerPeerId;
    // Other mods' replacements to load before the plug-in, by assembly name (mods/<Name>.dll beside the host).
    public List<string> Mods = new List<string>();
}

// Does what BepInEx and the game do at start: loads the plug-in, makes the world, spawns the local player.
public static class GameBoot
{
    public static HostSession Boot(HostOptions options)
    {
        Paths.ConfigPath = options.ConfigDir ?? Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        GameHost.ProfilePath = options.ProfilePath;
        GameHost.LocalIsAdmin = options.Admin;
        GameHost.ServerPeerId = options.ServerPeerId;

        // As the loader does, the plug-in's soft dependencies come first.
        foreach (string mod in options.Mods)
            LoadPlugins(Path.Combine(AppContext.BaseDirectory, "mods", mod + ".dll"));
        LoadPlugins(Path.Combine(AppContext.BaseDirectory, "JaldaRel.dll"));

        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        EngineHost.Step(EngineHost.FrameSeconds);

        var world = new GameObject("_GameMain");
        world.AddComponent<ZNet>();
        world.AddComponent<ZNetScene>();
        world.AddComponent<ZoneSystem>();
        world.AddComponent<Game>();
        world.AddComponent<MessageHud>();
        world.AddComponent<Console>();
        world.AddComponent<Chat>();
        world.AddComponent<Minimap>();
        world.AddComponent<EnemyHud>();
        world.AddComponent<Hud>();
        world.AddComponent<ObjectDB>();
        world.AddComponent<AudioMan>();
        world.AddComponent<MusicMan>();
        world.AddComponent<DamageText>();
        EngineHost.Step(EngineHost.FrameSeconds);

        GameHost.SpawnLocalPlayer(options.PlayerName, new Vector3(0f, 0f, 0f));
        EngineHost.Step(EngineHost.FrameSeconds);
        return new HostSession();
    }

    // As the loader does: every BaseUnityPlugin with [BepInPlugin] in the assembly is added to one manager object
    // (its constructor lists it with the Chainloader); a library without one is only loaded.
    private static void LoadPlugins(string assemblyPath)
    {
        var assembly = Assembly.LoadFrom(assemblyPath);
        var manager = GameObject.Find("BepInEx_Manager") ?? new GameObject("BepInEx_Manager");
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (meta == null) continue;
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !IsLoaded(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                System.Console.WriteLine($"[Error  :   BepInEx] {meta.Name} needs {string.Join(", ", missing)}; skipped");
                continue;
            }
            System.Console.WriteLine($"[Info   :   BepInEx] Loading [{meta.Name} {meta.Version}]");
            manager.AddComponent(type);
        }
    }

    // The libraries that stand in for other plug-ins are loaded beside the host.
    private static bool IsLoaded(string guid) => guid == "com.jotunn.jotunn" && typeof(Jotunn.Managers.CommandManager) != null;
}
