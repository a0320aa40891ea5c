/*
 * Console toggles for printing incoming server messages and direct messages, each backed by a
 * field of the shared app configuration.
 */
using Megabot.Data.Console;

namespace Megabot.Launcher.Commands
{
    [Console.Factory]
    public class Print : BaseLibrary
    {
        [Console.Command(Help = "Prints messages receieved in Discord servers where the bot lives in.")]
        public static bool Messages
        {
            get => AppConfigs.Instance.PrintMessages;
            // Each assignment saves the whole configuration at once, so the choice persists
            // without a separate save step.
            set
            {
                AppConfigs.Instance.PrintMessages = value;
                AppConfigs.Save(AppConfigs.Instance);
            }
        }

        [Console.Command(Name = "dms", Help = "Prints direct messages from users.")]
        public static bool DirectMessages
        {
            get => AppConfigs.Instance.PrintDirectMessages;
            set
            {
                AppConfigs.Instance.PrintDirectMessages = value;
                AppConfigs.Save(AppConfigs.Instance);
            }
        }
    }
}
