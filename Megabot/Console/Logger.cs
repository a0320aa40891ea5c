/*
 * Formats log entries as coloured console lines and keeps a transient "Loading..." line from
 * mixing with them. Each write takes the same lock, first ends any pending loading line, then
 * writes time, kind and text pieces through ConsoleEx. ConsoleEx emits 24-bit ANSI colour codes,
 * or plain text when output is redirected. Helpers.ClearLine separately erases the line the user
 * just typed.
 */
using System;
using System.Drawing;
using Megabot.Console.Extensions;

namespace Megabot.Console
{
    /// <summary>
    /// Writes one line a log entry: time, kind and the coloured pieces of text. Lines from the
    /// Discord client's threads and the console's do not mix.
    /// </summary>
    public static class Logger
    {
        public class String
        {
            /// <summary>
            /// With Color.Empty for both, the piece takes its entry kind's colour and no
            /// background.
            /// </summary>
            public String(string text) : this(text, Color.Empty, Color.Empty)
            {
            }

            public String(string text, Color foreground, Color background)
            {
                Text = text;
                Foreground = foreground;
                Background = background;
            }

            public string Text { get; }
            public Color Foreground { get; }
            public Color Background { get; }
        }

        /// <summary>
        /// These are public and writable, so a launcher can recolour an entry kind for all later
        /// entries.
        /// </summary>
        public static Color InfoColor = Color.LightGray;
        public static Color WarnColor = Color.Gold;
        public static Color ErrorColor = Color.OrangeRed;
        public static Color CriticalColor = Color.Red;
        private static readonly Color CommandColor = Color.DeepSkyBlue;
        private static readonly Color MessageColor = Color.LightGreen;

        /// <summary>
        /// Loading, ClearLine and Write all share this lock; C# locks are re-entrant, so Write and
        /// Loading can call ClearLine while holding it.
        /// </summary>
        private static readonly object Lock = new object();
        /// <summary>
        /// True while a "Loading..." text without a newline is on screen.
        /// </summary>
        private static bool loading;

        public static void Info(string text, Exception exception = null) => Info(new[] { new String(text) }, exception);
        public static void Info(String[] text, Exception exception = null) => Write("Info", InfoColor, text, exception);
        public static void Warn(string text, Exception exception = null) => Warn(new[] { new String(text) }, exception);
        public static void Warn(String[] text, Exception exception = null) => Write("Warn", WarnColor, text, exception);
        public static void Error(string text, Exception exception = null) => Error(new[] { new String(text) }, exception);
        public static void Error(String[] text, Exception exception = null) => Write("Error", ErrorColor, text, exception);
        public static void Critical(string text, Exception exception = null) => Critical(new[] { new String(text) }, exception);
        public static void Critical(String[] text, Exception exception = null) => Write("Critical", CriticalColor, text, exception);
        public static void Command(string text, Exception exception = null) => Command(new[] { new String(text) }, exception);
        public static void Command(String[] text, Exception exception = null) => Write("Command", CommandColor, text, exception);
        /// <summary>
        /// Message and DirectMessage accept only a single string and share one colour.
        /// </summary>
        public static void Message(string text, Exception exception = null) => Write("Message", MessageColor, new[] { new String(text) }, exception);
        public static void DirectMessage(string text, Exception exception = null) => Write("DM", MessageColor, new[] { new String(text) }, exception);

        /// <summary>
        /// Shows "Loading name..." on a line of its own that the next entry takes over; with clear
        /// the previous loading line goes first.
        /// </summary>
        public static void Loading(string name, bool clear)
        {
            lock (Lock)
            {
                if (clear)
                {
                    ClearLine();
                }
                System.Console.Write($"Loading {name}...");
                loading = true;
            }
        }

        /// <summary>
        /// Ends a pending loading line: erased on a terminal, closed when redirected.
        /// </summary>
        public static void ClearLine()
        {
            lock (Lock)
            {
                if (loading)
                {
                    // "\r\x1b[2K" returns to the start of the line and erases it, so the next
                    // entry writes in its place; redirected output cannot be erased, so the line
                    // is ended instead.
                    System.Console.Write(System.Console.IsOutputRedirected ? "\n" : "\r\x1b[2K");
                }
                // The flag is reset even when nothing was pending, so repeated calls write
                // nothing.
                loading = false;
            }
        }

        private static void Write(string kind, Color color, String[] text, Exception exception)
        {
            lock (Lock)
            {
                ClearLine();
                // The time is local, on a 24-hour clock to the second.
                ConsoleEx.Write($"[{DateTime.Now:HH:mm:ss}] ", Color.Gray, Color.Empty);
                ConsoleEx.Write($"[{kind}] ", color, Color.Empty);
                foreach (String piece in text)
                {
                    // A piece without its own foreground takes the kind's colour, so a Color.Empty
                    // piece in an Error entry prints OrangeRed.
                    ConsoleEx.Write(piece.Text, piece.Foreground.IsEmpty ? color : piece.Foreground, piece.Background);
                }
                // This ends the entry's line; an exception follows on the lines below as its
                // ToString text, with type, message and stack trace.
                System.Console.WriteLine(exception == null ? "" : Environment.NewLine + exception);
            }
        }
    }
}

namespace Megabot.Console.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// Erases the line just typed at the prompt, so the logged command stands in its place.
        /// </summary>
        public static void ClearLine()
        {
            if (!System.Console.IsInputRedirected && !System.Console.IsOutputRedirected)
            {
                // "\x1b[1A" moves up to the line left by the Enter key, and "\x1b[2K" erases it.
                System.Console.Write("\x1b[1A\x1b[2K");
            }
        }
    }
}

namespace Megabot.Console.Extensions
{
    public static class ConsoleEx
    {
        /// <summary>
        /// Writes text in RGB colours (Color.Empty keeps the terminal's); plain when redirected.
        /// </summary>
        public static void Write(string text, Color foreground, Color background)
        {
            if (System.Console.IsOutputRedirected)
            {
                System.Console.Write(text);
                return;
            }
            // Each write ends with "\x1b[0m", so its colours do not carry into the next piece.
            System.Console.Write(Escape(foreground, 38) + Escape(background, 48) + text + "\x1b[0m");
        }

        private static string Escape(Color color, int layer)
        {
            // Layer 38 sets the foreground and 48 the background; Color.Red gives
            // "\x1b[38;2;255;0;0m".
            return color.IsEmpty ? "" : $"\x1b[{layer};2;{color.R};{color.G};{color.B}m";
        }
    }
}
