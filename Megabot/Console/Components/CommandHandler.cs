using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Megabot.Console.Components
{
    public class CommandHandler
    {
        /// <summary>
        /// The launcher's and the core's own commands.
        /// </summary>
        public List<Command> Commands { get; } = new List<Command>();
        public List<Command> BotCommands { get; } = new List<Command>();
        public List<Command> ModCommands { get; } = new List<Command>();

        /// <summary>
        /// What the console may run: its own commands and those of the bot and the mods.
        /// </summary>
        public List<Command> ConsoleCommands => Commands.Concat(BotAllCommands).ToList();

        /// <summary>
        /// What chat may run.
        /// </summary>
        public List<Command> BotAllCommands => BotCommands.Concat(ModCommands).ToList();

        /// <summary>
        /// Installs each public static method and property of a [Factory] type that carries
        /// [Command]; a type without the attribute adds nothing.
        /// </summary>
        public void InstallType(FactoryAttribute attribute, Type type, List<Command> list)
        {
            if (attribute == null)
            {
                return;
            }
            foreach (MemberInfo member in type.GetMembers(BindingFlags.Public | BindingFlags.Static))
            {
                CommandAttribute command = member.GetCustomAttribute<CommandAttribute>();
                if (command == null)
                {
                    continue;
                }
                PropertyInfo property = member as PropertyInfo;
                InstallCommand(list, new Command(type.Name.ToLower(), command.Name ?? member.Name.ToLower(), command.Subname, null)
                {
                    Execution = command.Execution,
                    Type = property == null ? Command.Types.Function : Command.Types.Property,
                    Method = member as MethodInfo,
                    Property = property,
                    CommandType = property?.PropertyType,
                    Help = command.Help
                });
            }
        }

        public void InstallCommand(List<Command> list, Command command)
        {
            list.Add(command);
        }
    }
}
