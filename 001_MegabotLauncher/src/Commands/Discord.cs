/*
 * Console commands for the launcher are declared as static members of classes marked with
 * Console.Factory, and each member carries a Command attribute with its name, help text and, for
 * some, the login state it requires. Properties serve as readable and settable commands, while
 * methods act on the text in CommandLibrary.Text. Config properties write through to
 * AppConfigs.Instance, Discord commands go through GlobalBot.Connection or Program, and Animator
 * and Misc hand off to console drawing code.
 */
using System.Linq;
using Discord;
using Humanlights.Extensions;
using Megabot.Console;
using Megabot.Console.Components;
using Megabot.Data;
using Megabot.Data.Console;
using Megabot.Launcher.Extensions;
using Colorful;

namespace Megabot.Launcher.Commands
{
	[Console.Factory]
	public class Config : BaseLibrary
	{	
		[Command(Help = "Prints messages receieved in Discord servers where the bot lives in.")]
		public static bool Messages
		{
			get
			{
				return AppConfigs.Instance.PrintMessages;
			}
			set
			{
				AppConfigs.Instance.PrintMessages = value;
				// The whole config is saved on every set, so the change outlives a restart without
				// a separate save command.
				AppConfigs.Save(AppConfigs.Instance);
			}
		}
		[Command(Name = "dms", Help = "Prints direct messages from users.")]
		public static bool DirectMessages
		{
			get
			{
				return AppConfigs.Instance.PrintDirectMessages;
			}
			set
			{
				AppConfigs.Instance.PrintDirectMessages = value;
				AppConfigs.Save(AppConfigs.Instance);
			}
		}
	}

	[Console.Factory]
	public class Animator : BaseLibrary
	{
		/// <summary>
		/// These constants are passed unchanged to every PlayAnimation call below, except that
		/// PlayReverse replaces the mode.
		/// </summary>
		public const bool Debug = false;
		public const int Time = 10;
		public const Console.Animator.Animation.PlayModes PlayMode = Console.Animator.Animation.PlayModes.Normal;

		[Command(Subname = "playanim", Help = "Plays an animation at high framerate.")]
		public static void Play()
		{
			Megabot.Console.Animator.PlayAnimation(CommandLibrary.Text, Time, PlayMode, Debug);
		}
		[Command(Subname = "playrevanim", Help = "Shows a simulated animation at high framerate.")]
		public static void PlayReverse()
		{
			Megabot.Console.Animator.PlayAnimation(CommandLibrary.Text, Time, Console.Animator.Animation.PlayModes.Reverse, Debug);
		}
		[Command(Subname = "animlist", Help = "Shows a simulated animation at high framerate.")]
		public static string List()
		{
			// Each animation becomes one line, such as "intro (12 frames, 2 speed, Reverse mode
			// only)", where the suffix appears only when ForcePlayMode has a value, and the lines
			// are joined by the ToString extension with newline arguments.
			return (Console.Animator.Animations.Select(x => $"{x.ID} ({x.Frames.Length} frames, {x.Speed} speed{(x.ForcePlayMode.HasValue ? ", " + x.ForcePlayMode.Value + " mode only" : "")})").ToArray()).ToString("\n", "\n");
		}
	}

	[Console.Factory]
	public class Misc : BaseLibrary
	{
		[Command(Subname = "logo", Help = "Prints the logo once again.")]
		public static void Logo()
		{
			ImageToConsoleEx.DrawLogo();
		}
	}

	[Console.Factory]
	public class Discord : BaseLibrary
	{
		[Command(Subname = "say", Help = "It will send a message to the main channel of the Bot.", Execution = Command.Executions.LoggedIn)]
		public static void Say()
		{
			// The text after the command is sent as is through the inherited Reply.
			Reply(CommandLibrary.Text);
		}
		[Command(Subname = "game", Help = "Game name displayed under the bot's user profile.", Execution = Command.Executions.LoggedIn)]
		public static string Game
		{
			get
			{
				return GlobalBot.Connection.GetGame();
			}
			set
			{
				GlobalBot.Connection.SetGame(value);
			}
		}
		[Command(Subname = "status", Help = "Bot's user status.", Execution = Command.Executions.LoggedIn)]
		public static string Status
		{
			get
			{
				return GlobalBot.Connection.GetStatus().ToString();
			}
			set
			{
				// Enum.Parse is case-sensitive and throws ArgumentException on a name it does not
				// know, so "Online" parses but "online" does not.
				GlobalBot.Connection.SetStatus((UserStatus)System.Enum.Parse(typeof(UserStatus), value));
			}
		}
		[Command(Subname = "token", Help = "Sets the token for the launcher. Any launched bot will use this token", Execution = Command.Executions.LoggedOut)]
		public static string Token
		{
			get
			{
				return Data.Global.Token;
			}
			set
			{
				// Unlike the Config settings, the token is only held in Data.Global here and is
				// not saved through AppConfigs.
				Data.Global.Token = value;
			}
		}
		[Command(Subname = "start", Help = "Starts up a new bot that has been loaded at runtime from file.", Execution = Command.Executions.LoggedOut)]
		public static void Launch()
		{
			// CommandLibrary.Text is passed as the bot to install, together with the launcher's
			// own startup arguments.
			Program.InstallBot(CommandLibrary.Text, Program.Arguments);
		}
		[Command(Subname = "stop", Help = "Stops the bot that's currently running.", Execution = Command.Executions.LoggedIn)]
		public static void Stop()
		{
			Program.UninstallBot();
		}
	}

	[Console.Factory]
	public class General : BaseLibrary
	{
	}
}
