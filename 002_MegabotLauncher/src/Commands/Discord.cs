/*
 * Exposes console commands that drive the bot: sending text, reading or changing its Discord
 * status, setting the launch token, and starting or stopping a bot through Program. Each command's
 * Execution setting ties it to the logged-in or logged-out state.
 */
using Discord;
using Megabot.Console;
using Megabot.Console.Components;
using Megabot.Data.Console;
using System;

namespace Megabot.Launcher.Commands
{
    [Console.Factory]
    public class Discord : BaseLibrary
    {
        [Console.Command(Subname = "say", Help = "It will send a message to the main channel of the Bot.", Execution = Command.Executions.LoggedIn)]
        public static void Say()
            => Reply(CommandLibrary.Text);

        [Console.Command(Subname = "status", Help = "Bot's user status.", Execution = Command.Executions.LoggedIn)]
        public static string Status
        {
            // Yields null when there is no bot or no connection.
            get => GlobalBot?.Connection?.GetStatus().ToString();
            // The parse runs only when a connection exists; text that names no UserStatus member
            // makes Enum.Parse throw.
            set => GlobalBot?.Connection?.SetStatus((UserStatus)Enum.Parse(typeof(UserStatus), value));
        }

        [Console.Command(Subname = "token", Help = "Sets the token for the launcher. Any launched bot will use this token", Execution = Command.Executions.LoggedOut)]
        public static string Token
        {
            get => Data.Global.Token;
            set => Data.Global.Token = value;
        }

        [Console.Command(Subname = "start", Help = "Starts up a new bot that has been loaded at runtime from file.", Execution = Command.Executions.LoggedOut)]
        public static void Launch()
            => Program.InstallBot(CommandLibrary.Text, Program.Arguments);

        [Console.Command(Subname = "stop", Help = "Stops the bot that's currently running.", Execution = Command.Executions.LoggedIn)]
        public static void Stop()
            => Program.UninstallBot();
    }
}
