using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Megabot.Tests
{
    /// <summary>
    /// The bot commands of each launcher part, with the example bot logged in on the local stand-in
    /// for Discord (stubs/DiscordServer): lines typed into the stand-in are chat messages, and it
    /// prints what the bot sends.
    /// </summary>
    public class BotTests
    {
        private const string Token = "MTAwMA.GAbCdE.abcdefghijklmnopqrstuvwxyz0123456789ABCDEFGHIJKLMN";

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void BotReachesReadyIsNotStartedTwiceAndStops(string part)
        {
            using Running discord = StartDiscord(out string host);
            using Launcher launcher = StartBot(part, discord, host);
            launcher.Send("start examplebot");
            launcher.WaitFor("Failed to execute command \"start examplebot\": The bot needs to be logged out in order to execute this command.");
            launcher.Send("stop");
            launcher.WaitFor("Example Bot v1.0 (examplebot) has been closed and disposed.");
            discord.WaitFor("closed");
            launcher.Send("say hello");
            launcher.WaitFor("A bot needs to be active and logged in to execute this command.");
        }

        [Theory]
        [InlineData("001", true)]
        [InlineData("002", false)]
        public void StatusGameAndSayReachDiscord(string part, bool hasGame)
        {
            using Running discord = StartDiscord(out string host);
            using Launcher launcher = StartBot(part, discord, host);
            launcher.Send("status");
            launcher.WaitFor("discord.status: Online");
            launcher.Send("status Idle");
            discord.WaitFor("presence idle\n");
            if (hasGame)
            {
                launcher.Send("game chess");
                discord.WaitFor("presence idle chess\n");
                launcher.Send("game");
                launcher.WaitFor("discord.game: chess");
            }
            launcher.Send("say hello there");
            discord.WaitFor("message #general: hello there\n");
        }

        [Theory]
        [InlineData("001", "config")]
        [InlineData("002", "print")]
        public void MessagesAndDirectMessagesArePrintedPerSettings(string part, string library)
        {
            using Running discord = StartDiscord(out string host);
            using Launcher launcher = StartBot(part, discord, host);
            launcher.Send("say from the bot");
            discord.WaitFor("message #general: from the bot");
            discord.Send("bob: hi all");
            Assert.DoesNotContain("Megabot/1000", launcher.WaitFor("[Message] bob/2002: hi all (in channel general/200)"));
            discord.Send("dm bob: psst");
            launcher.WaitFor("[DM] bob/2002: psst");
            launcher.Send(library + ".messages false");
            launcher.Send(library + ".dms false");
            launcher.WaitFor(library + ".dms: False");
            discord.Send("bob: hidden");
            discord.Send("dm bob: hidden too");
            discord.Send("alice: !ping");
            // alice's !ping is sent last as a marker: by the time its line shows, both hidden
            // messages have come before it, so their absence shows that both settings took effect.
            Assert.DoesNotContain("hidden", launcher.WaitFor("alice/2001 as Normal: ping"));
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void ChatCommandsRunWithTheirPermissions(string part)
        {
            using Running discord = StartDiscord(out string host);
            using Launcher launcher = StartBot(part, discord, host);
            discord.Send("alice: !ping");
            discord.WaitFor("message #general: pong\n");
            discord.Send("bob: !examplemod.enabled false");
            // bob has no roles, while alice holds role 300, the Admin role that carries the
            // Administrator permission.
            launcher.WaitFor("bob failed to execute command \"examplemod.enabled false\": Only admins are able to run this command.");
            discord.Send("dm bob: !examplemod.enabled false");
            launcher.WaitFor("bob failed to execute command \"examplemod.enabled false\": Only the developer of this bot is allowed to run this command.");
            discord.Send("alice: !examplemod.enabled false");
            discord.WaitFor("message #general: examplemod.enabled: False\n");
            discord.Send("alice: !examplemod.info");
            discord.WaitFor("embed #general: **Name**: Example Mod\\n**Version**: 1.0\\n**Developer**: alice (2001)\\n**Contact**: bob (2002)");
            discord.Send("dm alice: !examplemod.enabled true");
            discord.WaitFor("message @alice: examplemod.enabled: True\n");
        }

        private static Running StartDiscord(out string host)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            host = "127.0.0.1:" + port;
            Running discord = new Running(Running.Build("stubs/DiscordServer", "DiscordServer"), port.ToString());
            discord.WaitFor("listening on " + host);
            return discord;
        }

        private static Launcher StartBot(string part, Running discord, string host)
        {
            Launcher launcher = new Launcher(part, "", host);
            launcher.Send("token " + Token);
            launcher.Send("start examplebot");
            discord.WaitFor("ready Megabot");
            launcher.WaitFor("Gateway: Ready");
            return launcher;
        }
    }
}
