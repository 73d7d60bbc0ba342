// A stand-in for Discord's API and gateway, for running the bot here: not Discord, it answers only what
// the bot calls. It keeps one guild in memory, with one text channel, and takes typed lines:
// "<userId> <text>" posts in #general, "dm <userId> <text>" sends the bot a DM, "join <userId>" adds a member.
// It also serves the game's status page from status.php beside this file.
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

var port = args.Length > 0 ? args[0] : "5055";
const string Guild = "1000", Mods = "1001", General = "1002", Bot = "1003", Owner = "299543465585278976";
var users = new Dictionary<string, JsonObject> { [Bot] = new() { ["id"] = Bot, ["username"] = "Back end", ["bot"] = true } };
var dms = new Dictionary<string, string>();
var messages = new Dictionary<string, List<JsonObject>> { [General] = new() };
long counter = 0, seq = 0;
int intents = 0;
WebSocket? gateway = null;
var sending = new SemaphoreSlim(1);
User(Owner);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(1));
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");
app.UseWebSockets();

var api = app.MapGroup("/api/v10");
api.MapGet("/gateway/bot", () => new { url = $"ws://127.0.0.1:{port}/gateway" });
api.MapPost("/users/@me/channels", async (HttpRequest req) =>
{
    var user = (await JsonNode.ParseAsync(req.Body))!["recipient_id"]!.ToString();
    return new { id = Dm(user), type = 1, recipients = new[] { User(user) } };
});
api.MapPost("/channels/{ch}/messages", async (string ch, HttpRequest req) =>
{
    var body = (await JsonNode.ParseAsync(req.Body))!;
    var m = Post(ch, Bot, body["content"]?.ToString() ?? "", body["embeds"]?.DeepClone());
    var fields = m["embeds"]!.AsArray().SelectMany(e => e!["fields"]?.AsArray() ?? []).Select(f => $" [{f!["name"]}: {f["value"]}]");
    Console.WriteLine($"{Where(ch)}: {m["content"]}{string.Concat(fields)}".Replace("\n", " "));
    return m;
});
api.MapGet("/channels/{ch}/messages", (string ch, int limit) =>
{
    // Returns up to limit messages newest first, with no default, no cap and no before/after
    // paging, unlike Discord, which defaults to 50 and caps at 100.
    lock (users) return messages[ch].AsEnumerable().Reverse().Take(limit).ToList();
});
api.MapPost("/channels/{ch}/messages/bulk-delete", async (string ch, HttpRequest req) =>
{
    // Deletes any number of ids and dispatches no delete event, unlike Discord, which takes 2 to
    // 100 recent messages and sends MESSAGE_DELETE_BULK.
    foreach (var id in (await JsonNode.ParseAsync(req.Body))!["messages"]!.AsArray()) Delete(ch, id!.ToString());
    return Results.NoContent();
});
api.MapDelete("/channels/{ch}/messages/{id}", (string ch, string id) =>
{
    Delete(ch, id);
    return Results.NoContent();
});
app.MapGet("/status.php", () => Results.Content(File.ReadAllText(Path.Combine(Here(), "status.php")), "text/html"));

app.Map("/gateway", async (HttpContext ctx) =>
{
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    gateway = ws;
    await Send(new { op = 10, d = new { heartbeat_interval = 41250 } });
    var frame = new MemoryStream();
    var chunk = new byte[4096];
    try
    {
        while (true)
        {
            var r = await ws.ReceiveAsync(chunk, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            frame.Write(chunk, 0, r.Count);
            if (!r.EndOfMessage) continue;
            var msg = JsonNode.Parse(frame.ToArray())!;
            frame.SetLength(0);
            if ((int)msg["op"]! == 1) await Send(new { op = 11 });
            // Opcodes other than heartbeat and identify, such as resume, get no reply here, unlike
            // Discord.
            if ((int)msg["op"]! != 2) continue;
            intents = (int)msg["d"]!["intents"]!;
            Console.WriteLine($"game: {msg["d"]!["presence"]?["activities"]?[0]?["name"]}");
            // READY here has a fixed session id and no resume gateway URL, unlike Discord's.
            await Dispatch("READY", new { v = 10, user = users[Bot], session_id = "s", guilds = new[] { new { id = Guild, unavailable = true } }, private_channels = Array.Empty<object>() });
            object[] present;
            lock (users) present = users.Select(u => new { user = u.Value, roles = u.Key == Bot ? new[] { Mods } : [] }).ToArray();
            await Dispatch("GUILD_CREATE", new
            {
                id = Guild, name = "Back end", owner_id = Owner, unavailable = false,
                roles = new[] { new { id = Guild, name = "@everyone", permissions = "68608" }, new { id = Mods, name = "Mods", permissions = "8192" } },
                channels = new[] { new { id = General, type = 0, name = "general" } },
                members = present, presences = Array.Empty<object>(), voice_states = Array.Empty<object>(), threads = Array.Empty<object>(), guild_scheduled_events = Array.Empty<object>()
            });
        }
    }
    catch (Exception) { } // the bot went away without closing
});

app.Start();
Console.WriteLine($"Discord stand-in on http://127.0.0.1:{port}/api/v10/");
_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        var w = line.Split(' ', 3);
        if (w is ["join", var id] && ulong.TryParse(id, out _))
        {
            var user = User(id);
            if ((intents & 1 << 1) != 0) await Dispatch("GUILD_MEMBER_ADD", new { guild_id = Guild, user, roles = Array.Empty<string>() });
        }
        else if (w is ["dm", var from, var text] && ulong.TryParse(from, out _))
            await Dispatch("MESSAGE_CREATE", Visible(Post(Dm(from), from, text)));
        else if (w.Length > 1 && ulong.TryParse(w[0], out _))
            await Dispatch("MESSAGE_CREATE", Visible(Post(General, w[0], line[(w[0].Length + 1)..])));
        else
            Console.WriteLine("type: <userId> <text> | dm <userId> <text> | join <userId>");
    }
});
app.WaitForShutdown();

JsonObject User(string id)
{
    lock (users)
    {
        if (!users.TryGetValue(id, out var user))
            users[id] = user = new JsonObject { ["id"] = id, ["username"] = id == Owner ? "owner" : "user" + id };
        return user;
    }
}

string Dm(string user)
{
    lock (users)
    {
        if (!dms.TryGetValue(user, out var ch)) messages[dms[user] = ch = Snowflake()] = new();
        return ch;
    }
}

string Where(string ch) => ch == General ? "#general" : "DM " + dms.First(d => d.Value == ch).Key;

string Snowflake() => ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000) << 22 | Interlocked.Increment(ref counter) & 0x3FFFFF).ToString();

JsonObject Post(string ch, string author, string content, JsonNode? embeds = null)
{
    var m = new JsonObject
    {
        ["id"] = Snowflake(), ["channel_id"] = ch, ["author"] = User(author).DeepClone(), ["content"] = content,
        ["timestamp"] = DateTime.UtcNow.ToString("o"), ["embeds"] = embeds ?? new JsonArray()
    };
    if (ch == General)
    {
        m["guild_id"] = Guild;
        m["member"] = new JsonObject { ["roles"] = new JsonArray() };
    }
    lock (users) messages[ch].Add(m);
    return m;
}

void Delete(string ch, string id)
{
    lock (users)
    {
        var m = messages[ch].Find(m => m["id"]!.ToString() == id);
        if (m == null) return;
        messages[ch].Remove(m);
        Console.WriteLine($"{Where(ch)} deleted: {m["content"]}");
    }
}

// Without the message content intent Discord sends a message with its content empty.
JsonNode Visible(JsonObject m)
{
    var d = m.DeepClone();
    // Content is blanked in DMs and in mentions of the bot too, unlike Discord, which still sends
    // content there without the intent.
    if ((intents & 1 << 15) == 0) d["content"] = "";
    return d;
}

Task Dispatch(string t, object d) => Send(new { op = 0, t, s = Interlocked.Increment(ref seq), d });

async Task Send(object o)
{
    if (gateway is not { State: WebSocketState.Open } ws) return;
    await sending.WaitAsync();
    try { await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(o), WebSocketMessageType.Text, true, default); }
    finally { sending.Release(); }
}

static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
