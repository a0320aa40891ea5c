// Stand-in for Discord's REST API and gateway, used for local runs and tests: just what
// Discord.Net needs to log in, connect, receive and send messages and set presence.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Person = (string Id, string Name, string[] Roles);

namespace DiscordServer
{
    public static class Program
    {
        public const string BotName = "Megabot", GuildId = "100", General = "200";
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        public static readonly ConcurrentDictionary<Gateway, bool> Gateways = new ConcurrentDictionary<Gateway, bool>();
        private static readonly Person[] People = { ("2001", "alice", new[] { "300" }), ("2002", "bob", new string[0]) };
        private const string Joined = "2024-01-01T00:00:00+00:00";
        private static string port, botId = "1000";
        private static long lastId;
        private static CancellationToken stopping;

        public static async Task Main(string[] args)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            port = int.Parse(args[0]).ToString();
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            WebApplication app = builder.Build();
            stopping = app.Lifetime.ApplicationStopping;
            app.UseWebSockets();
            app.Run(Handle);
            await app.StartAsync();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            _ = Task.Run(ReadInput);
            await app.WaitForShutdownAsync();
        }

        private static async Task Handle(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                await new Gateway(await context.WebSockets.AcceptWebSocketAsync(), stopping).Run();
                return;
            }
            HttpRequest request = context.Request;
            if (request.Headers.Authorization.Count > 0)
            {
                // This stub accepts any Authorization header and only reads the bot's id from it,
                // where Discord answers an invalid token with 401 Unauthorized.
                SetBot(request.Headers.Authorization.ToString());
            }
            object result = request.Path.Value.StartsWith("/api/v10/") ? await Rest(request, request.Path.Value.Substring(9).Split('/')) : null;
            if (result == null)
            {
                Console.WriteLine("unhandled " + request.Method + " " + request.Path.Value);
                context.Response.StatusCode = 404;
                result = new { message = "404: Not Found", code = 0 };
            }
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(JsonSerializer.Serialize(result, Json));
        }

        private static async Task<object> Rest(HttpRequest request, string[] path)
        {
            string route = request.Method + " " + string.Join("/", path.Select((part, i) => i == 1 && path[0] == "channels" ? "*" : part));
            string id = path.Length > 1 ? path[1] : "";
            string to = id == General ? "#general" : People.Where(person => DmId(person) == id).Select(person => "@" + person.Name).FirstOrDefault();
            if (route == "GET users/@me")
            {
                return BotUser();
            }
            if (route == "GET oauth2/applications/@me" || route == "GET applications/@me")
            {
                return new { id = botId, name = BotName, description = "", bot_public = true, flags = 0, owner = User(People[0]) };
            }
            if (route == "POST users/@me/channels")
            {
                string user = (await Body(request)).GetProperty("recipient_id").ToString();
                return People.Where(person => person.Id == user).Select(person => new { id = DmId(person), type = 1, recipients = new[] { User(person) } }).FirstOrDefault();
            }
            // Here, any channel but #general or a listed person's DM channel gets the generic 404
            // with code 0, where Discord answers an unknown channel with 404 and code 10003.
            if (route != "POST channels/*/messages" || to == null)
            {
                return null;
            }
            JsonElement body = await Body(request);
            // This stub posts a message that has neither content nor embeds with empty content,
            // where Discord refuses such a message with code 50006.
            string content = body.TryGetProperty("content", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : "";
            Console.WriteLine("message " + to + ": " + OneLine(content));
            object embeds = new object[0];
            if (body.TryGetProperty("embeds", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            {
                embeds = list;
                foreach (JsonElement embed in list.EnumerateArray())
                {
                    Console.WriteLine("embed " + to + ": " + OneLine(embed.TryGetProperty("description", out JsonElement d) ? d.GetString() : ""));
                }
            }
            // As Discord does, the bot's own message comes back to it on the gateway.
            object message = Message(id, BotUser(), null, content, embeds);
            await Dispatch(message);
            return message;
        }

        private static async Task Dispatch(object message)
        {
            foreach (Gateway gateway in Gateways.Keys)
            {
                await gateway.Send(0, "MESSAGE_CREATE", message);
            }
        }

        private static async Task<JsonElement> Body(HttpRequest request)
        {
            string text = request.HasFormContentType ? (await request.ReadFormAsync())["payload_json"].ToString() : await new StreamReader(request.Body).ReadToEndAsync();
            return JsonDocument.Parse(text).RootElement;
        }

        private static async Task ReadInput()
        {
            string line;
            while ((line = await Console.In.ReadLineAsync()) != null)
            {
                bool dm = line.StartsWith("dm ");
                string rest = dm ? line.Substring(3) : line;
                int colon = rest.IndexOf(':');
                Person who = People.FirstOrDefault(person => colon > 0 && person.Name == rest.Substring(0, colon).Trim());
                if (who.Id == null)
                {
                    Console.WriteLine("unknown input " + line);
                    continue;
                }
                string text = rest.Substring(colon + 1);
                object member = dm ? null : new { roles = who.Roles, joined_at = Joined };
                await Dispatch(Message(dm ? DmId(who) : General, User(who), member, text.StartsWith(" ") ? text.Substring(1) : text, new object[0]));
            }
        }

        public static void SetBot(string token)
        {
            // A bot token starts with the bot's user id in base64, without padding.
            string first = token.Replace("Bot ", "").Split('.')[0].Replace('-', '+').Replace('_', '/');
            try
            {
                botId = ulong.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(first.PadRight((first.Length + 3) / 4 * 4, '=')))).ToString();
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.WriteLine("bad token " + token);
            }
        }

        private static string OneLine(string text)
        {
            return (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }

        private static string NewId()
        {
            lock (People)
            {
                lastId = Math.Max((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000L) << 22, lastId + 1);
                return lastId.ToString();
            }
        }

        private static string DmId(Person person)
        {
            return (long.Parse(person.Id) + 1000).ToString();
        }

        private static object User(Person person)
        {
            return new { id = person.Id, username = person.Name, global_name = person.Name, discriminator = "0", bot = false };
        }

        public static object BotUser()
        {
            return new { id = botId, username = BotName, global_name = BotName, discriminator = "0", bot = true };
        }

        private static object Message(string channel, object author, object member, string content, object embeds)
        {
            return new
            {
                id = NewId(), type = 0, channel_id = channel, guild_id = channel == General ? GuildId : null, author, member, content,
                timestamp = DateTimeOffset.UtcNow.ToString("o"), tts = false, mention_everyone = false, mentions = new object[0],
                mention_roles = new object[0], attachments = new object[0], embeds, pinned = false
            };
        }

        public static object Ready(string sessionId)
        {
            return new
            {
                v = 10, user = BotUser(), guilds = new[] { new { id = GuildId, unavailable = true } }, session_id = sessionId,
                resume_gateway_url = "ws://127.0.0.1:" + port, private_channels = new object[0], application = new { id = botId, flags = 0 }
            };
        }

        public static object Guild()
        {
            // @everyone may view channels, send messages, embed links and read history (84992); Admin is Administrator (8).
            var roles = new[] { new { id = GuildId, name = "@everyone", permissions = "84992", position = 0 }, new { id = "300", name = "Admin", permissions = "8", position = 1 } };
            var members = People.Select(person => new { user = User(person), roles = person.Roles, joined_at = Joined })
                .Append(new { user = BotUser(), roles = new string[0], joined_at = Joined }).ToArray();
            object[] none = new object[0];
            return new
            {
                id = GuildId, name = "Megabot Test", owner_id = People[0].Id, roles, emojis = none, stickers = none, features = none,
                system_channel_id = General, preferred_locale = "en-US", joined_at = Joined, large = false, unavailable = false,
                member_count = members.Length, members, presences = none, threads = none, voice_states = none, stage_instances = none,
                guild_scheduled_events = none, channels = new[] { new { id = General, type = 0, guild_id = GuildId, name = "general", position = 0 } }
            };
        }
    }
}
