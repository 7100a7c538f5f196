// Replacement for the Groups mod's API that EpicMMOSystem carries in its own assembly: whether the Groups
// plug-in is loaded, and the players of the local player's group (none without it).
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace Groups
{
    public struct PlayerReference
    {
        public long peerId;
        public string name;
    }

    public static class API
    {
        private const string GroupsGUID = "org.bepinex.plugins.groups";

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey(GroupsGUID);

        // The Groups plug-in itself is not part of this replacement, so its group is always empty.
        public static List<PlayerReference> GroupPlayers() => new List<PlayerReference>();
    }
}
