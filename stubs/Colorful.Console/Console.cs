// Stand-in: a small working replacement of the Colorful.Console library, which no registry
// serves here. Only what the launchers call: a line written in an RGB colour (plain text when
// the output is redirected).
using System.Drawing;

namespace Colorful
{
    public static class Console
    {
        public static void WriteLine()
        {
            System.Console.WriteLine();
        }

        public static void WriteLine(string text, Color color)
        {
            System.Console.WriteLine(System.Console.IsOutputRedirected ? text : $"\x1b[38;2;{color.R};{color.G};{color.B}m{text}\x1b[0m");
        }
    }
}
