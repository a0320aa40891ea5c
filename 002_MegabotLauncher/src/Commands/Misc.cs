/*
 * Adds a console command that redraws the launcher logo through the console image helper.
 */
using Megabot.Console;
using Megabot.Data.Console;

namespace Megabot.Launcher.Commands
{
    [Console.Factory]
    public class Misc : BaseLibrary
    {
        [Console.Command(Subname = "logo", Help = "Prints the logo once again.")]
        public static void Logo()
            => Extensions.ImageToConsoleEx.DrawLogo();
    }
}
