/*
 * Declares an empty command factory class that registers no commands of its own.
 */
using Megabot.Console;
using Megabot.Console.Components;
using Megabot.Console.Extensions;
using Megabot.Data.Console;

namespace Megabot.Launcher.Commands
{
    [Console.Factory]
    public class General : BaseLibrary
    {
    }
}
