using System;
using System.Threading.Tasks;
using Discord;
using Discord.Commands;
using Discord.Net;
using Discord.Net.Rest;
using Discord.WebSocket;
using Megabot.Base.Bot.Attributes;
using Megabot.Data;

namespace Megabot.Base
{
    /// <summary>
    /// Who made a plug-in and how to reach them; DeveloperUserID may run a bot's developer and
    /// admin commands in direct messages.
    /// </summary>
    public class Contact
    {
        public ulong DeveloperUserID { get; set; }
        public ulong ContactUserID { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// What a running bot tells the launcher.
    /// </summary>
    public class Callbacks
    {
        public Action OnClientReady;
        public Action OnClientDispose;
        public Action<LogTypes, LogContexts, string, Exception> OnLog;
        public Action<SocketMessage> OnMessageReceieved;
        public Action<SocketMessage> OnDMReceieved;
        public Action<SocketMessage> OnCommandReceieved;
    }

    /// <summary>
    /// The bot's Discord client; Context is the chat command being run, else null.
    /// </summary>
    public class Connection
    {
        public DiscordSocketClient Client { get; internal set; }
        public SocketCommandContext Context { get; internal set; }

        public string GetGame()
        {
            return Client.Activity?.Name;
        }

        public void SetGame(string game)
        {
            Client.SetGameAsync(game).Wait();
        }

        public UserStatus GetStatus()
        {
            return Client.Status;
        }

        public void SetStatus(UserStatus status)
        {
            Client.SetStatusAsync(status).Wait();
        }
    }

    /// <summary>
    /// Base of a bot plug-in. A message starting with Prefix is a command.
    /// </summary>
    public abstract class BaseBotInternal
    {
        public const char Prefix = '!';

        private bool stopping;

        public Informations Informations { get; private set; }
        public Contact Contact { get; protected set; } = new Contact();
        public Connection Connection { get; } = new Connection();
        public Callbacks Callbacks { get; } = new Callbacks();

        public void SetInformations(Informations informations)
        {
            Informations = informations;
        }

        /// <summary>
        /// Becomes Global.Bot and logs in with Global.Token in the background. The setting
        /// MEGABOT_DISCORD_HOST (host:port) points the gateway and REST at another server.
        /// </summary>
        public void Launch()
        {
            Global.Bot = this;
            stopping = false;
            DiscordSocketConfig config = new DiscordSocketConfig { GatewayIntents = GatewayIntents.Guilds | GatewayIntents.GuildMessages | GatewayIntents.DirectMessages | GatewayIntents.MessageContent };
            string host = Environment.GetEnvironmentVariable("MEGABOT_DISCORD_HOST");
            if (!string.IsNullOrEmpty(host))
            {
                config.GatewayHost = "ws://" + host;
                config.RestClientProvider = url => DefaultRestClientProvider.Create()($"http://{host}/api/v10/");
            }
            DiscordSocketClient client = Connection.Client = new DiscordSocketClient(config);
            client.Log += message =>
            {
                LogTypes type = message.Severity switch { LogSeverity.Critical => LogTypes.Critical, LogSeverity.Error => LogTypes.Error, LogSeverity.Warning => LogTypes.Warn, _ => LogTypes.Info };
                Callbacks.OnLog?.Invoke(type, LogContexts.Discord, $"{message.Source}: {message.Message ?? message.Exception?.Message}", message.Exception);
                return Task.CompletedTask;
            };
            client.Ready += () =>
            {
                Callbacks.OnClientReady?.Invoke();
                return Task.CompletedTask;
            };
            client.MessageReceived += message =>
            {
                Receive(message);
                return Task.CompletedTask;
            };
            // Discord.Net reconnects after other closes, but not after these two.
            client.Disconnected += exception =>
            {
                if (exception?.InnerException is WebSocketClosedException closed && (closed.CloseCode == 4006 || closed.CloseCode == 4014))
                {
                    Dispose();
                }
                return Task.CompletedTask;
            };
            Task.Run(async () =>
            {
                try
                {
                    await client.LoginAsync(TokenType.Bot, Global.Token);
                    await client.StartAsync();
                }
                catch (Exception exception)
                {
                    Callbacks.OnLog?.Invoke(LogTypes.Error, LogContexts.Discord, "Failed to log in: " + exception.Message, null);
                    Dispose();
                }
            });
        }

        /// <summary>
        /// Logs out and disposes the client; it raises no OnClientDispose.
        /// </summary>
        public void Shutdown()
        {
            stopping = true;
            if (Global.Bot == this)
            {
                Global.Bot = null;
            }
            Connection.Client.StopAsync().Wait();
            Connection.Client.LogoutAsync().Wait();
            Connection.Client.Dispose();
        }

        /// <summary>
        /// The client stopped by itself: tells the launcher, off the client's own thread.
        /// </summary>
        private void Dispose()
        {
            if (!stopping)
            {
                Task.Run(() => Callbacks.OnClientDispose?.Invoke());
            }
        }

        private void Receive(SocketMessage message)
        {
            if (message.Author.Id == Connection.Client.CurrentUser.Id)
            {
                return;
            }
            if (message.Content.Length > 0 && message.Content[0] == Prefix)
            {
                Connection.Context = new SocketCommandContext(Connection.Client, message as SocketUserMessage);
                try
                {
                    Callbacks.OnCommandReceieved?.Invoke(message);
                }
                finally
                {
                    Connection.Context = null;
                }
            }
            else if (message.Channel is IDMChannel)
            {
                Callbacks.OnDMReceieved?.Invoke(message);
            }
            else
            {
                Callbacks.OnMessageReceieved?.Invoke(message);
            }
        }
    }
}
