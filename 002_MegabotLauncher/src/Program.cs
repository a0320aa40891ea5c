/*
 * Loads every plugin DLL under the plugins folder and sorts each assembly as a bot or a mod by the
 * base types it contains. It then creates one instance of each bot or mod type that carries an
 * Informations attribute. Main runs these loaders in order, runs the startup arguments as console
 * commands and then reads commands from standard input. InstallBot starts one bot at a time and
 * records it in RuntimeBot; IsCommandValid reads RuntimeBot to decide which commands may run.
 * UninstallBot shuts the bot down and clears the bot and mod command lists that InstallCommands
 * filled.
 */
using Discord;
using Discord.WebSocket;
using Humanlights.Extensions;
using Humanlights.Extensions.OsEx;
using Megabot.Base;
using Megabot.Console;
using Megabot.Console.Components;
using Megabot.Console.Helpers;
using Megabot.Data;
using Megabot.Data.Console;
using Megabot.Data.Managers;
using Megabot.Extensions;
using Megabot.Launcher.Extensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Color = System.Drawing.Color;

namespace Megabot.Launcher
{
    public class Program
    {
        /// <summary>
        /// Created when the type is first used and shared by the input loop, the startup arguments
        /// and commands that arrive from Discord messages.
        /// </summary>
        public static ConsoleHandler ConsoleHandler { get; private set; } = new ConsoleHandler();
        /// <summary>
        /// Holds the bot started by InstallBot, or null when none runs. A non-null value makes
        /// OnQuit uninstall it and switches IsCommandValid to its logged-in checks.
        /// </summary>
        public static BaseBotInternal RuntimeBot { get; private set; }
        /// <summary>
        /// Kept so that OnRestart can start the new process with the same command-line arguments.
        /// </summary>
        public static string[] Arguments { get; private set; }

        public static void DrawTitle()
        {
            ImageToConsoleEx.DrawLogo();

            Colorful.Console.WriteLine($"   Machine Name: {Environment.MachineName}", Color.BurlyWood);
            Colorful.Console.WriteLine($"   OS: {Environment.OSVersion}", Color.BurlyWood);
            Colorful.Console.WriteLine($"   Welcome {Environment.UserName}!", Color.BurlyWood);
            Colorful.Console.WriteLine();
        }

        /// <summary>
        /// LoadAssemblies must run before LoadBots and LoadMods, because those two only read the
        /// entries it adds to Global.LoadedAssemblies. Arguments is set before any callback can
        /// fire a restart.
        /// </summary>
        private static void Main(string[] args)
        {
            AppConfigs.Load();

            System.Console.Clear();
            DrawTitle();

            Arguments = args;

            InstallConsoleCallbacks();
            ConsoleHandler.Install();

            LoadAssemblies();
            LoadBots();
            LoadMods();

            if (Global.LoadedBots.Count == 0)
            {
                Logger.Info(" - No bots or mods have been found in the \"Plugins\" folder.");
            }

            // Runs after all plugins have loaded and before the first line is read from input.
            ExecuteStartup(args);

            // This loop returns only at the end of input. Otherwise the process ends through
            // Environment.Exit, which the OnQuit callback schedules.
            while (true)
            {
                var command = System.Console.ReadLine();
                if (command == null)
                {
                    // End of input quits, as the quit command does.
                    AppCallbacks.OnQuit?.Invoke();
                    return;
                }
                Helpers.ClearLine();

                // Only the console command list is searched here. An unknown or rejected command
                // is logged and the loop waits for the next line.
                if (!IsCommandValid(ConsoleHandler.CommandHandler.ConsoleCommands, command, out string error))
                {
                    Logger.Error($"Failed to execute command \"{command}\": {error}");
                    continue;
                }

                Logger.Command(command);
                ConsoleHandler.Run(command, ConsoleHandler.CommandHandler.ConsoleCommands);
            }
        }

        /// <summary>
        /// Joins the arguments into one string and splits it at every "-", so each dash starts a
        /// new command. For example, a joined text of "-install mybot -quit" becomes "install mybot
        /// " and "quit". A dash inside an argument value also splits it. Unlike the input loop,
        /// these pieces run without IsCommandValid.
        /// </summary>
        private static void ExecuteStartup(string[] args)
        {
            var arguments = StringArrayEx.ToString(args).Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var arg in arguments)
            {
                var argument = arg.Trim();
                Logger.Command(new Logger.String[]
                {
                    new Logger.String("Executing argument "),
                    new Logger.String($"{argument.Truncate(30, "..")}", Color.DarkBlue, Color.Gold),
                    new Logger.String(".")
                });
                ConsoleHandler.Run(argument.Trim(), ConsoleHandler.CommandHandler.ConsoleCommands);
            }
        }

        private static void InstallConsoleCallbacks()
        {
            // The handler is added with += and is also invoked by OnRestart and by end of input,
            // so every quit path shares this cleanup.
            AppCallbacks.OnQuit += () =>
            {
                if (RuntimeBot != null)
                {
                    UninstallBot();
                }

                Logger.Info($"Quitting the console...");

                // Exit is deferred through a background activity instead of being called directly,
                // so OnQuit returns and its caller goes on running until the exit fires.
                BackgroundActivity.Create(() =>
                {
                    Environment.Exit(0);
                }, 2.5f).Run();
            };

            AppCallbacks.OnRestart += () =>
            {
                // Reuses the quit handler for the bot shutdown and the scheduled exit. It then
                // waits 2000 ms and starts a copy of this executable with the saved arguments.
                AppCallbacks.OnQuit?.Invoke();

                Thread.Sleep(2000);

                new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = Environment.ProcessPath,
                        Arguments = StringArrayEx.ToString(Arguments),
                    }
                }.Start();
            };
        }

        /// <summary>
        /// Scans the plugins folder recursively for .dll files. An assembly is marked Bot if any of
        /// its types derives from BaseBotInternal; otherwise it is marked Mod if any type derives
        /// from BaseModInternal. An assembly that has both is recorded only as Bot, so LoadMods
        /// never sees its mods. An assembly that has neither is loaded but not recorded.
        /// </summary>
        public static void LoadAssemblies()
        {
            Logger.Info($"Collecting assemblies...");
            var tempAssemblies = new List<string>();

            tempAssemblies.AddRange(Defines.PluginsFolder.GetFilesWithExtension("dll", SearchOption.AllDirectories));

            var botCount = 0;
            var modCount = 0;

            for (var i = 0; i < tempAssemblies.Count; i++)
            {
                var path = tempAssemblies[i];
                Logger.Loading(Path.GetFileName(path), i > 0);

                var type = BaseAssembly.Types.None;
                Assembly assembly;

                try
                {
                    assembly = Assembly.LoadFrom(path);

                    // GetTypes can throw ReflectionTypeLoadException when a dependency is missing;
                    // the catch below then skips the whole file.
                    if (assembly.GetTypes().Any(x => x.IsTypeBaseType(typeof(BaseBotInternal))))
                    {
                        botCount++;
                        type = BaseAssembly.Types.Bot;
                    }
                    else if (assembly.GetTypes().Any(x => x.IsTypeBaseType(typeof(BaseModInternal))))
                    {
                        modCount++;
                        type = BaseAssembly.Types.Mod;
                    }
                }
                catch (Exception ex)
                {
                    // A native library, or an assembly whose references are missing, is skipped.
                    Logger.Warn($"{Path.GetFileName(path)} could have not been loaded: {ex.Message}");
                    continue;
                }

                // Files that failed or matched neither base type are still counted in
                // tempAssemblies.Count. For example, three DLLs with one bot, one native library
                // and one helper produce "Found 3 assemblies of which there is 1 bot and 0 mods."
                if (type != BaseAssembly.Types.None)
                {
                    Global.LoadedAssemblies.Add(new BaseAssembly()
                    {
                        Assembly = assembly,
                        AssemblyPath = Path.GetFullPath(path),
                        Type = type,
                    });
                }
            }

            Logger.ClearLine();
            Logger.Info(new Logger.String[]
            {
                new Logger.String("Found "),
                new Logger.String($"{tempAssemblies.Count.ToString("n0")} {StringEx.Plural(tempAssemblies.Count, "assembly", "assemblies")}", Color.Black, Color.YellowGreen),
                new Logger.String($" of which there {StringEx.Plural(botCount, "is", "are")} "),
                new Logger.String($"{botCount.ToString("n0")} {StringEx.Plural(botCount, "bot", "bots")}", Color.Black, Color.YellowGreen),
                new Logger.String(" and "),
                new Logger.String($"{modCount.ToString("n0")} {StringEx.Plural(modCount, "mod", "mods")}", Color.Black, Color.YellowGreen),
                new Logger.String(".")
            });
            Logger.Info("Finished loading.");
        }

        /// <summary>
        /// Only types that carry the bot Informations attribute are created, and types without it
        /// are skipped without any log line. Each type is created with its parameterless
        /// constructor. If creation or SetInformations throws, for example for an abstract type,
        /// the full exception is logged and that type is skipped.
        /// </summary>
        public static void LoadBots()
        {
            if (Global.LoadedAssemblies.Where(x => x.Type == BaseAssembly.Types.Bot).Count() > 0)
                Logger.Info("Bots");

            foreach (var tempAssembly in Global.LoadedAssemblies.Where(x => x.Type == BaseAssembly.Types.Bot))
            {
                var bots = tempAssembly.Assembly.GetTypes().Where(x => x.IsTypeBaseType(typeof(BaseBotInternal)));

                foreach (var bot in bots)
                {
                    // The true argument also finds the attribute when it is declared on a base
                    // class.
                    var informations = bot.GetCustomAttributes(typeof(Megabot.Base.Bot.Attributes.Informations), true);
                    if (informations.Length == 0)
                        continue;

                    var infoAttribute = informations[0] as Megabot.Base.Bot.Attributes.Informations;

                    try
                    {
                        var loadedBot = Activator.CreateInstance(bot) as BaseBotInternal;
                        loadedBot.SetInformations(infoAttribute);
                        Global.LoadedBots.Add(loadedBot);
                        Logger.Info(new Logger.String[]
                        {
                            new Logger.String("+ "),
                            new Logger.String($"{loadedBot.Informations.ToString()}", Color.Black, Color.YellowGreen)
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(new Logger.String[]
                        {
                            new Logger.String($"{bot.FullName}", Color.Black, Color.YellowGreen),
                            new Logger.String($" could have not been installed: {ex}")
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Unlike LoadBots, this logs a warning for a type without the attribute. It has no
        /// try/catch, so an exception thrown while creating a mod leaves this method and reaches
        /// Main.
        /// </summary>
        public static void LoadMods()
        {
            if (Global.LoadedAssemblies.Where(x => x.Type == BaseAssembly.Types.Mod).Count() > 0)
                Logger.Info("Mods");

            foreach (var tempAssembly in Global.LoadedAssemblies.Where(x => x.Type == BaseAssembly.Types.Mod))
            {
                var mods = tempAssembly.Assembly.GetTypes().Where(x => x.IsTypeBaseType(typeof(BaseModInternal)));

                foreach (var mod in mods)
                {
                    var informations = mod.GetCustomAttributes(typeof(Megabot.Base.Mod.Attributes.Informations), true);
                    if (informations.Length == 0)
                    {
                        Logger.Warn($"Mod {mod.Name} does not have Informations attribute.");
                        continue;
                    }

                    var infoAttribute = informations[0] as Megabot.Base.Mod.Attributes.Informations;

                    var loadedMod = Activator.CreateInstance(mod) as BaseModInternal;
                    loadedMod.SetInformations(infoAttribute);
                    Global.LoadedMods.Add(loadedMod);

                    Logger.Info(new Logger.String[]
                    {
                        new Logger.String("+ "),
                        new Logger.String($"{loadedMod.Informations.ToString()}", Color.Black, Color.YellowGreen)
                    });
                }
            }
        }

        /// <summary>
        /// Refuses to start when no token is set, when a bot is already running, or when no loaded
        /// bot has exactly this ID. Callbacks are set before Launch so that events raised during
        /// launch reach them. RuntimeBot is assigned last, so if Launch or InstallCommands throws
        /// it stays null and a later call may try again.
        /// </summary>
        public static void InstallBot(string id, string[] args)
        {
            if (string.IsNullOrEmpty(Global.Token))
            {
                Logger.Warn("No token is set. Please set it in order to can start a Bot up.");
                return;
            }

            if (RuntimeBot != null)
            {
                Logger.Warn($"{RuntimeBot.Informations.ToString()} is already running...");
                return;
            }

            var bot = Global.LoadedBots.Find(x => x.Informations.ID == id);
            if (bot == null)
            {
                Logger.Error($"The bot with id \"{id}\" does not exist or is not loaded.");
                return;
            }

            InstallCallbacks(bot, args);
            bot.Launch();
            InstallCommands(bot);

            RuntimeBot = bot;
        }

        /// <summary>
        /// After shutdown, the bot and mod command lists are cleared but console commands stay.
        /// Setting RuntimeBot to null sends IsCommandValid back to its no-bot branch.
        /// </summary>
        public static void UninstallBot()
        {
            if (RuntimeBot == null)
            {
                Logger.Warn("There is no bot running.");
                return;
            }

            RuntimeBot.Shutdown();
            Logger.Info($"{RuntimeBot.Informations.ToString()} has been closed and disposed.");

            ConsoleHandler.CommandHandler.BotCommands.Clear();
            ConsoleHandler.CommandHandler.ModCommands.Clear();

            RuntimeBot = null;
        }

        /// <summary>
        /// Each callback is assigned with =, which replaces any handler already set. The args array
        /// is captured by the closures, so they see the array as it was when the bot was installed.
        /// </summary>
        private static void InstallCallbacks(BaseBotInternal BaseBot, string[] args)
        {
            if (BaseBot == null)
            {
                Logger.Critical($"Failed to install bot callbacks.");
                return;
            }

            BaseBot.Callbacks.OnClientReady = () =>
            {
                // With arguments present this handler does nothing. With none, it reports the skip
                // through OnLog, which is assigned below; that is fine because it is only invoked
                // once the client is ready.
                if (args.Length == 0)
                {
                    BaseBot.Callbacks.OnLog?.Invoke(LogTypes.Warn, LogContexts.Console, "No startup execution commands. Skipping...", null);
                    return;
                }
            };

            BaseBot.Callbacks.OnLog = (logType, logContext, message, exception) =>
            {
                // A context outside the three cases leaves an empty prefix, and a log type outside
                // the four cases is not printed at all.
                string outputContext = "";

                switch (logContext)
                {
                    case LogContexts.Console:
                        outputContext = "@console";
                        break;
                    case LogContexts.Discord:
                        outputContext = "@discord";
                        break;
                    case LogContexts.Process:
                        outputContext = "@process";
                        break;
                }

                switch (logType)
                {
                    case LogTypes.Info:
                        Logger.Info(new Logger.String[] { new Logger.String(outputContext, Color.Black, Color.White), new Logger.String($": {message}", Logger.InfoColor, Color.Empty) }, exception);
                        break;
                    case LogTypes.Warn:
                        Logger.Warn(new Logger.String[] { new Logger.String(outputContext, Color.Black, Logger.WarnColor), new Logger.String($": {message}", Logger.WarnColor, Color.Empty) }, exception);
                        break;
                    case LogTypes.Error:
                        Logger.Error(new Logger.String[] { new Logger.String(outputContext, Color.Black, Logger.ErrorColor), new Logger.String($": {message}", Logger.ErrorColor, Color.Empty) }, exception);
                        break;
                    case LogTypes.Critical:
                        Logger.Critical(new Logger.String[] { new Logger.String(outputContext, Color.Black, Logger.CriticalColor), new Logger.String($": {message}", Logger.CriticalColor, Color.Empty) }, exception);
                        break;
                }
            };

            BaseBot.Callbacks.OnMessageReceieved = (message) =>
            {
                // The config flag is read again for each message, so a change to it takes effect
                // without reinstalling the bot.
                if (AppConfigs.Instance.PrintMessages)
                {
                    Logger.Message($"{message.Author.Username}/{message.Author.Id}: {message.Content} (in channel {message.Channel.Name}/{message.Channel.Id})");
                }
            };

            BaseBot.Callbacks.OnDMReceieved = (message) =>
            {
                if (AppConfigs.Instance.PrintDirectMessages)
                {
                    Logger.DirectMessage($"{message.Author.Username}/{message.Author.Id}: {message.Content}");
                }
            };

            BaseBot.Callbacks.OnCommandReceieved = (message) =>
            {
                // Drops the first character, the command prefix: "!help me" becomes "help me" and
                // is looked up as "help". Empty content would make Substring throw.
                var command = message.Content.Substring(1);
                var cmd = ConsoleHandler.CommandHandler.BotAllCommands.Find(x => x.FullName == command.Split(' ')[0] || x.Subname == command.Split(' ')[0]);

                // cmd is looked up with the same list and matching rule that IsCommandValid uses.
                // Once this check passes, cmd is therefore non-null and its Priority can be read
                // below.
                if (!IsCommandValid(ConsoleHandler.CommandHandler.BotAllCommands, command, out string error))
                {
                    Logger.Error($"{message.Author.Username} failed to execute command \"{command}\": {error}");
                    return;
                }

                Logger.Command($"{message.Author.Username}/{message.Author.Id} as {cmd.Priority.ToString()}: {command}");
                ConsoleHandler.Run(command, ConsoleHandler.CommandHandler.BotAllCommands);
            };
        }

        /// <summary>
        /// Both lists are cleared first, so installing again does not duplicate entries. Every type
        /// in the assembly of Global.Bot, and then in each mod's assembly, is passed to InstallType
        /// together with its FactoryAttribute, or null when the type has none.
        /// </summary>
        private static void InstallCommands(BaseBotInternal BaseBot)
        {
            ConsoleHandler.CommandHandler.BotCommands.Clear();
            ConsoleHandler.CommandHandler.ModCommands.Clear();

            Logger.Info($"Installing Bot commands...");
            foreach (var type in Global.Bot.GetType().Assembly.GetTypes())
            {
                var attributes = type.GetCustomAttributes(typeof(FactoryAttribute), true);
                FactoryAttribute attribute = (attributes.Length == 0) ? null : attributes[0] as FactoryAttribute;

                ConsoleHandler.CommandHandler.InstallType(attribute, type, ConsoleHandler.CommandHandler.BotCommands);
            }

            Logger.Info($"Installing Mod commands...");
            foreach (var mod in Global.Mods)
            {
                foreach (var type in mod.GetType().Assembly.GetTypes())
                {
                    var attributes = type.GetCustomAttributes(typeof(FactoryAttribute), true);
                    FactoryAttribute attribute = (attributes.Length == 0) ? null : attributes[0] as FactoryAttribute;

                    ConsoleHandler.CommandHandler.InstallType(attribute, type, ConsoleHandler.CommandHandler.ModCommands);
                }
            }

            Logger.Info($"Installing default commands...");
            foreach (var mod in Global.Mods)
            {
                // Writes the current Enabled value back through the setter found by reflection.
                // The same PropertyInfo is stored on the command below as its Property.
                var prop = mod.GetType().GetProperty("Enabled");
                prop.SetValue(mod, mod.Enabled);

                // The command group is the mod ID with spaces and hyphens removed, lowercased,
                // plus "mod". For example, "Auto Role" gives "autorolemod enabled". It is an
                // Admin-priority property command whose action passes the console text to ToBool,
                // with the current Enabled value as its argument.
                ConsoleHandler.CommandHandler.InstallCommand(ConsoleHandler.CommandHandler.ModCommands, new Command(mod.Informations.ID.Replace(" ", "").Replace("-", "").ToLower() + "mod", "enabled", null,
                    () =>
                    {
                        mod.Enabled = Program.ConsoleHandler.Text.ToBool(mod.Enabled);
                    })
                {
                    Execution = Command.Executions.Anytime,
                    Priority = Command.Priorities.Admin,
                    Type = Command.Types.Property,
                    Value = mod,
                    Property = prop,
                    CommandType = prop.PropertyType,
                    Help = $"It enables or disables {mod.Informations.ToStringSimple()} mod.",
                });

                ConsoleHandler.CommandHandler.InstallCommand(ConsoleHandler.CommandHandler.ModCommands, new Command(mod.Informations.ID.Replace(" ", "").Replace("-", "").ToLower() + "mod", "info", null,
                    () =>
                    {
                        // The null-conditional operators print an empty name when the developer or
                        // contact user is not resolved; the numeric IDs are still shown.
                        var result = mod.Embed(
                            $"**Name**: {mod.Informations.Name}\n" +
                            $"**Version**: {mod.Informations.Version}\n" +
                            $"**Developer**: {mod.DeveloperUser?.Username} ({mod.Contact.DeveloperUserID})\n" +
                            $"**Contact**: {mod.ContactUser?.Username} ({mod.Contact.ContactUserID}) or via email at {mod.Contact.Email}\n" +
                            $"**Description**: {mod.Informations.Description}\n\n" +
                            $"**How to use**: {mod.HowToUse}",
                            Discord.Color.Orange, null, null);

                        BaseLibrary.Reply("", result);
                    })
                {
                    Execution = Command.Executions.Anytime,
                    Priority = Command.Priorities.Normal,
                    Type = Command.Types.Function,
                    Help = $"Prints few basic informations about {mod.Informations.ToStringSimple()} mod.",
                });
            }
        }

        /// <summary>
        /// Matches only the first space-separated word, against either FullName or Subname. With a
        /// bot running, it checks Priority and then rejects LoggedOut commands. With no bot,
        /// Priority is ignored and only LoggedIn commands are rejected. In the no-bot case, a
        /// Disabled command therefore passes.
        /// </summary>
        private static bool IsCommandValid(List<Command> list, string command, out string reason)
        {
            command = command.Split(' ')[0];

            var cmd = list.Find(x => x.FullName == command || x.Subname == command);
            if (cmd == null)
            {
                reason = "Command does not exist.";
                return false;
            }

            if (RuntimeBot != null)
            {
                switch (cmd.Priority)
                {
                    case Command.Priorities.Disabled:
                        reason = "This command is disabled.";
                        return false;

                    case Command.Priorities.Admin:
                        // A null Context is treated as a console call and is accepted at once, so
                        // it also skips the LoggedOut check below.
                        if (RuntimeBot.Connection.Context == null)
                        {
                            reason = null;
                            return true;
                        }

                        if (RuntimeBot.Connection.Context.Guild != null)
                        {
                            // In a guild, the caller is accepted if any of their roles grants
                            // Administrator. An accepted caller then falls through to the
                            // LoggedOut check.
                            var roles = (RuntimeBot.Connection.Context.User as SocketGuildUser).Roles.ToList();
                            var isAdmin = roles.Exists(x => x.Permissions.ToList().Any(y => y == GuildPermission.Administrator));

                            if (!isAdmin)
                            {
                                reason = "Only admins are able to run this command.";
                                return false;
                            }
                        }
                        else
                        {
                            // Outside a guild, for example in a direct message, only the bot's
                            // developer user ID passes, and it returns before the LoggedOut check.
                            if (RuntimeBot?.Connection?.Context?.User?.Id != RuntimeBot.Contact.DeveloperUserID)
                            {
                                reason = "Only the developer of this bot is allowed to run this command.";
                                return false;
                            }

                            reason = null;
                            return true;
                        }
                        break;

                    case Command.Priorities.Developer:
                        if (RuntimeBot.Connection.Context == null)
                        {
                            reason = null;
                            return true;
                        }

                        // For Developer commands the caller's ID must equal DeveloperUserID. A
                        // match breaks out of the switch and still faces the LoggedOut check.
                        if (RuntimeBot?.Connection?.Context?.User?.Id != RuntimeBot.Contact.DeveloperUserID)
                        {
                            reason = "Only the developer of this bot is allowed to run this command.";
                            return false;
                        }
                        break;
                }

                if (cmd.Execution == Command.Executions.LoggedOut)
                {
                    reason = "The bot needs to be logged out in order to execute this command.";
                    return false;
                }

                reason = null;
                return true;
            }

            // Without a running bot, only commands that need a logged-in bot are rejected. For
            // example, a LoggedOut or Anytime command passes here.
            switch (cmd.Execution)
            {
                case Command.Executions.LoggedIn:
                    reason = "A bot needs to be active and logged in to execute this command.";
                    return false;
            }

            reason = null;
            return true;
        }
    }
}
