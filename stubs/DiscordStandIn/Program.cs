// A plain stand-in for Discord's gateway and REST API, serving the one guild in guild.json on this machine,
// so that the bot can run here. It is not part of the bot and no Discord: only what the bot's jobs use.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

// Serves the one guild from guild.json through a Discord-shaped REST API and one gateway socket.
// Messages are kept in memory, each change is pushed to the bot as a dispatch event, and console
// lines act as members.
var guild = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "guild.json"))).AsObject();
var guildId = (string)guild["id"];
var messages = new Dictionary<string, List<JsonNode>>();
long sequence = 0, counter = 0;
WebSocket bot = null;
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
app.Lifetime.ApplicationStopping.Register(() => bot?.Abort());

JsonArray Array(string name) => guild[name].AsArray();
JsonNode Find(string name, string id) => Array(name).FirstOrDefault(x => (string)(x["user"] ?? x)["id"] == id);
JsonNode BotUser() => Array("members").First(m => (bool?)m["user"]["bot"] == true)["user"];
List<JsonNode> Messages(string channelId) => messages.TryGetValue(channelId, out var list) ? list : messages[channelId] = new List<JsonNode>();

void Send(JsonObject payload)
{
    lock (guild)
    {
        bot?.SendAsync(Encoding.UTF8.GetBytes(payload.ToJsonString()), WebSocketMessageType.Text, true, default).GetAwaiter().GetResult();
    }
}

void Dispatch(string name, JsonNode data)
{
    var d = data.DeepClone();
    d["guild_id"] = guildId;
    lock (guild)
    {
        Send(new JsonObject { ["op"] = 0, ["t"] = name, ["s"] = ++sequence, ["d"] = d });
    }
}

JsonNode Post(string channelId, JsonNode author, string content)
{
    lock (guild)
    {
        var id = ((DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1420070400000) << 22 | ++counter & 4095).ToString();
        var message = new JsonObject { ["id"] = id, ["channel_id"] = channelId, ["author"] = author.DeepClone(), ["content"] = content };
        Messages(channelId).Add(message);
        Dispatch("MESSAGE_CREATE", message);
        return message;
    }
}

bool Delete(string channelId, string messageId)
{
    lock (guild)
    {
        if (Messages(channelId).RemoveAll(m => (string)m["id"] == messageId) == 0) return false;
        Dispatch("MESSAGE_DELETE", new JsonObject { ["id"] = messageId, ["channel_id"] = channelId });
        return true;
    }
}

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Request.Body.Position = 0;
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body}");
    await next();
});

// No route checks the Authorization header, so any token is accepted, whereas Discord answers 401
// to a bad token.
var api = app.MapGroup("/api/v10");
api.MapGet("/gateway/bot", (HttpContext context) => new { url = $"ws://{context.Request.Host}/gateway" });
api.MapPost("/channels/{channelId}/messages", (string channelId, JsonObject body) => Post(channelId, BotUser(), (string)body["content"]));
api.MapGet("/channels/{channelId}/messages", (string channelId, int limit, ulong? before) =>
{
    lock (guild) return Messages(channelId).AsEnumerable().Reverse().Where(m => ulong.Parse((string)m["id"]) < (before ?? ulong.MaxValue)).Take(limit).ToList();
});
api.MapPost("/channels/{channelId}/messages/bulk-delete", (string channelId, JsonObject body) =>
{
    lock (guild)
    {
        // Any number of ids is deleted here with no age check, while Discord requires 2 to 100 ids
        // and refuses messages older than two weeks.
        Messages(channelId).RemoveAll(m => body["messages"].AsArray().Any(id => (string)id == (string)m["id"]));
        Dispatch("MESSAGE_DELETE_BULK", new JsonObject { ["ids"] = body["messages"].DeepClone(), ["channel_id"] = channelId });
    }
    return Results.NoContent();
});
api.MapDelete("/channels/{channelId}/messages/{messageId}", (string channelId, string messageId) => Delete(channelId, messageId) ? Results.NoContent() : Results.NotFound());
api.MapPatch("/channels/{channelId}", (string channelId, JsonObject body) =>
{
    lock (guild)
    {
        var channel = Find("channels", channelId);
        if (channel == null) return Results.NotFound();
        channel["name"] = (string)body["name"];
        Dispatch("CHANNEL_UPDATE", channel);
        return Results.Json(channel);
    }
});
api.MapDelete("/channels/{channelId}", (string channelId) =>
{
    lock (guild)
    {
        var channel = Find("channels", channelId);
        if (channel == null) return Results.NotFound();
        Array("channels").Remove(channel);
        Dispatch("CHANNEL_DELETE", channel);
        return Results.Json(channel);
    }
});
api.MapPut("/guilds/{id}/members/{userId}/roles/{roleId}", (string userId, string roleId) =>
{
    lock (guild)
    {
        var member = Find("members", userId);
        if (member == null || Find("roles", roleId) == null) return Results.NotFound();
        // A role the member already has is added again, unlike Discord, where the PUT leaves the
        // roles unchanged.
        member["roles"].AsArray().Add(roleId);
        Dispatch("GUILD_MEMBER_UPDATE", member);
        return Results.NoContent();
    }
});

app.Map("/gateway", async context =>
{
    bot = await context.WebSockets.AcceptWebSocketAsync();
    var socket = bot;
    Send(new JsonObject { ["op"] = 10, ["d"] = new JsonObject { ["heartbeat_interval"] = 41250 } });
    var buffer = new byte[1 << 16];
    try
    {
        while (true)
        {
            var text = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                text.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            if (result.MessageType == WebSocketMessageType.Close) return;
            var op = (int)JsonNode.Parse(text.ToArray())["op"];
            if (op == 1) Send(new JsonObject { ["op"] = 11 });
            // Every resume is refused with a non-resumable invalid session, where Discord would
            // resume a valid session.
            if (op == 6) Send(new JsonObject { ["op"] = 9, ["d"] = false });
            if (op == 2) Dispatch("READY", new JsonObject { ["v"] = 10, ["user"] = BotUser().DeepClone(), ["guilds"] = new JsonArray(guild.DeepClone()), ["private_channels"] = new JsonArray(), ["session_id"] = "standin" });
        }
    }
    catch (Exception) { }
});

const string Usage = "usage: say <userId> <channelId> <text> | delete <channelId> <messageId> | join <userId> <username> | leave <userId> <username> | nick <userId> <nickname>";
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var words = line.Split(' ', 4);
        lock (guild)
        {
            var member = words.Length > 1 ? Find("members", words[1]) : null;
            switch (words[0], words.Length)
            {
                case ("say", 4) when member != null && Find("channels", words[2]) != null:
                    Console.WriteLine($"sent {Post(words[2], member["user"], words[3])["id"]}");
                    break;
                case ("delete", 3) when Delete(words[1], words[2]):
                    break;
                case ("join", 3) when member == null:
                    member = new JsonObject { ["user"] = new JsonObject { ["id"] = words[1], ["username"] = words[2] }, ["roles"] = new JsonArray() };
                    Array("members").Add(member);
                    Dispatch("GUILD_MEMBER_ADD", member);
                    break;
                case ("leave", 3):
                    Array("members").Remove(member);
                    Dispatch("GUILD_MEMBER_REMOVE", new JsonObject { ["user"] = new JsonObject { ["id"] = words[1], ["username"] = words[2] } });
                    break;
                case ("nick", 3) when member != null:
                    member["nick"] = words[2];
                    Dispatch("GUILD_MEMBER_UPDATE", member);
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }
    }
}) { IsBackground = true }.Start();

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");
