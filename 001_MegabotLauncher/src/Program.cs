/*
 * Hosts a console that loads bot and mod DLLs, runs at most one bot at a time, and dispatches
 * commands typed at the console or sent through chat. Main loads the config, draws the title,
 * registers quit and restart handlers, installs the handler, then runs LoadAssemblies, LoadBots
 * and LoadMods in that order, because the last two filter what the first recorded. Startup
 * arguments then run as commands, and console lines are read until end of input. InstallBot wires
 * the bot's callbacks, launches it, registers its commands and the mod commands, and stores it in
 * RuntimeBot, which UninstallBot clears. IsCommandValid gates every console and chat command on
 * priority and on whether RuntimeBot is set.
 */
using Megabot.Console;
using Megabot.Data;
using Humanlights.Extensions;
using Megabot.Base;
using Megabot.Base.Bot.Attributes;
using Megabot.Console.Components;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Megabot.Extensions;
using Megabot.Launcher.Extensions;
using Megabot.Console.Helpers;
using Megabot.Data.Console;
using Colorful;

namespace Megabot.Launcher
{
    public class Program
    {
        // Fields

        public static ConsoleHandler Handler { get; private set; } = new ConsoleHandler();
        /// <summary>
        /// Holds the single running bot, or null. It is set only at the end of InstallBot and
        /// cleared by UninstallBot, and IsCommandValid branches on it.
        /// </summary>
        public static BaseBotInternal RuntimeBot { get; private set; }
        /// <summary>
        /// Kept so the restart handler can start the new process with the same command line.
        /// </summary>
        public static string[] Arguments { get; private set; }


        // Initializer

        public static void DrawTitle()
        {
            ImageToConsoleEx.DrawLogo();

            Colorful.Console.WriteLine("Machine Name: " + Environment.MachineName, System.Drawing.Color.BurlyWood);
            Colorful.Console.WriteLine($"OS: {Environment.OSVersion}", System.Drawing.Color.BurlyWood);
            Colorful.Console.WriteLine("Welcome " + Environment.UserName + "!", System.Drawing.Color.BurlyWood);
            Colorful.Console.WriteLine();
        }

        private static void Main(string[] args)
        {
            // Must run before any message callback fires, because those callbacks dereference
            // AppConfigs.Instance.
            AppConfigs.Load();

            System.Console.Clear();

            DrawTitle();

            Arguments = args;

            // Quit and restart behavior is attached before any command can run, including the
            // startup arguments below.
            InstallConsoleCallbacks();
            Handler.Install();
            // LoadBots and LoadMods only read Global.LoadedAssemblies, so they depend on this call
            // running first.
            LoadAssemblies();
            LoadBots();
            LoadMods();

            // The console keeps running with no bots; commands that don't need a running bot still
            // work.
            if (Global.LoadedBots.Count == 0)
            {
                Logger.Info("Megabot didn't find any valid bots in the Bots folder.");
            }

            // Runs after loading so that startup commands can refer to the bots and mods already
            // found.
            ExecuteStartup(args);

            while (true)
            {
                string text = System.Console.ReadLine();
                if (text == null)
                {
                    // End of input quits, as the quit command does.
                    AppCallbacks.OnQuit?.Invoke();
                    return;
                }
                Helpers.ClearLine();

                // Invalid lines are logged and skipped; only lines that pass are echoed and run
                // against the console command list.
                if (!IsCommandValid(Handler.CommandHandler.ConsoleCommands, text, out string fail))
                {
                    Logger.Error("Failed to execute command \"" + text + "\": " + fail);
                    continue;
                }
                Logger.Command(text);
                Handler.Run(text, Handler.CommandHandler.ConsoleCommands);
            }
        }

        private static void ExecuteStartup(string[] args)
        {
            // The arguments are joined and split on every dash, so each dash starts a new command
            // and the words after it are that command's arguments. For args {"-install mybot",
            // "-quit"} the pieces are "install mybot" and "quit". A dash inside a value also
            // splits it.
            foreach (string arg in StringArrayEx.ToString(args).Split(new string[] { "-" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string argument = arg.Trim();
                Logger.Command(new Logger.String[]
                {
                        new Logger.String("Executing argument "),
                        new Logger.String(argument.Truncate(30, "..", true), System.Drawing.Color.DarkBlue, System.Drawing.Color.Gold),
                        new Logger.String(".")
                });
                Handler.Run(argument.Trim(), Handler.CommandHandler.ConsoleCommands);
            }
        }

        private static void InstallConsoleCallbacks()
        {
            // A running bot is uninstalled first so its shutdown happens before the exit. The exit
            // itself is scheduled as a background activity with a 2.5 delay value rather than
            // called at once.
            AppCallbacks.OnQuit += delegate ()
            {
                if (RuntimeBot != null)
                {
                    UninstallBot();
                }
                Logger.Info("Quitting the console...");
                Data.Managers.BackgroundActivity.Create(delegate ()
                {
                    Environment.Exit(0);
                }, 2.5f, false).Run();
            };
            // Restart runs the quit handlers, sleeps 2000 ms, then starts a new process of the
            // same executable with the saved arguments.
            AppCallbacks.OnRestart += delegate ()
            {
                AppCallbacks.OnQuit?.Invoke();
                Thread.Sleep(2000);
                new Process
                {
                    StartInfo =
                    {
                        FileName = Environment.ProcessPath,
                        Arguments = StringArrayEx.ToString(Arguments)
                    }
                }.Start();
            };
        }


        // Methods

        public static void LoadAssemblies()
        {
            Logger.Info("Collecting assemblies from Bots and Mods folders...");

            // Bot DLLs are collected before mod DLLs, and each folder is searched through all
            // subdirectories.
            List<string> list = new List<string>();

            list.AddRange(OsEx.Folder.GetFilesWithExtension(Defines.BotsFolder, "dll", SearchOption.AllDirectories));
            list.AddRange(OsEx.Folder.GetFilesWithExtension(Defines.ModsFolder, "dll", SearchOption.AllDirectories));

            int bots = 0;
            int mods = 0;

            for (int i = 0; i < list.Count; i++)
            {
                string text = list[i];

                // The second flag is false only for the first file.
                Logger.Loading(Path.GetFileName(text), i > 0);

                Assembly assembly;
                BaseAssembly.Types type = BaseAssembly.Types.None;

                try
                {
                    assembly = Assembly.LoadFrom(text);

                    // Bot types are checked before mod types. An assembly holding both is counted and
                    // loaded only as a bot, so its mod types are never instantiated. An assembly with
                    // neither keeps type None and is skipped by LoadBots and LoadMods.
                    if (assembly.GetTypes().Any((Type x) => x.IsTypeBaseType(typeof(BaseBotInternal))))
                    {
                        bots++;
                        type = BaseAssembly.Types.Bot;
                    }
                    else if (assembly.GetTypes().Any((Type x) => x.IsTypeBaseType(typeof(BaseModInternal))))
                    {
                        mods++;
                        type = BaseAssembly.Types.Mod;
                    }
                }
                catch (Exception ex)
                {
                    // A native library, or an assembly whose references are missing, is skipped.
                    Logger.Warn(Path.GetFileName(text) + " could have not been loaded: " + ex.Message);
                    continue;
                }

                // Every assembly that loaded is recorded, including those of type None; the later
                // loaders filter by Type.
                Global.LoadedAssemblies.Add(new BaseAssembly()
                {
                    Assembly = assembly,
                    AssemblyPath = Path.GetFullPath(text),
                    Type = type
                });
            }

            Logger.ClearLine();
            // list.Count counts every DLL found, including those that failed to load, so the
            // totals need not add up. With three files where one fails, one holds a bot and one
            // holds neither, this reports 3 assemblies, 1 bot and 0 mods.
            Logger.Info(new Logger.String[]
            {
                new Logger.String("Found "),
                new Logger.String(list.Count.ToString("n0") + " " + list.Count.Plural("assembly", "assemblies"), System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                new Logger.String(" of which there " + bots.Plural("is", "are") + " "),
                new Logger.String(bots.ToString("n0") + " " + bots.Plural("bot", "bots"), System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                new Logger.String(" and "),
                new Logger.String(mods.ToString("n0") + " " + mods.Plural("mod", "mods"), System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                new Logger.String(".")
            });
        }

        public static void LoadBots()
        {
            Logger.Info("Bots");

            // Only assemblies marked Bot are scanned, and within them only the types that pass
            // IsTypeBaseType against BaseBotInternal.
            Global.LoadedAssemblies.Where((BaseAssembly x) => x.Type == BaseAssembly.Types.Bot).ToList().ForEach(delegate (BaseAssembly x)
            {
                x.Assembly.GetTypes().Where((Type type) => type.IsTypeBaseType(typeof(BaseBotInternal))).ToList().ForEach(delegate (Type t)
                {
                    // Types without an Informations attribute are skipped without a warning,
                    // unlike in LoadMods. Inherited attributes count, and only the first one is
                    // used.
                    object[] customAttributes = t.GetCustomAttributes(typeof(Informations), true);
                    if (customAttributes.Length != 0)
                    {
                        Informations informations = customAttributes[0] as Informations;
                        // A failure for one type, such as a missing public parameterless
                        // constructor, is logged and the remaining types still load.
                        try
                        {
                            BaseBotInternal baseBotInternal = Activator.CreateInstance(t) as BaseBotInternal;
                            baseBotInternal.SetInformations(informations);
                            Global.LoadedBots.Add(baseBotInternal);
                            Logger.Info(new Logger.String[]
                            {
                                new Logger.String("+ "),
                                new Logger.String("" + baseBotInternal.Informations, System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(new Logger.String[]
                            {
                                new Logger.String(t.FullName, System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                                new Logger.String(" could have not been installed: " + ex.ToString())
                            });
                        }
                    }
                });
            });
        }

        public static void LoadMods()
        {
            Logger.Info("Mods");

            Global.LoadedAssemblies.Where((BaseAssembly x) => x.Type == BaseAssembly.Types.Mod).ToList().ForEach(delegate (BaseAssembly x)
            {
                x.Assembly.GetTypes().Where((Type type) => type.IsTypeBaseType(typeof(BaseModInternal))).ToList().ForEach(delegate (Type t)
                {
                    object[] customAttributes = t.GetCustomAttributes(typeof(Megabot.Base.Mod.Attributes.Informations), true);
                    if (customAttributes.Length != 0)
                    {
                        Megabot.Base.Mod.Attributes.Informations informations = customAttributes[0] as Megabot.Base.Mod.Attributes.Informations;
                        // Unlike LoadBots, this instantiation is not wrapped in try/catch, so an
                        // exception from a mod constructor propagates out of LoadMods and Main.
                        BaseModInternal baseModInternal = Activator.CreateInstance(t) as BaseModInternal;
                        baseModInternal.SetInformations(informations);
                        Global.LoadedMods.Add(baseModInternal);
                        Logger.Info(new Logger.String[]
                        {
                            new Logger.String("+ "),
                            new Logger.String("" + baseModInternal.Informations, System.Drawing.Color.Black, System.Drawing.Color.YellowGreen),
                        });
                    }
                    else
                    {
                        Logger.Warn("Mod " + t.Name + " does not have Informations attribute.");
                    }
                });
            });
        }

        public static void InstallBot(string id, string[] args)
        {
            // Checks run in this order: token set, no bot already running, then bot lookup. Any
            // failure returns before anything is installed.
            if (string.IsNullOrEmpty(Global.Token))
            {
                Logger.Warn("No token is set. Please set it in order to can start a Bot up.");
                return;
            }

            if (RuntimeBot != null)
            {
                Logger.Warn(RuntimeBot.Informations + " is already running...");
                return;
            }

            // IDs are compared with exact, case-sensitive equality. If two loaded bots share an
            // ID, the first one loaded is used.
            BaseBotInternal baseBotInternal = Global.LoadedBots.Find((BaseBotInternal x) => x.Informations.ID == id);
            if (baseBotInternal == null)
            {
                Logger.Error("The bot with id \"" + id + "\" does not exist or is not loaded.");
                return;
            }

            // Callbacks are wired before Launch so events raised during startup reach the console.
            // Commands are installed after launch, and RuntimeBot is set last, so IsCommandValid
            // treats the bot as absent until then. If Launch throws, RuntimeBot stays null.
            InstallCallbacks(baseBotInternal, args);
            baseBotInternal.Launch();
            InstallCommands(baseBotInternal);
            RuntimeBot = baseBotInternal;
        }

        public static void UninstallBot()
        {
            if(RuntimeBot == null)
            {
                Logger.Warn("There is no bot running.");
                return;
            }
            RuntimeBot.Shutdown();
            Logger.Info(RuntimeBot.Informations + " has been closed and disposed.");
            // Only BotCommands is cleared here; ModCommands stays until the next InstallCommands
            // call clears it.
            Handler.CommandHandler.BotCommands.Clear();
            RuntimeBot = null;
        }


        // Callbacks

        private static void InstallCallbacks(BaseBotInternal BaseBot, string[] args)
        {
            if(BaseBot == null)
            {
                Logger.Critical("Failed to install bot callbacks.");
                return;
            }

            // args is captured from InstallBot. On ready, a warning is logged only when there are
            // none; otherwise nothing happens.
            BaseBot.Callbacks.OnClientReady = delegate ()
            {
                if (args.Length == 0)
                {
                    BaseBot.Callbacks.OnLog?.Invoke(LogTypes.Warn, LogContexts.Console, "No startup execution commands. Skipping...", null);
                }
            };

            // Disposal started from the bot side goes through the same teardown as the uninstall
            // path.
            BaseBot.Callbacks.OnClientDispose = delegate ()
            {
                UninstallBot();
            };

            BaseBot.Callbacks.OnLog = delegate (LogTypes logType, LogContexts logContext, string message, Exception exception)
            {
                // A context other than Console or Discord leaves the tag empty.
                string outputContext = "";
                switch (logContext)
                {
                    case LogContexts.Console:
                        outputContext = "@console";
                        break;
                    case LogContexts.Discord:
                        outputContext = "@discord";
                        break;
                }
                // Log types outside the four cases are dropped, and no branch prints the exception
                // argument.
                switch (logType)
                {
                    case LogTypes.Info:
                        Logger.Info(new Logger.String[]
                        {
                            new Logger.String(outputContext, System.Drawing.Color.Black, System.Drawing.Color.White),
                            new Logger.String(": " + message, Logger.InfoColor, System.Drawing.Color.Empty)
                        });
                        return;
                    case LogTypes.Warn:
                        Logger.Warn(new Logger.String[]
                        {
                            new Logger.String(outputContext, System.Drawing.Color.Black, Logger.WarnColor),
                            new Logger.String(": " + message, Logger.WarnColor, System.Drawing.Color.Empty)
                        });
                        return;
                    case LogTypes.Error:
                        Logger.Error(new Logger.String[]
                        {
                            new Logger.String(outputContext, System.Drawing.Color.Black, Logger.ErrorColor),
                            new Logger.String(": " + message, Logger.ErrorColor, System.Drawing.Color.Empty)
                        });
                        return;
                    case LogTypes.Critical:
                        Logger.Critical(new Logger.String[]
                        {
                            new Logger.String(outputContext, System.Drawing.Color.Black, Logger.CriticalColor),
                            new Logger.String(": " + message, Logger.CriticalColor, System.Drawing.Color.Empty)
                        });
                        return;
                    default:
                        return;
                }
            };

            BaseBot.Callbacks.OnMessageReceieved = delegate (Discord.WebSocket.SocketMessage message)
            {
                // Reads AppConfigs.Instance for each message, so it relies on AppConfigs.Load
                // having run.
                if (AppConfigs.Instance.PrintMessages)
                {
                    Logger.Message(string.Format("{0}/{1}: {2} (in channel {3}/{4})",
                        message.Author.Username,
                        message.Author.Id,
                        message.Content,
                        message.Channel.Name,
                        message.Channel.Id));
                }
            };

            BaseBot.Callbacks.OnDMReceieved = delegate (Discord.WebSocket.SocketMessage message)
            {
                if (AppConfigs.Instance.PrintDirectMessages)
                {
                    Logger.DirectMessage(string.Format("{0}/{1}: {2}",
                        message.Author.Username,
                        message.Author.Id,
                        message.Content));
                }
            };

            BaseBot.Callbacks.OnCommandReceieved = delegate (Discord.WebSocket.SocketMessage message)
            {
                // Drops the first character of the message. For "!ping now" the command is "ping
                // now" and its first word, "ping", is the lookup key. Empty content makes
                // Substring throw.
                string command = message.Content.Substring(1);
                Command cmd = Handler.CommandHandler.BotAllCommands.Find((Command x) => x.FullName == command.Split(' ')[0] || x.Subname == command.Split(' ')[0]);
                // The validity check finds a command by the same first-word match, so cmd is
                // non-null whenever execution gets past it.
                if (!IsCommandValid(Handler.CommandHandler.BotAllCommands, command, out string error))
                {
                    Logger.Error(message.Author.Username + " failed to execute command \"" + command + "\": " + error);
                    return;
                }
                Logger.Command(string.Format("{0}/{1} as {2}: {3}",
                        message.Author.Username,
                        message.Author.Id,
                        cmd.Priority.ToString(),
                        command));
                // Chat commands are looked up and run against BotAllCommands, not ConsoleCommands.
                Handler.Run(command, Handler.CommandHandler.BotAllCommands);
            };
        }

        private static void InstallCommands(BaseBotInternal BaseBot)
        {
            // Both lists are cleared so that installing a bot again does not register duplicates.
            Handler.CommandHandler.BotCommands.Clear();
            Handler.CommandHandler.ModCommands.Clear();

            Logger.Info("Installing Bot commands...");
            // Every type in Global.Bot's assembly is passed to InstallType, with a null attribute
            // when the type has no FactoryAttribute.
            foreach (Type type in Global.Bot.GetType().Assembly.GetTypes())
            {
                object[] customAttributes = type.GetCustomAttributes(typeof(FactoryAttribute), true);
                FactoryAttribute attribute = customAttributes.Length == 0 ? null : (customAttributes[0] as FactoryAttribute);
                Handler.CommandHandler.InstallType(attribute, type, Handler.CommandHandler.BotCommands);
            }

            Logger.Info("Installing Mod commands...");
            foreach (BaseModInternal mod in Global.Mods)
            {
                foreach (Type type in mod.GetType().Assembly.GetTypes())
                {
                    object[] customAttributes = type.GetCustomAttributes(typeof(FactoryAttribute), true);
                    FactoryAttribute attribute = customAttributes.Length == 0 ? null : (customAttributes[0] as FactoryAttribute);
                    Handler.CommandHandler.InstallType(attribute, type, Handler.CommandHandler.ModCommands);
                }
            }

            Logger.Info("Installing default commands...");
            foreach (BaseModInternal mod in Global.Mods)
            {
                PropertyInfo propertyInfo = mod.GetType().GetProperty("Enabled");
                propertyInfo.SetValue(mod, mod.Enabled);
                // The command name is the mod ID with spaces and dashes removed, lowercased, plus
                // "mod". For ID "Auto-Role Manager" this gives "autorolemanagermod" with the
                // subcommands "enabled" and "info". The Admin priority makes chat use subject to
                // the checks in IsCommandValid.
                Handler.CommandHandler.InstallCommand(Handler.CommandHandler.ModCommands, new Command(mod.Informations.ID.Replace(" ", "").Replace("-", "").ToLower() + "mod", "enabled", null, delegate
                {
                    mod.Enabled = Handler.Text.ToBool(mod.Enabled);
                })
                {
                    Execution = Command.Executions.Anytime,
                    Priority = Command.Priorities.Admin,
                    Type = Command.Types.Property,
                    Value = mod,
                    Property = propertyInfo,
                    CommandType = propertyInfo.PropertyType,
                    Help = "It enables or disables " + mod.Informations.ToStringSimple() + " mod."
                });
                Handler.CommandHandler.InstallCommand(Handler.CommandHandler.ModCommands, new Command(mod.Informations.ID.Replace(" ", "").Replace("-", "").ToLower() + "mod", "info", null, delegate
                {
                    // The usernames use null-conditional access, so a missing developer or contact
                    // user prints as blank.
                    BaseLibrary.Reply("", mod.Embed(string.Concat(
                        "**Name**: ",
                        mod.Informations.Name,
                        "\n**Version**: ",
                        mod.Informations.Version,
                        "\n",
                        string.Format("**Developer**: {0} ({1})\n", mod.DeveloperUser?.Username, mod.Contact.DeveloperUserID),
                        string.Format("**Contact**: {0} ({1}) or via email at {2}\n", mod.ContactUser?.Username, mod.Contact.ContactUserID, mod.Contact.Email),
                        "**Description**: ",
                        mod.Informations.Description,
                        "\n\n**How to use**: ",
                        mod.HowToUse), Discord.Color.Orange));
                })
                {
                    Execution = Command.Executions.Anytime,
                    Priority = Command.Priorities.Normal,
                    Type = Command.Types.Function,
                    Help = "Prints few basic informations about " + mod.Informations.ToStringSimple() + " mod."
                });
            }
        }

        private static bool IsCommandValid(List<Command> list, string command, out string reason)
        {
            // Only the first space-separated word is matched, against FullName or Subname, and the
            // first match wins.
            command = command.Split(' ')[0];
            Command cmd = list.Find((Command x) => x.FullName == command || x.Subname == command);
            if (cmd == null)
            {
                reason = "Command does not exist.";
                return false;
            }
            // With no bot running, priority is not checked; only LoggedIn commands are refused, in
            // the else branch.
            if (RuntimeBot != null)
            {
                switch (cmd.Priority)
                {
                    case Command.Priorities.Disabled:
                        reason = "This command is disabled.";
                        return false;
                    case Command.Priorities.Admin:
                        // With no Context, an Admin command is allowed at once, and this early
                        // return also skips the LoggedOut check below.
                        if (RuntimeBot.Connection.Context == null)
                        {
                            reason = null;
                            return true;
                        }
                        // A null Guild means the message came outside a guild; there only the user
                        // whose Id equals DeveloperUserID passes.
                        if (RuntimeBot.Connection.Context.Guild == null)
                        {
                            if (RuntimeBot?.Connection?.Context?.User?.Id != RuntimeBot.Contact.DeveloperUserID)
                            {
                                reason = "Only the developer of this bot is allowed to run this command.";
                                return false;
                            }
                            reason = null;
                            return true;
                        }
                        // In a guild, the user needs at least one role carrying the Administrator
                        // permission.
                        if (!(RuntimeBot.Connection.Context.User as Discord.WebSocket.SocketGuildUser).Roles.ToList().Exists(x => x.Permissions.ToList().Any(y => y == Discord.GuildPermission.Administrator)))
                        {
                            reason = "Only admins are able to run this command.";
                            return false;
                        }
                        // Passing the guild check falls through to the LoggedOut check instead of
                        // returning true.
                        break;
                    case Command.Priorities.Developer:
                        if (RuntimeBot.Connection.Context == null)
                        {
                            reason = null;
                            return true;
                        }
                        // Developer commands require the user Id to equal the bot's
                        // DeveloperUserID; with no Context, they are allowed above.
                        if (RuntimeBot?.Connection?.Context?.User?.Id != RuntimeBot.Contact.DeveloperUserID)
                        {
                            reason = "Only the developer of this bot is allowed to run this command.";
                            return false;
                        }
                        break;
                }

                // While a bot runs, LoggedOut commands are refused after the priority checks pass.
                if (cmd.Execution == Command.Executions.LoggedOut)
                {
                    reason = "The bot needs to be logged out in order to execute this command.";
                    return false;
                }
            }
            else if (cmd.Execution == Command.Executions.LoggedIn)
            {
                // With no bot running, commands that need a logged-in bot are refused; all other
                // commands pass.
                reason = "A bot needs to be active and logged in to execute this command.";
                return false;
            }
            reason = null;
            return true;
        }
    }
}
