/*
 * Turns console or chat text into calls of static members found by reflection. Install makes this
 * handler Current and fills its list from [Factory] classes with [Command] members. Run matches
 * the first word against a list, stores the rest in CommandLibrary.Text for the member to read,
 * then calls, reads or sets the member and sends the result on. App's commands reach the launcher
 * only through the AppCallbacks delegates it assigns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Megabot.Console.Components;
using Megabot.Data;
using Megabot.Data.Console;

namespace Megabot.Console
{
    [AttributeUsage(AttributeTargets.Class)]
    public class FactoryAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; set; }
        public string Subname { get; set; }
        public string Help { get; set; }
        public Command.Executions Execution { get; set; }
    }

    public static class AppCallbacks
    {
        public static Action OnQuit;
        public static Action OnRestart;
    }

    public class ConsoleHandler
    {
        /// <summary>
        /// Install sets this, and App.Help reads the command list through it, so Help needs Install
        /// to have run.
        /// </summary>
        internal static ConsoleHandler Current { get; private set; }

        public CommandHandler CommandHandler { get; } = new CommandHandler();

        /// <summary>
        /// The text after the command word of the command being run.
        /// </summary>
        public string Text => CommandLibrary.Text;

        /// <summary>
        /// Installs every [Factory] type of the launcher and of the core as console commands.
        /// </summary>
        public void Install()
        {
            Current = this;
            // The launcher's assembly comes first, then the core's, which holds App.
            foreach (Assembly assembly in new[] { Assembly.GetEntryAssembly(), typeof(ConsoleHandler).Assembly })
            {
                foreach (Type type in assembly.GetTypes())
                {
                    CommandHandler.InstallType(type.GetCustomAttribute<FactoryAttribute>(), type, CommandHandler.Commands);
                }
            }
        }

        /// <summary>
        /// Runs the command named by the first word of text. Its result goes to the chat channel of
        /// a chat command, else to the console; a failure is logged and not thrown.
        /// </summary>
        public void Run(string text, List<Command> list)
        {
            // The trimmed text is split at the first space only: "example.ping  x y" gives
            // "example.ping" and " x y", which is trimmed to "x y" below.
            string[] words = text.Trim().Split(new[] { ' ' }, 2);
            // The first match by full name or subname wins, so when two commands share a subname,
            // only the earlier one in the list is reached.
            Command command = list.Find(x => x.FullName == words[0] || x.Subname == words[0]);
            if (command == null)
            {
                Logger.Error($"Command \"{words[0]}\" does not exist.");
                return;
            }
            // Text is set before the call so the member can read its arguments through it.
            CommandLibrary.Text = words.Length > 1 ? words[1].Trim() : "";
            try
            {
                // Methods are called with no arguments; a Property command has no Method, so
                // result stays null here.
                object result = command.Method?.Invoke(null, null);
                if (command.Type == Command.Types.Property)
                {
                    if (Text.Length > 0 && command.Action != null)
                    {
                        command.Action();
                    }
                    else if (Text.Length > 0)
                    {
                        // The text is converted to the property's type with the invariant culture,
                        // so "true" sets a bool and "2.5" a double. Value is the target object; it
                        // is null for the static properties InstallType adds.
                        command.Property.SetValue(command.Value, TypeDescriptor.GetConverter(command.CommandType).ConvertFromInvariantString(Text));
                    }
                    // A property command always answers with its current value, also right after
                    // setting it.
                    result = command.FullName + ": " + command.Property.GetValue(command.Value);
                }
                else
                {
                    command.Action?.Invoke();
                }
                if (result == null)
                {
                    return;
                }
                if (Global.Bot?.Connection.Context != null)
                {
                    BaseLibrary.Reply(result.ToString());
                }
                else
                {
                    Logger.Info(result.ToString());
                }
            }
            catch (Exception exception)
            {
                // Reflection wraps what the member threw in a TargetInvocationException, so it is
                // unwrapped to log the real cause.
                Exception cause = exception is TargetInvocationException ? exception.InnerException : exception;
                Logger.Error($"Command \"{command.FullName}\" failed: {cause.GetBaseException().Message}");
            }
        }
    }

    /// <summary>
    /// The core's own commands.
    /// </summary>
    [Factory]
    public class App : BaseLibrary
    {
        [Command(Subname = "quit", Help = "Quits the launcher.")]
        public static void Quit()
        {
            AppCallbacks.OnQuit?.Invoke();
        }

        [Command(Subname = "restart", Help = "Restarts the launcher.")]
        public static void Restart()
        {
            AppCallbacks.OnRestart?.Invoke();
        }

        [Command(Subname = "help", Help = "Lists the commands.")]
        public static string Help()
        {
            return string.Join("\n", ConsoleHandler.Current.CommandHandler.ConsoleCommands.Select(x => x.FullName + (x.Subname == null ? "" : " (" + x.Subname + ")") + ": " + x.Help));
        }
    }
}
