/*
 * Each test starts one launcher part, "001" or "002", with no Discord connection and sometimes
 * with startup arguments. It then types console commands and waits for the lines the launcher
 * prints. Both parts are held to the same output, except that their settings commands start with
 * config and print respectively.
 */
using System.IO;
using Xunit;

namespace Megabot.Tests
{
    /// <summary>
    /// The console commands of each launcher part, typed into it as it runs.
    /// </summary>
    public class ConsoleTests
    {
        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void StartsListsPluginsAndRunsStartupArguments(string part)
        {
            using Launcher launcher = new Launcher(part, "-token abc -animlist");
            launcher.WaitFor("MEGABOT v1.0");
            launcher.WaitFor("Machine Name: ");
            // The test expects this load failure line as part of a normal start.
            launcher.WaitFor("native.dll could have not been loaded: ");
            // Of the three assemblies found, one is a bot and one is a mod, and these are listed
            // on the next two lines.
            launcher.WaitFor("Found 3 assemblies of which there is 1 bot and 1 mod.");
            launcher.WaitFor("+ Example Bot v1.0 (examplebot)");
            launcher.WaitFor("+ Example Mod v1.0 (example)");
            launcher.WaitFor("Executing argument token abc.");
            launcher.WaitFor("discord.token: abc");
            launcher.WaitFor("Executing argument animlist.");
            launcher.WaitFor("spinner (4 frames, 10 speed)");
            launcher.Send("token");
            // Without an argument, token prints the value that the startup argument set.
            launcher.WaitFor("discord.token: abc");
        }

        [Theory]
        [InlineData("001", "config")]
        [InlineData("002", "print")]
        public void SettingsAreShownSetAndSaved(string part, string library)
        {
            using Launcher launcher = new Launcher(part);
            launcher.Send(library + ".messages");
            launcher.WaitFor(library + ".messages: True");
            launcher.Send(library + ".messages false");
            launcher.WaitFor(library + ".messages: False");
            launcher.Send(library + ".dms false");
            launcher.WaitFor(library + ".dms: False");
            // Setting a value is enough to write config.dat into the launcher's folder, since no
            // save command is typed; both settings are checked there under their XML element
            // names.
            string saved = File.ReadAllText(Path.Combine(launcher.Folder, "config.dat"));
            Assert.Contains("<PrintMessages>false</PrintMessages>", saved);
            Assert.Contains("<PrintDirectMessages>false</PrintDirectMessages>", saved);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void AnimationsAreListedAndPlayed(string part)
        {
            using Launcher launcher = new Launcher(part);
            launcher.Send("animlist");
            // Each animation is listed on its own line with its frame count and speed, and
            // countdown is marked as Reverse mode only.
            launcher.WaitFor("spinner (4 frames, 10 speed)\nprogress (6 frames, 8 speed)\ncountdown (3 frames, 10 speed, Reverse mode only)");
            launcher.Send("playanim spinner");
            launcher.WaitFor("\r|\r/\r-\r\\\n");
            launcher.Send("playrevanim spinner");
            // Each frame is written after a carriage return and a newline ends the run;
            // playrevanim plays the spinner's frames in reverse order.
            launcher.WaitFor("\r\\\r-\r/\r|\n");
            launcher.Send("playanim countdown");
            launcher.WaitFor("\r3\r2\r1\n");
            launcher.Send("playanim nothing");
            launcher.WaitFor("Animation \"nothing\" does not exist.");
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void LogoIsDrawnAgain(string part)
        {
            using Launcher launcher = new Launcher(part);
            launcher.WaitFor("MEGABOT v1.0");
            // The logo command is typed only after startup has printed its plugin summary.
            launcher.WaitFor("Found 3 assemblies");
            launcher.Send("logo");
            // The redrawn logo must contain the block character.
            Assert.Contains("█", launcher.WaitFor("MEGABOT v1.0"));
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void HelpListsCommandsAndQuitEnds(string part)
        {
            using Launcher launcher = new Launcher(part);
            launcher.Send("help");
            launcher.WaitFor("discord.token (token): Sets the token for the launcher.");
            launcher.WaitFor("app.quit (quit): Quits the launcher.");
            launcher.Send("quit");
            launcher.WaitFor("Quitting the console...");
            Assert.True(launcher.Process.WaitForExit(10000));
            // quit must end the process within ten seconds with exit code 0.
            Assert.Equal(0, launcher.Process.ExitCode);
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void RestartStartsTheLauncherAgain(string part)
        {
            using Launcher launcher = new Launcher(part, "-token again");
            launcher.WaitFor("Executing argument token again.");
            launcher.Send("restart");
            launcher.WaitFor("Quitting the console...");
            launcher.WaitFor("Machine Name: ");
            launcher.WaitFor("Executing argument token again.");
            // launcher.Process exits within ten seconds of restart, yet the next token command is
            // still answered with the value from the startup arguments, which restart runs again.
            Assert.True(launcher.Process.WaitForExit(10000));
            launcher.Send("token");
            launcher.WaitFor("discord.token: again");
            launcher.Send("quit");
            launcher.WaitFor("Quitting the console...");
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void UnknownAndRefusedCommandsAreLoggedAndTheLoopGoesOn(string part)
        {
            using Launcher launcher = new Launcher(part);
            launcher.Send("nothing here");
            launcher.WaitFor("Failed to execute command \"nothing here\": Command does not exist.");
            launcher.Send("say hello");
            launcher.WaitFor("Failed to execute command \"say hello\": A bot needs to be active and logged in to execute this command.");
            launcher.Send("status Sleeping");
            // Sleeping is not accepted as a status, and only the failure prefix is matched.
            launcher.WaitFor("Failed to execute command \"status Sleeping\"");
            launcher.Send("token");
            // With no token set, token prints the setting's name with an empty value.
            launcher.WaitFor("discord.token: ");
        }

        [Theory]
        [InlineData("001")]
        [InlineData("002")]
        public void StartIsRefusedWithoutTokenOrWithAnUnknownBot(string part)
        {
            using Launcher launcher = new Launcher(part);
            launcher.Send("start examplebot");
            launcher.WaitFor("No token is set. Please set it in order to can start a Bot up.");
            launcher.Send("token abc");
            launcher.Send("start nobot");
            launcher.WaitFor("The bot with id \"nobot\" does not exist or is not loaded.");
        }
    }
}
