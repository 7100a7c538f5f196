// Replacement for the Marketplace plug-in itself: its group and guild screen and its NPC dialogue and quest
// screens, reduced to console lines: `mpgroup` shows the group and guild; the others take a line written as in
// Marketplace's dialogue and quest files ("Name, arg, arg"): `mpcondition` shows whether an option's condition holds, `mpcommand` runs an
// option's command, `mpreward` shows a reward's text and gives it as a completed quest does.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace Marketplace
{
    [BepInPlugin(GUID, "Marketplace", "9.0.0")]
    public class Marketplace : BaseUnityPlugin
    {
        public const string GUID = "MarketplaceAndServerNPCs";

        private static Marketplace s_instance;

        private void Awake()
        {
            s_instance = this;
            new Terminal.ConsoleCommand("mpgroup", "Marketplace group and guild: mpgroup", args => Group());
            new Terminal.ConsoleCommand("mpcondition", "Marketplace dialogue condition: mpcondition Name, args", args => Condition(Rest(args)));
            new Terminal.ConsoleCommand("mpcommand", "Marketplace dialogue command: mpcommand Name, args", args => Command(Rest(args)));
            new Terminal.ConsoleCommand("mpreward", "Marketplace quest reward: mpreward Id, args", args => Reward(Rest(args)));
        }

        internal static void Log(string text) => s_instance?.Logger.LogInfo(text);

        private static string Rest(Terminal.ConsoleEventArgs args) =>
            args.FullLine.Length > args.Args[0].Length ? args.FullLine.Substring(args.Args[0].Length + 1) : "";

        // What Marketplace's group and guild screen shows: the group's peer ids, the guild, and the chat
        // commands it sends group and guild messages with.
        private static void Group()
        {
            List<long> members = API.GroupMembers?.Invoke() ?? new List<long>();
            Log($"[Marketplace] group ({API.GroupChatPrefix}): {string.Join(",", members)}; guild ({API.GuildChatPrefix}): {API.GuildName?.Invoke() ?? "none"}");
        }

        // "IsClass, Paladin" -> IsClass with the arguments as written after each comma.
        private static (string name, string[] args) Parse(string line)
        {
            string[] parts = line.Split(',');
            return (parts[0].Trim(), parts.Skip(1).ToArray());
        }

        private static void Condition(string line)
        {
            var (name, args) = Parse(line);
            if (!API.Conditions.TryGetValue(name, out var check))
            {
                Log($"[Marketplace] unknown condition {name}");
                return;
            }
            var (passed, reason) = check(args);
            Log(passed ? $"[Marketplace] condition {name}: shown" : $"[Marketplace] condition {name}: hidden ({reason})");
        }

        private static void Command(string line)
        {
            var (name, args) = Parse(line);
            if (API.Commands.TryGetValue(name, out var run)) run(args);
            else Log($"[Marketplace] unknown command {name}");
        }

        private static void Reward(string line)
        {
            var (id, args) = Parse(line);
            if (!API.Rewards.TryGetValue(id, out var reward))
            {
                Log($"[Marketplace] unknown reward {id}");
                return;
            }
            Log($"[Marketplace] reward {reward.DisplayName}: {reward.Describe?.Invoke(args)}");
            reward.Give(args);
        }
    }
}
