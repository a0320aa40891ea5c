using System.Linq;
using Discord;
using Megabot.Base;
using Megabot.Console;

namespace Megabot.Data.Console
{
    /// <summary>
    /// Base of the [Factory] classes: what their commands reach.
    /// </summary>
    public class BaseLibrary
    {
        public static BaseBotInternal GlobalBot => Global.Bot;

        /// <summary>
        /// Sends to the channel of the chat command being run; from the console, to the running
        /// bot's main channel (its first guild's default channel); with no such channel, prints.
        /// </summary>
        public static void Reply(string text, Embed embed = null)
        {
            IMessageChannel channel = GlobalBot?.Connection.Context?.Channel ?? GlobalBot?.Connection.Client.Guilds.FirstOrDefault()?.DefaultChannel;
            if (channel == null)
            {
                Logger.Info(text + (embed == null ? "" : "\n" + embed.Description));
                return;
            }
            channel.SendMessageAsync(text, embed: embed).Wait();
        }
    }

    public static class CommandLibrary
    {
        /// <summary>
        /// The text after the command word of the command being run.
        /// </summary>
        public static string Text { get; internal set; } = "";
    }
}
