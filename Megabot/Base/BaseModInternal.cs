using Discord;
using Discord.WebSocket;
using Megabot.Base.Mod.Attributes;
using Megabot.Data;

namespace Megabot.Base
{
    /// <summary>
    /// Base of a mod plug-in: commands of its [Factory] classes that run beside the bot.
    /// </summary>
    public abstract class BaseModInternal
    {
        public virtual bool Enabled { get; set; } = true;
        public Informations Informations { get; private set; }
        public Contact Contact { get; protected set; } = new Contact();
        public string HowToUse { get; protected set; }

        /// <summary>
        /// The developer and contact as the running bot sees them; null without one.
        /// </summary>
        public SocketUser DeveloperUser => Global.Bot?.Connection.Client?.GetUser(Contact.DeveloperUserID);
        public SocketUser ContactUser => Global.Bot?.Connection.Client?.GetUser(Contact.ContactUserID);

        public void SetInformations(Informations informations)
        {
            Informations = informations;
        }

        /// <summary>
        /// An embed titled with the mod's name unless title is given.
        /// </summary>
        public Embed Embed(string description, Color? color = null, string title = null, string footer = null)
        {
            return new EmbedBuilder
            {
                Title = title ?? Informations.Name,
                Description = description,
                Color = color,
                Footer = footer == null ? null : new EmbedFooterBuilder { Text = footer }
            }.Build();
        }
    }
}
