/*
 * Carries a plug-in's identity as a class attribute. One abstract base holds the four strings. Two
 * same-named subclasses in separate namespaces mark a class as a bot or as a mod, so a plug-in's
 * using directive decides which one [Informations] means.
 */
using System;

namespace Megabot.Base
{
    /// <summary>
    /// What a bot or mod plug-in tells of itself; its ID names it in commands.
    /// </summary>
    public abstract class BaseInformations : Attribute
    {
        protected BaseInformations(string id, string name, string version, string description)
        {
            ID = id;
            Name = name;
            Version = version;
            Description = description;
        }

        public string ID { get; }
        public string Name { get; }
        public string Version { get; }
        public string Description { get; }

        public override string ToString()
        {
            // For id "examplebot", name "Example Bot" and version "1.0", this gives "Example Bot
            // v1.0 (examplebot)".
            return $"{Name} v{Version} ({ID})";
        }

        public string ToStringSimple()
        {
            return Name;
        }
    }
}

namespace Megabot.Base.Bot.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class Informations : BaseInformations
    {
        public Informations(string id, string name, string version, string description) : base(id, name, version, description)
        {
        }
    }
}

namespace Megabot.Base.Mod.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class Informations : BaseInformations
    {
        public Informations(string id, string name, string version, string description) : base(id, name, version, description)
        {
        }
    }
}
