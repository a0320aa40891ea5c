using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Megabot.Base;

namespace Megabot.Data
{
    public enum LogTypes { Info, Warn, Error, Critical }

    public enum LogContexts { Console, Discord, Process }

    public static class Global
    {
        public static string Token { get; set; }

        /// <summary>
        /// The bot that was launched last; null once it is shut down.
        /// </summary>
        public static BaseBotInternal Bot { get; set; }

        /// <summary>
        /// The mods that run beside the bot: every loaded one.
        /// </summary>
        public static List<BaseModInternal> Mods => LoadedMods;

        public static List<BaseBotInternal> LoadedBots { get; } = new List<BaseBotInternal>();
        public static List<BaseModInternal> LoadedMods { get; } = new List<BaseModInternal>();
        public static List<BaseAssembly> LoadedAssemblies { get; } = new List<BaseAssembly>();
    }

    public static class Defines
    {
        public static string RootFolder => AppDomain.CurrentDomain.BaseDirectory;
        public static string BotsFolder => RootFolder + "Bots";
        public static string ModsFolder => RootFolder + "Mods";
        public static string PluginsFolder => RootFolder + "Plugins";
    }

    public class BaseAssembly
    {
        public enum Types { None, Bot, Mod }

        public Assembly Assembly { get; set; }
        public string AssemblyPath { get; set; }
        public Types Type { get; set; }
    }
}

namespace Megabot.Data.Managers
{
    /// <summary>
    /// Runs an action on a background thread after a delay, once or again every delay.
    /// </summary>
    public class BackgroundActivity
    {
        private Action action;
        private float seconds;
        private bool repeat;

        public static BackgroundActivity Create(Action action, float seconds, bool repeat = false)
        {
            return new BackgroundActivity { action = action, seconds = seconds, repeat = repeat };
        }

        public void Run()
        {
            Task.Run(async () =>
            {
                do
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds));
                    action();
                }
                while (repeat);
            });
        }
    }
}
