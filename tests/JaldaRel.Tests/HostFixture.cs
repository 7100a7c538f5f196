using System;
using System.IO;
using JaldaRel.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JaldaRel.Tests;

// Boots the plug-in once, as the example host does; the engine and the game are process-wide.
public class HostFixture
{
    public HostFixture()
    {
        var dir = Path.Combine(Path.GetTempPath(), "jaldarel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Session = GameBoot.Boot(new HostOptions { ConfigDir = dir, ProfilePath = Path.Combine(dir, "character.json") });
    }

    public HostSession Session { get; }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
