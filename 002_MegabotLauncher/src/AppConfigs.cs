using Humanlights.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using OsFile = Humanlights.Extensions.OsEx.File;

namespace Megabot.Launcher
{
    /// <summary>
    /// Configs of the application.
    /// </summary>
    [Serializable]
    public class AppConfigs
    {
        // **************************************************
        // *********************CONSTS***********************
        // **************************************************
        /// <summary>
        /// Versión of the application.
        /// </summary>
        public const string VERSION = "1.0";
        /// <summary>
        /// Developer name.
        /// </summary>
        public const string DEVELOPER_NAME = "jdoe";
        /// <summary>
        /// E-mail to report the bugs.
        /// </summary>
        public const string DEVELOPER_EMAIL = "jdoe@mail.example";
        /// <summary>
        /// Global instante of configurations
        /// </summary>
        public static AppConfigs Instance { get; private set; }

        // **************************************************
        // *********************STATICS**********************
        // **************************************************
        /// <summary>
        /// File for saving configs.
        /// </summary>
        public static string File { get => AppDomain.CurrentDomain.BaseDirectory + "config.dat"; }
        /// <summary>
        /// Save the configs to the disc file.
        /// </summary>
        public static void Save(AppConfigs configs)
        {
            // FileMode.Create truncates an existing file, so a shorter document never leaves stale
            // bytes from the previous one.
            using (FileStream fs = System.IO.File.Open(File, FileMode.Create, FileAccess.ReadWrite))
            {
                // XmlSerializer writes only public read/write properties, here PrintMessages and
                // PrintDirectMessages; the constants and the static members are not stored.
                new XmlSerializer(typeof(AppConfigs)).Serialize(fs, configs);
                fs.Flush();
                fs.Close();
            }
        }
        /// <summary>
        /// Load and deseriazile configs from disc file,
        /// and creates a Singleton instance.
        /// </summary>
        public static AppConfigs Load()
        {
            // A missing file is first written with the defaults, so the read below always has a
            // file to open and the first run leaves a config file on disk.
            if (!OsFile.Exists(File)) Save(new AppConfigs());

            using (FileStream fs = System.IO.File.Open(File, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    // XmlSerializer reports unreadable or malformed XML as
                    // InvalidOperationException; other failures, such as an I/O error, still
                    // propagate to the caller.
                    Instance = (AppConfigs)new XmlSerializer(typeof(AppConfigs)).Deserialize(fs);
                }
                catch (InvalidOperationException)
                {
                    // A damaged file falls back to the defaults in memory only; the file itself
                    // stays unchanged until Save is called.
                    Instance = new AppConfigs();
                }
                // Every successful call replaces the shared instance, so earlier references to
                // Instance keep the old values.
                return Instance;
            }
        }

        // **************************************************
        // *********************METHODS**********************
        // **************************************************

        /// <summary>
        /// Print the current configs.
        /// </summary>
        public override string ToString()
        {
            TableEx table = new TableEx("Config", "Value");
            // Only instance properties are listed, so the static Instance and File never appear as
            // rows; a property added later shows up here without further changes.
            PropertyInfo[] PropertyInfos = GetType().GetProperties().Where(x => !x.GetGetMethod().IsStatic).ToArray();

            foreach (PropertyInfo info in PropertyInfos) table.AddRow(info.Name, info.GetValue(this));

            return table.Write(TableEx.FormatTypes.None);
        }

        // **************************************************
        // *********************PROPERTIES*******************
        // **************************************************

        /// <summary>
        /// Print the messages received (from channels) to the console.
        /// </summary>
        public bool PrintMessages { get; set; } = true;
        /// <summary>
        /// Print the direct messages (DMs) received to the console.
        /// </summary>
        public bool PrintDirectMessages { get; set; } = true;
    }
}
