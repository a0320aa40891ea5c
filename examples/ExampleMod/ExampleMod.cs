using Megabot.Base;
using Megabot.Base.Mod.Attributes;

namespace ExampleMod
{
    /// <summary>
    /// The smallest mod plug-in: the launcher gives it "examplemod.enabled" and "examplemod.info".
    /// </summary>
    [Informations("example", "Example Mod", "1.0", "Shows what a mod is.")]
    public class ExampleMod : BaseModInternal
    {
        public ExampleMod()
        {
            Contact = new Contact { DeveloperUserID = 2001, ContactUserID = 2002, Email = "developer@example.com" };
            HowToUse = "!examplemod.enabled true|false, !examplemod.info";
        }
    }
}
