// Stand-in: a small working replacement of the Humanlights.Extensions helper library, which no
// registry serves here. Only the members the launchers call, written from their calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Humanlights.Extensions
{
    public static class StringEx
    {
        public static string Plural(this int count, string singular, string plural)
        {
            return count == 1 ? singular : plural;
        }

        /// <summary>
        /// Cuts text longer than length and appends suffix; with suffixInLength the suffix counts
        /// towards length.
        /// </summary>
        public static string Truncate(this string text, int length, string suffix = "", bool suffixInLength = false)
        {
            if (text.Length <= length)
            {
                return text;
            }
            return text.Substring(0, suffixInLength ? length - suffix.Length : length) + suffix;
        }

        public static bool ToBool(this string text, bool fallback = false)
        {
            return bool.TryParse(text?.Trim(), out bool value) ? value : fallback;
        }
    }

    public static class StringArrayEx
    {
        /// <summary>
        /// Joins the items with separator, and the last two with lastSeparator.
        /// </summary>
        public static string ToString(this string[] array, string separator = " ", string lastSeparator = " ")
        {
            if (array.Length < 2)
            {
                return string.Join(separator, array);
            }
            return string.Join(separator, array, 0, array.Length - 1) + lastSeparator + array[array.Length - 1];
        }
    }

    /// <summary>
    /// A text table: the first row holds the column names.
    /// </summary>
    public class TableEx
    {
        public enum FormatTypes { Default, None }

        private readonly List<string[]> rows = new List<string[]>();

        public TableEx(params string[] columns)
        {
            rows.Add(columns);
        }

        public void AddRow(params object[] values)
        {
            rows.Add(values.Select(x => "" + x).ToArray());
        }

        /// <summary>
        /// Default draws borders and a line under the header; None pads the columns only.
        /// </summary>
        public string Write(FormatTypes format = FormatTypes.Default)
        {
            int[] widths = rows[0].Select((x, i) => rows.Max(row => row[i].Length)).ToArray();
            string border = format == FormatTypes.None ? " " : "|";
            string line = format == FormatTypes.None ? "" : "+" + string.Join("+", widths.Select(x => new string('-', x + 2))) + "+\n";
            StringBuilder builder = new StringBuilder(line);
            foreach (string[] row in rows)
            {
                builder.Append(border + string.Join(border, row.Select((x, i) => " " + x.PadRight(widths[i]) + " ")) + border + "\n");
                builder.Append(row == rows[0] ? line : "");
            }
            return builder.Append(line).ToString();
        }
    }
}

namespace Humanlights.Extensions.OsEx
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }
    }

    public static class Folder
    {
        /// <summary>
        /// A folder that does not exist holds no files.
        /// </summary>
        public static string[] GetFilesWithExtension(this string folder, string extension, SearchOption searchOption)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*." + extension, searchOption) : new string[0];
        }
    }
}
