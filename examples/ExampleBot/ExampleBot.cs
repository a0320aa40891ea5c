using Megabot.Base;
using Megabot.Base.Bot.Attributes;
using Megabot.Console;
using Megabot.Data.Console;

namespace ExampleBot
{
    /// <summary>
    /// The smallest bot plug-in: put ExampleBot.dll in the launcher's plug-in folder, then
    /// "token ..." and "start examplebot".
    /// </summary>
    [Informations("examplebot", "Example Bot", "1.0", "Answers !ping.")]
    public class ExampleBot : BaseBotInternal
    {
        public ExampleBot()
        {
            Contact = new Contact { DeveloperUserID = 2001, ContactUserID = 2001, Email = "developer@example.com" };
        }
    }

    /// <summary>
    /// The bot's own commands: "example.ping" or "ping", also from chat as "!ping".
    /// </summary>
    [Factory]
    public class Example : BaseLibrary
    {
        [Command(Subname = "ping", Help = "Answers pong.")]
        public static string Ping()
        {
            return "pong";
        }
    }
}
