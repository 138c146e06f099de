using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace Branetor.Services;

/// <summary>
/// Discord's local IPC, the channel Rich Presence goes through: a named pipe that the Discord
/// app opens as discord-ipc-0 (or -1 … -9 when several Discord apps run). Each frame is a
/// little-endian int32 opcode, an int32 length and that many bytes of UTF-8 JSON.
/// </summary>
public sealed class DiscordIpc : IAsyncDisposable
{
    private const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;

    /// <summary>How long each of the ten pipes gets to answer; an absent pipe costs this much.</summary>
    private const int ConnectTimeoutMs = 200;

    /// <summary>
    /// How long Discord gets to answer the handshake or an update. Without it a Discord that
    /// stopped answering would hold up the clear at shutdown for ever.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

    private readonly string _applicationId;
    private readonly string _pipePrefix;
    private NamedPipeClientStream? _pipe;

    public DiscordIpc(string applicationId, string pipePrefix)
    {
        _applicationId = applicationId;
        _pipePrefix = pipePrefix;
    }

    /// <summary>True while a pipe to Discord is open; a broken one shows at the next write.</summary>
    public bool IsConnected => _pipe is { IsConnected: true };

    /// <summary>
    /// Opens the first pipe that answers and says hello with the application id. False when no
    /// pipe answers, i.e. Discord isn't running; a Discord that refuses the handshake throws.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken ct)
    {
        await DisconnectAsync();
        for (var i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", _pipePrefix + i, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync(ConnectTimeoutMs, ct);
            }
            catch (Exception e) when (e is TimeoutException or IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }
            catch
            {
                await pipe.DisposeAsync();
                throw;
            }

            _pipe = pipe;
            try
            {
                await WriteAsync(Handshake, new JsonObject { ["v"] = 1, ["client_id"] = _applicationId }, ct);
                // Discord answers the handshake with a DISPATCH of the READY event, or closes
                // the pipe with the reason (an unknown application id, for example).
                await ReplyAsync(reply => reply["evt"]?.GetValue<string>() == "READY", ct);
                return true;
            }
            catch
            {
                await DisconnectAsync();
                throw;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows <paramref name="activity"/> on the profile, or clears it when null, and waits for
    /// Discord to accept it.
    /// </summary>
    public async Task SetActivityAsync(JsonObject? activity, CancellationToken ct)
    {
        if (!IsConnected) throw new InvalidOperationException("Not connected to Discord.");
        var nonce = Guid.NewGuid().ToString();
        var command = new JsonObject
        {
            ["cmd"] = "SET_ACTIVITY",
            ["args"] = new JsonObject
            {
                ["pid"] = Environment.ProcessId,
                // A copy, since a node can sit in one document only and a retry sends the same one again.
                ["activity"] = activity?.DeepClone(),
            },
            ["nonce"] = nonce,
        };
        await WriteAsync(Frame, command, ct);
        var reply = await ReplyAsync(r => r["nonce"]?.GetValue<string>() == nonce, ct);
        if (reply["evt"]?.GetValue<string>() == "ERROR")
            throw new InvalidOperationException("Discord refused the activity: " + (reply["data"]?["message"]?.ToString() ?? "no reason given"));
    }

    /// <summary>Drops the pipe; the next ConnectAsync opens a new one.</summary>
    public async Task DisconnectAsync()
    {
        var pipe = _pipe;
        _pipe = null;
        if (pipe is not null)
        {
            try { await pipe.DisposeAsync(); } catch { }
        }
    }

    public ValueTask DisposeAsync() => new(DisconnectAsync());

    private async Task WriteAsync(int opcode, JsonObject payload, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), body.Length);
        body.CopyTo(frame, 8);
        await _pipe!.WriteAsync(frame, ct);
        await _pipe.FlushAsync(ct);
    }

    /// <summary>
    /// Reads frames until one that <paramref name="wanted"/> picks, answering Discord's pings on
    /// the way. A CLOSE frame or the end of the pipe throws, and so does a silent Discord.
    /// </summary>
    private async Task<JsonObject> ReplyAsync(Func<JsonObject, bool> wanted, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(ReplyTimeout);
        try
        {
            while (true)
            {
                var header = new byte[8];
                await _pipe!.ReadExactlyAsync(header, limit.Token);
                var opcode = BinaryPrimitives.ReadInt32LittleEndian(header);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var body = new byte[length];
                await _pipe.ReadExactlyAsync(body, limit.Token);
                var json = JsonNode.Parse(body) as JsonObject ?? new JsonObject();

                switch (opcode)
                {
                    case Ping:
                        await WriteAsync(Pong, json, limit.Token);
                        break;
                    case Close:
                        await DisconnectAsync();
                        throw new IOException("Discord closed the connection: " + (json["message"]?.ToString() ?? "no reason given"));
                    case Frame when wanted(json):
                        return json;
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Discord didn't answer.");
        }
    }
}
