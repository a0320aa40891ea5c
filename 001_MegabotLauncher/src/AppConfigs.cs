/*
 * Stores two console-output switches as XML in config.dat beside the executable and keeps the
 * loaded copy in the static Instance, which the message callbacks read. Load must run before
 * anything reads Instance. It writes a default file when none exists, then deserializes it, and
 * replaces a file that fails to deserialize with defaults. ToString lists the instance properties
 * as a two-column table.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Humanlights.Extensions;

namespace Megabot.Launcher
{
    [Serializable]
    public class AppConfigs
    {
        // Constants

        public const string VERSION = "1.0";
        public const string DEVELOPER_NAME = "jdoe";
        public const string DEVELOPER_EMAIL = "jdoe@mail.example";


        // Instance

        public static AppConfigs Instance { get; private set; }


        // Static Fields

        public static string File
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory + "config.dat";
            }
        }


        // Methods

        public static void Save(AppConfigs configs)
        {
            // FileMode.Create truncates an existing file, so a shorter document leaves no old
            // bytes after it.
            using (var streamOut = System.IO.File.Open(File, FileMode.Create, FileAccess.ReadWrite))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfigs));
                serializer.Serialize(streamOut, configs);
                streamOut.Flush();
                streamOut.Close();
            }
        }

        public static AppConfigs Load()
        {
            if (!Humanlights.Extensions.OsEx.File.Exists(File))
            {
                Save(new AppConfigs());
            }

            try
            {
                using (var stream = System.IO.File.Open(File, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(AppConfigs));
                    Instance = (AppConfigs)serializer.Deserialize(stream);
                }
            }
            catch (InvalidOperationException)
            {
                // XmlSerializer reports malformed content as InvalidOperationException, so a
                // corrupt file is overwritten with defaults; other exceptions, such as I/O errors,
                // are not caught here.
                Instance = new AppConfigs();
                Save(Instance);
            }

            return Instance;
        }


        // Debug

        public override string ToString()
        {
            TableEx table = new TableEx("Config", "Value");

            // Static properties are filtered out so Instance and File are not listed; only the
            // instance settings appear.
            foreach (PropertyInfo propertyInfo in GetType().GetProperties().Where(x => !x.GetGetMethod().IsStatic))
            {
                table.AddRow(propertyInfo.Name, propertyInfo.GetValue(this));
            }

            return table.Write();
        }


        // Fields

        public bool PrintMessages { get; set; } = true;
        public bool PrintDirectMessages { get; set; } = true;
    }
}
