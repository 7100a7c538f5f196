// Replacement for Jotunn's CommandManager: a command added here runs when its name is typed in the game's console.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ??= new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || _commands.Any(c => c.Name == cmd.Name)) return;
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
        }
    }
}
