// Stand-in for Discord's API and gateway, used for local runs and tests: one gateway
// websocket connection (hello, identify, heartbeat, presence update, resume).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DiscordServer
{
    /// <summary>
    /// This stub accepts any token at identify and only sets the bot's id from it; Discord instead
    /// closes the connection with code 4004 when a token fails to authenticate.
    /// </summary>
    public sealed class Gateway(WebSocket socket, CancellationToken stopping)
    {
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private int sequence;

        public async Task Send(int op, string type, object data)
        {
            await sendLock.WaitAsync();
            try
            {
                int? s = type == null ? null : ++sequence;
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { op, d = data, s, t = type }, Program.Json), WebSocketMessageType.Text, true, stopping);
            }
            catch (Exception)
            {
                // A broken socket is noticed and reported by the receive loop.
            }
            finally
            {
                sendLock.Release();
            }
        }

        public async Task Run()
        {
            await Send(10, null, new { heartbeat_interval = 41250 });
            byte[] buffer = new byte[16384];
            var frame = new MemoryStream();
            try
            {
                WebSocketReceiveResult result;
                while ((result = await socket.ReceiveAsync(buffer, stopping)).MessageType != WebSocketMessageType.Close)
                {
                    frame.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        using (JsonDocument doc = JsonDocument.Parse(frame.ToArray()))
                        {
                            await OnFrame(doc.RootElement.GetProperty("op").GetInt32(), doc.RootElement.TryGetProperty("d", out JsonElement d) ? d : default);
                        }
                        frame.SetLength(0);
                    }
                }
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stopping);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("gateway: " + ex.Message);
            }
            Program.Gateways.TryRemove(this, out _);
            Console.WriteLine("closed");
        }

        private async Task OnFrame(int op, JsonElement d)
        {
            // Discord closes the connection with code 4001 on an unknown opcode, but this stub
            // ignores any op other than 1, 2, 3 and 6.
            if (op == 1)
            {
                await Send(11, null, null);
            }
            else if (op == 2)
            {
                Program.SetBot(d.GetProperty("token").GetString());
                await Send(0, "READY", Program.Ready(Guid.NewGuid().ToString("N")));
                await Send(0, "GUILD_CREATE", Program.Guild());
                Program.Gateways[this] = true;
                Console.WriteLine("ready " + Program.BotName);
            }
            else if (op == 3)
            {
                // Discord.Net sends "activities":[null] when no game is set.
                JsonElement first = d.TryGetProperty("activities", out JsonElement list) && list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0 ? list[0] : default;
                string game = first.ValueKind == JsonValueKind.Object ? " " + first.GetProperty("name").GetString() : "";
                Console.WriteLine("presence " + d.GetProperty("status").GetString() + game);
            }
            else if (op == 6)
            {
                // Resuming is not supported: the client identifies afresh.
                await Send(9, null, false);
            }
        }
    }
}
