// Stand-in for the remote services that the library's clients call: the token service, the chat service, the
// recording pub-sub and runtime services, the options, push, slide thumbnail, scheduler, avatar, profile, middle-tier,
// storage and bot chat services. It is not any of those services: one small ASP.NET Core app that keeps its state in
// memory, reads its directory (clients, users, tenants, policies, meetings, push registrations) from data.json, and
// computes every answer from the request and that state. Start it with:
//   dotnet run --project stubs/ServiceStandIn -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var directory = JsonNode.Parse(File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, "data.json"))).AsObject();
var users = directory["users"].AsArray().Select(u => u.AsObject()).ToList();
var tokens = new ConcurrentDictionary<string, Caller>();
var registrationTokens = new ConcurrentDictionary<string, Caller>();
var conversations = new ConcurrentDictionary<string, List<ChatMessage>>();
var options = new ConcurrentDictionary<string, JsonObject>();
var downloader = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
long lastMessageId = 1000;

string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}/";
JsonObject UserByMri(string mri) => users.FirstOrDefault(u => string.Equals((string)u["mri"], mri, StringComparison.OrdinalIgnoreCase));
string DisplayName(string mri) => (string)UserByMri(mri)?["displayName"] ?? mri;
IResult Json(JsonNode body, int status = 200) => Results.Text(body?.ToJsonString() ?? "null", "application/json", Encoding.UTF8, status);
IResult Error(int status, string code, string message) => Json(new JsonObject { ["error"] = code, ["message"] = message }, status);

Caller Valid(string token) => token != null && tokens.TryGetValue(token, out var caller) && caller.Expires > DateTime.UtcNow ? caller : null;

Caller Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Valid(header.Substring(7).Trim()) : null;
}

Caller Issue(string subject, string mri, TimeSpan lifetime, string token = null)
{
    var caller = new Caller(token ?? NewToken(), subject, mri, DateTime.UtcNow + lifetime);
    tokens[caller.Token] = caller;
    return caller;
}

// The chat service takes a partner's "Authentication: accessToken=...", a user's skypetoken cookie, or a registration
// token that an earlier answer handed out.
Caller ChatCaller(HttpRequest request)
{
    var authentication = request.Headers["Authentication"].ToString();
    if (authentication.StartsWith("accessToken="))
    {
        return Valid(authentication.Substring("accessToken=".Length));
    }

    var registration = request.Headers["RegistrationToken"].ToString();
    if (!string.IsNullOrEmpty(registration))
    {
        var value = registration.StartsWith("registrationToken=") ? registration.Substring("registrationToken=".Length) : registration;
        return registrationTokens.TryGetValue(value, out var caller) ? caller : null;
    }

    return Valid(request.Cookies["skypetoken"]);
}

void HandOutRegistrationToken(HttpResponse response, Caller caller)
{
    var token = NewToken();
    registrationTokens[token] = caller;
    response.Headers["Set-RegistrationToken"] = $"registrationToken={token}; expires={new DateTimeOffset(caller.Expires).ToUnixTimeSeconds()}";
}

string ActingUser(HttpRequest request, Caller caller)
{
    var onBehalfOf = request.Headers["OnBehalfOf"].ToString();
    return string.IsNullOrEmpty(onBehalfOf) ? caller.Mri ?? caller.Subject : onBehalfOf;
}

JsonObject MessageJson(ChatMessage message, string baseUrl) => new JsonObject
{
    ["id"] = message.Id.ToString(),
    ["conversationid"] = message.ConversationId,
    ["conversationLink"] = $"{baseUrl}v1/users/ME/conversations/{Uri.EscapeDataString(message.ConversationId)}",
    ["from"] = $"{baseUrl}v1/users/ME/contacts/{message.From}",
    ["imdisplayname"] = DisplayName(message.From),
    ["content"] = message.Content,
    ["messagetype"] = message.MessageType,
    ["contenttype"] = message.ContentType,
    ["clientmessageid"] = message.ClientMessageId,
    ["composetime"] = message.ComposeTime,
    ["originalarrivaltime"] = message.ArrivalTime.ToString("o"),
    ["version"] = message.Version.ToString(),
    ["properties"] = message.Properties.DeepClone(),
};

// One page of a newest-first list; the backward link leads to the next (older) page and keeps the other query values.
JsonObject Page<T>(HttpRequest request, string key, IReadOnlyList<T> items, Func<T, JsonNode> toJson)
{
    int pageSize = int.TryParse(request.Query["pageSize"], out var size) && size > 0 ? size : 10;
    int offset = int.TryParse(request.Query["syncState"], out var skip) && skip > 0 ? skip : 0;
    string backwardLink = null;
    if (offset + pageSize < items.Count)
    {
        var query = request.Query.Where(q => q.Key != "syncState" && q.Key != "startTime")
            .Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}")
            .Append($"syncState={offset + pageSize}");
        backwardLink = $"{BaseUrl(request)}{request.Path.Value.TrimStart('/')}?{string.Join("&", query)}";
    }

    return new JsonObject
    {
        [key] = new JsonArray(items.Skip(offset).Take(pageSize).Select(toJson).ToArray()),
        ["_metadata"] = new JsonObject { ["backwardLink"] = backwardLink, ["totalCount"] = items.Count },
    };
}

ulong StartTime(HttpRequest request, ulong fallback) => ulong.TryParse(request.Query["startTime"], out var start) ? start : fallback;
ulong Millis(DateTime time) => (ulong)(time - DateTime.UnixEpoch).TotalMilliseconds;

byte[] Picture(int width, int height, ImageFormat format, string seed)
{
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(seed ?? string.Empty));
    using var bitmap = new Bitmap(Math.Max(1, width), Math.Max(1, height));
    using (var graphics = Graphics.FromImage(bitmap))
    {
        graphics.Clear(seed == null ? Color.White : Color.FromArgb(hash[0], hash[1], hash[2]));
    }

    using var stream = new MemoryStream();
    bitmap.Save(stream, format);
    return stream.ToArray();
}

// ---- token service ----
app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Error(400, "invalid_request", "A form body is expected");
    }

    var form = await request.ReadFormAsync();
    // Only the client credentials grant is served here; the Microsoft identity platform token
    // endpoint also serves other grants, such as authorization code and refresh token, which this
    // code rejects with unsupported_grant_type.
    if (form["grant_type"] != "client_credentials")
    {
        return Error(400, "unsupported_grant_type", "Only client_credentials is served");
    }

    var client = directory["clients"].AsArray().FirstOrDefault(c => (string)c["clientId"] == form["client_id"]);
    // The client is checked only by a client_secret matching data.json; the identity platform also
    // accepts a signed client_assertion in its place, which gets invalid_client here.
    if (client == null || (string)client["clientSecret"] != form["client_secret"])
    {
        return Error(401, "invalid_client", "Unknown client or wrong secret");
    }

    if (!client["tenants"].AsArray().Any(t => string.Equals((string)t, tenant, StringComparison.OrdinalIgnoreCase)))
    {
        return Error(400, "invalid_tenant", $"Client {form["client_id"]} is not registered in tenant {tenant}");
    }

    string scope = form["scope"].ToString(), resource = form["resource"].ToString();
    // Exactly one of scope and resource is taken, in any form, and the answer echoes whichever was
    // sent. The identity platform's v2.0 endpoint behaves differently: it rejects the resource
    // parameter and, for client credentials, expects a scope ending in "/.default".
    if (string.IsNullOrEmpty(scope) == string.IsNullOrEmpty(resource))
    {
        return Error(400, "invalid_scope", "One of scope and resource is expected");
    }

    var issued = Issue($"{form["client_id"]}@{tenant}", null, TimeSpan.FromHours(1));
    return Json(new JsonObject
    {
        ["token_type"] = "Bearer",
        ["expires_in"] = 3600,
        ["access_token"] = issued.Token,
        ["scope"] = string.IsNullOrEmpty(scope) ? resource : scope,
    });
});

app.MapPost("/login/skypetoken", async (HttpRequest request) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    var name = (string)body?["username"];
    var user = users.FirstOrDefault(u => (string)u["name"] == name);
    if (user == null || (string)body["passwordHash"] != SkypePasswordHash(name, (string)user["password"]))
    {
        return Error(401, "invalid_credentials", "Unknown user or wrong password");
    }

    var issued = Issue(name, (string)user["mri"], TimeSpan.FromHours(24));
    return Json(new JsonObject { ["skypetoken"] = issued.Token, ["expiresIn"] = 86400, ["skypeid"] = name, ["scopes"] = (string)body["scopes"] });
});

// ---- chat service ----
app.MapGet("/health", () => Json(new JsonObject { ["status"] = "healthy", ["conversations"] = conversations.Count }));

app.MapPost("/v1/users/ME/conversations/{conversationId}/messages", async (string conversationId, HttpRequest request, HttpResponse response) =>
{
    var caller = ChatCaller(request);
    if (caller == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    var message = new ChatMessage
    {
        Id = Interlocked.Increment(ref lastMessageId),
        ConversationId = conversationId,
        From = ActingUser(request, caller),
        ArrivalTime = DateTime.UtcNow,
    };
    message.Apply(body);
    var list = conversations.GetOrAdd(conversationId, _ => new List<ChatMessage>());
    lock (list)
    {
        list.Add(message);
    }

    Console.WriteLine($"chat: {message.From} -> {conversationId}: {message.Content}");
    response.Headers.Location = $"{BaseUrl(request)}v1/users/ME/conversations/{Uri.EscapeDataString(conversationId)}/messages/{message.Id}";
    return Json(new JsonObject { ["OriginalArrivalTime"] = Millis(message.ArrivalTime) }, 201);
});

ChatMessage FindMessage(string conversationId, long id)
{
    if (!conversations.TryGetValue(conversationId, out var list))
    {
        return null;
    }

    lock (list)
    {
        return list.FirstOrDefault(m => m.Id == id);
    }
}

app.MapPut("/v1/users/ME/conversations/{conversationId}/messages/{id:long}", async (string conversationId, long id, HttpRequest request) =>
{
    var caller = ChatCaller(request);
    if (caller == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    var message = FindMessage(conversationId, id);
    if (message == null)
    {
        return Error(404, "NotFound", "No such message");
    }

    if (message.From != ActingUser(request, caller))
    {
        return Error(403, "Forbidden", "Only the sender can edit a message");
    }

    message.Apply((await JsonNode.ParseAsync(request.Body)).AsObject());
    message.Version++;
    return Results.Ok();
});

app.MapPut("/v1/users/ME/conversations/{conversationId}/messages/{id:long}/properties", async (string conversationId, long id, HttpRequest request) =>
{
    if (ChatCaller(request) == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    var message = FindMessage(conversationId, id);
    if (message == null)
    {
        return Error(404, "NotFound", "No such message");
    }

    string name = request.Query["name"];
    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    if (string.IsNullOrEmpty(name) || !body.ContainsKey(name))
    {
        return Error(400, "BadRequest", "The body must hold the property named in the query");
    }

    lock (message)
    {
        message.Properties[name] = body[name].DeepClone();
    }

    return Results.Ok();
});

app.MapGet("/v1/users/ME/conversations/{conversationId}/messages/{id:long}", (string conversationId, long id, HttpRequest request) =>
{
    if (ChatCaller(request) == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    var message = FindMessage(conversationId, id);
    return message == null ? Error(404, "NotFound", "No such message") : Json(MessageJson(message, BaseUrl(request)));
});

app.MapGet("/v1/users/ME/conversations/{conversationId}/messages", (string conversationId, HttpRequest request, HttpResponse response) =>
{
    var caller = ChatCaller(request);
    if (caller == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    if (!conversations.TryGetValue(conversationId, out var list))
    {
        return Error(404, "NotFound", "No such conversation");
    }

    // Messages from startTime onward, newest first.
    ulong start = StartTime(request, 0);
    List<ChatMessage> messages;
    lock (list)
    {
        messages = list.Where(m => Millis(m.ArrivalTime) >= start).OrderByDescending(m => m.Id).ToList();
    }

    HandOutRegistrationToken(response, caller);
    var baseUrl = BaseUrl(request);
    return Json(Page(request, "messages", messages, m => MessageJson(m, baseUrl)));
});

app.MapGet("/v1/users/ME/conversations", (HttpRequest request, HttpResponse response) =>
{
    var caller = ChatCaller(request);
    if (caller == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    // Conversations with activity up to startTime, most recent first; a user sees those they wrote in, a partner all.
    ulong start = StartTime(request, Millis(DateTime.UtcNow));
    var baseUrl = BaseUrl(request);
    var found = conversations.Select(c =>
        {
            lock (c.Value)
            {
                var last = c.Value.Where(m => Millis(m.ArrivalTime) <= start).OrderBy(m => m.Id).LastOrDefault();
                bool member = caller.Mri == null || c.Value.Any(m => m.From == caller.Mri);
                return (id: c.Key, last, member);
            }
        })
        .Where(c => c.last != null && c.member)
        .OrderByDescending(c => c.last.Id)
        .ToList();

    HandOutRegistrationToken(response, caller);
    return Json(Page(request, "conversations", found, c => new JsonObject
    {
        ["id"] = c.id,
        ["messages"] = $"{baseUrl}v1/users/ME/conversations/{Uri.EscapeDataString(c.id)}/messages",
        ["lastMessage"] = MessageJson(c.last, baseUrl),
    }));
});

app.MapGet("/v1/threads/{threadId}", (string threadId, HttpRequest request) =>
{
    if (ChatCaller(request) == null)
    {
        return Error(401, "Unauthorized", "No valid token");
    }

    if (!conversations.TryGetValue(threadId, out var list))
    {
        return Error(404, "NotFound", "No such thread");
    }

    List<string> senders;
    lock (list)
    {
        senders = list.OrderBy(m => m.Id).Select(m => m.From).Distinct().ToList();
    }

    var baseUrl = BaseUrl(request);
    return Json(new JsonObject
    {
        ["id"] = threadId,
        ["type"] = "Thread",
        ["members"] = new JsonArray(senders.Select((mri, index) => (JsonNode)new JsonObject
        {
            ["id"] = mri,
            ["role"] = index == 0 ? "Admin" : "User",
            ["userLink"] = $"{baseUrl}v1/users/{mri}",
            ["friendlyName"] = DisplayName(mri),
        }).ToArray()),
    });
});

// ---- recording pub-sub ----
var recordingEvents = new ConcurrentQueue<JsonObject>();
app.MapPost("/pubsub/recordings", async (HttpRequest request) =>
{
    var origin = request.Headers["OriginService"].ToString();
    if (!origin.StartsWith("partnerName="))
    {
        return Error(400, "BadRequest", "OriginService header is missing");
    }

    var recordingEvent = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    if ((string)recordingEvent?["eventType"] != "CallRecordingEvent" || string.IsNullOrEmpty((string)recordingEvent["callId"]))
    {
        return Error(400, "BadRequest", "A CallRecordingEvent with a callId is expected");
    }

    recordingEvents.Enqueue(recordingEvent);
    Console.WriteLine($"recording event #{recordingEvents.Count} from {origin.Substring("partnerName=".Length)}: {recordingEvent.ToJsonString()}");
    return Json(new JsonObject { ["sequence"] = recordingEvents.Count }, 202);
});

// ---- runtime service ----
app.MapPost("/v2/batchuserdata", async (HttpRequest request) =>
{
    var query = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    var fields = query?["queryFields"]?.AsArray().Select(f => (string)f).ToList();
    var ids = query?["ids"]?.AsArray();
    if (fields == null || ids == null)
    {
        return Error(400, "BadRequest", "queryFields and ids are expected");
    }

    var answers = new JsonArray();
    foreach (var id in ids)
    {
        var user = UserByMri((string)id["mri"]);
        var tenantHint = (string)id["tenantHint"];
        if (user == null || (tenantHint != Guid.Empty.ToString() && !string.Equals(tenantHint, (string)user["tenant"], StringComparison.OrdinalIgnoreCase)))
        {
            answers.Add(new JsonObject { ["status"] = new JsonObject { ["code"] = 404, ["reason"] = "NotFound", ["text"] = "No such user in that tenant" } });
            continue;
        }

        var tenantId = (string)user["tenant"];
        var tenantSettings = directory["tenants"]?[tenantId]?["settings"]?.AsObject();
        var policies = user["policies"]?.AsObject();
        answers.Add(new JsonObject
        {
            ["user"] = new JsonObject
            {
                ["mri"] = (string)user["mri"],
                ["policies"] = Select(policies, fields),
                ["tenant"] = new JsonObject { ["id"] = tenantId, ["settings"] = Select(tenantSettings, fields) },
            },
            ["status"] = new JsonObject { ["code"] = 200, ["reason"] = "OK", ["text"] = "" },
        });
    }

    return Json(answers);
});

// ---- options service ----
app.MapMethods("/options/v1/users/{user}/options/{name}", new[] { "GET", "POST" }, async (string user, string name, HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["X-Skype-Caller"]))
    {
        return Error(400, "BadRequest", "X-Skype-Caller header is missing");
    }

    var key = $"{user}/{name}";
    if (HttpMethods.IsGet(request.Method))
    {
        if (!options.TryGetValue(key, out var stored))
        {
            return Error(404, "NotFound", $"Option {name} is not set for {user}");
        }

        lock (stored)
        {
            var answer = (JsonObject)stored.DeepClone();
            answer["name"] = name;
            return Json(answer);
        }
    }

    var posted = (await JsonNode.ParseAsync(request.Body)) as JsonObject;
    if (posted == null)
    {
        return Error(400, "BadRequest", "A JSON object is expected");
    }

    var option = options.GetOrAdd(key, _ => new JsonObject());
    lock (option)
    {
        foreach (var property in posted)
        {
            option[property.Key] = property.Value?.DeepClone();
        }
    }

    return Results.Ok();
});

// ---- push service ----
app.MapPost("/push/v2/notify", async (HttpRequest request) =>
{
    var notification = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    var skypeId = (string)notification?["skypeId"];
    if (string.IsNullOrEmpty(skypeId) || notification["eventId"] == null)
    {
        return Error(400, "BadRequest", "eventId and skypeId are expected");
    }

    try
    {
        Convert.FromBase64String((string)notification["GENERIC"] ?? string.Empty);
    }
    catch (FormatException)
    {
        return Error(400, "BadRequest", "GENERIC must be Base64");
    }

    var filters = notification["filter"]?.AsArray() ?? new JsonArray();
    bool waitForDelivery = (bool?)notification["waitForDelivery"] ?? false;
    var matching = directory["pushRegistrations"].AsArray()
        .Where(r => (string)r["skypeId"] == skypeId)
        .Where(r => filters.All(f => f["value"].AsArray().Any(v => (string)v == (string)r["attributes"]?[(string)f["key"]])))
        .ToList();

    Console.WriteLine($"push: event {notification["eventId"]} to {skypeId}: {matching.Count} registration(s)");
    return Json(new JsonObject
    {
        ["notificationCount"] = matching.Count,
        ["disposition"] = new JsonArray(matching.Select(r => (JsonNode)new JsonObject
        {
            ["registrationId"] = (string)r["registrationId"],
            ["path"] = (string)r["path"],
            ["message"] = waitForDelivery ? "Delivered" : "Accepted",
            ["delivered"] = waitForDelivery ? true : null,
        }).ToArray()),
    });
});

// ---- slide thumbnail service (no renderer: blank slides of the asked size) ----
async Task<IResult> Thumbnails(HttpResponse response, string url, int width, int height, int? start, int? end)
{
    byte[] file;
    try
    {
        file = await downloader.GetByteArrayAsync(url);
    }
    catch (Exception exception)
    {
        return ThumbnailError(response, 502, "Transient", "DownloadFailed", true, exception.Message);
    }

    int slideCount;
    try
    {
        using var presentation = new ZipArchive(new MemoryStream(file), ZipArchiveMode.Read);
        slideCount = presentation.Entries.Count(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$"));
    }
    catch (InvalidDataException)
    {
        return ThumbnailError(response, 415, "Permanent", "UnsupportedFileFormat", false, "The file is not a presentation package");
    }

    int first = start ?? 0, last = Math.Min(end ?? slideCount, slideCount);
    if (slideCount == 0 || first < 0 || first >= last)
    {
        return ThumbnailError(response, 400, "Permanent", "InvalidSlideRange", false, $"The presentation has {slideCount} slide(s)");
    }

    if (start.HasValue && last - first == 1)
    {
        return Results.Bytes(Picture(width, height, ImageFormat.Png, null), "image/png");
    }

    using var archive = new MemoryStream();
    using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
    {
        var info = new XElement("presInfo", new XElement("sldLst",
            Enumerable.Range(1, slideCount).Select(n => new XElement("sld", new XAttribute("sldImg", $"slide{n}.png")))));
        using (var writer = zip.CreateEntry("presInfo").Open())
        {
            info.Save(writer);
        }

        for (int index = first; index < last; index++)
        {
            using var entry = zip.CreateEntry($"slide{index + 1}.png").Open();
            entry.Write(Picture(width, height, ImageFormat.Png, null));
        }
    }

    return Results.Bytes(archive.ToArray(), "application/zip");
}

IResult ThumbnailError(HttpResponse response, int status, string category, string code, bool retriable, string message)
{
    response.Headers["X-ErrorCategory"] = category;
    response.Headers["X-ErrorCode"] = code;
    response.Headers["X-IsRetriable"] = retriable ? "True" : "False";
    return Error(status, code, message);
}

int Number(HttpRequest request, string name, int fallback) => int.TryParse(request.Query[name], out var value) ? value : fallback;
int? Optional(HttpRequest request, string name) => int.TryParse(request.Query[name], out var value) ? value : null;

app.MapGet("/pptca/powerPointThumbnailnocert.svc/rest/GetThumbnail", (HttpRequest request, HttpResponse response) =>
{
    int? start = request.Query["allSlides"] == "true" ? null : Optional(request, "startSlideIndex");
    int? count = start.HasValue ? Optional(request, "numberOfSlides") : null;
    return Thumbnails(response, request.Query["fileUrl"], Number(request, "maxSlideWidth", 320), Number(request, "maxSlideHeight", 240), start, start + count);
});

app.MapGet("/document/export/thumbnail", (HttpRequest request, HttpResponse response) =>
{
    if (request.Query["output"] != "png")
    {
        return Task.FromResult(ThumbnailError(response, 400, "Permanent", "UnsupportedOutput", false, "Only png is rendered"));
    }

    return Thumbnails(response, request.Query["url"], Number(request, "maxWidth", 320), Number(request, "maxHeight", 240), Optional(request, "startPage"), Optional(request, "endPage"));
});

// ---- scheduler service ----
app.MapGet("/teams/v1/meetings/joinUrl", (HttpRequest request) =>
{
    if (Bearer(request) == null)
    {
        return Error(401, "Unauthorized", "No valid bearer token");
    }

    var meeting = directory["meetings"].AsArray().FirstOrDefault(m => (string)m["joinUrl"] == request.Query["joinUrl"]);
    return meeting == null ? Error(404, "NotFound", "No meeting has that join URL") : Json(meeting.DeepClone());
});

// ---- consumer avatar and profile services ----
app.MapGet("/v1/avatars/{name}/public", (string name, HttpRequest request) =>
{
    var user = UserByMri("8:" + name);
    int? side = request.Query["size"].ToString() switch { "s" => 48, "m" => 96, "l" => 200, _ => null };
    if (string.IsNullOrEmpty(request.Headers["X-Skype-Caller"]) || side == null)
    {
        return Error(400, "BadRequest", "X-Skype-Caller and size s, m or l are expected");
    }

    return user == null ? Error(404, "NotFound", "No such user") : Results.Bytes(Picture(side.Value, side.Value, ImageFormat.Jpeg, (string)user["mri"]), "image/jpeg");
});

app.MapGet("/profile/v1/users/{name}/displayname", (string name) =>
{
    var user = UserByMri("8:" + name);
    return user == null ? Error(404, "NotFound", "No such user") : Json(new JsonObject { ["displayname"] = (string)user["displayName"] });
});

// ---- middle tier ----
app.MapGet("/mt/users/{mri}/profilepicture", (string mri, HttpRequest request) =>
{
    if (Bearer(request) == null)
    {
        return Error(401, "Unauthorized", "No valid bearer token");
    }

    var user = UserByMri(mri);
    var size = Regex.Match(request.Query["size"].ToString(), @"^HR(\d+)x(\d+)$");
    if (!size.Success)
    {
        return Error(400, "BadRequest", "size HRnxn is expected");
    }

    if (user == null || !mri.StartsWith("8:orgid:", StringComparison.OrdinalIgnoreCase))
    {
        return Error(404, "NotFound", "No such enterprise user");
    }

    var picture = Picture(int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value), ImageFormat.Png, mri);
    return Results.Text(Convert.ToBase64String(picture), "text/plain");
});

// ---- storage service ----
var storedObjects = new ConcurrentDictionary<string, StoredObject>();
const string ExportTokenHeader = "X-Export-Token";

StoredObject Owned(string id) => storedObjects.TryGetValue(id, out var stored) ? stored : null;
bool StorageCaller(HttpRequest request) => Bearer(request) != null && request.Headers["X-Client-Version"].ToString().Contains('/');
IResult StorageDenied() => Error(401, "Unauthorized", "A bearer token issued here and X-Client-Version are expected");

JsonObject GenerationStatus(HttpRequest request, StoredObject stored, string view)
{
    var status = new JsonObject { ["status_location"] = $"{BaseUrl(request)}v1/objects/{Uri.EscapeDataString(stored.Id)}/views/{Uri.EscapeDataString(view)}/status" };
    lock (stored)
    {
        if (stored.Expired)
        {
            status["content_state"] = "expired";
            status["view_state"] = "none";
        }
        else if (stored.LastContent == null)
        {
            status["content_state"] = "no content";
            status["view_state"] = "none";
        }
        else if (!stored.Views.TryGetValue(view, out var made))
        {
            // The first status call starts the view: a copy of the object's latest content.
            stored.Views[view] = new Blob(stored.LastContent.Data.ToList(), stored.LastContent.MediaType);
            status["content_state"] = "ready";
            status["view_state"] = "in progress";
        }
        else
        {
            status["content_state"] = "ready";
            status["view_state"] = "ready";
            status["view_location"] = $"{BaseUrl(request)}dist/v1/objects/{Uri.EscapeDataString(stored.Id)}/views/{Uri.EscapeDataString(view)}";
            status["view_length"] = made.Data.Count;
            status["view_content_type"] = made.MediaType;
        }
    }

    return status;
}

IResult Serve(StoredObject stored, Func<StoredObject, Blob> pick)
{
    lock (stored)
    {
        var blob = stored.Expired ? null : pick(stored);
        return blob == null ? Error(404, "NotFound", "No such content") : Results.Bytes(blob.Data.ToArray(), blob.MediaType);
    }
}

app.MapPost("/v1/objects", async (HttpRequest request) =>
{
    if (!StorageCaller(request))
    {
        return StorageDenied();
    }

    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    if (string.IsNullOrEmpty((string)body?["type"]))
    {
        return Error(400, "BadRequest", "type is expected");
    }

    var stored = new StoredObject { Id = "0-" + NewToken().Substring(0, 16), Type = (string)body["type"], FileName = (string)body["filename"] };
    stored.SetPermissions(body["permissions"] as JsonObject, replace: true);
    storedObjects[stored.Id] = stored;
    Console.WriteLine($"storage: created {stored.Id} ({stored.Type}, {stored.FileName})");
    return Json(new JsonObject { ["id"] = stored.Id }, 201);
});

app.MapMethods("/v1/objects/{id}/permissions", new[] { "PUT", "POST" }, async (string id, HttpRequest request) =>
{
    if (!StorageCaller(request))
    {
        return StorageDenied();
    }

    var stored = Owned(id);
    if (stored == null)
    {
        return Error(404, "NotFound", "No such object");
    }

    var body = (await JsonNode.ParseAsync(request.Body)) as JsonObject;
    lock (stored)
    {
        stored.SetPermissions(body, replace: HttpMethods.IsPut(request.Method));
        return Json(JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(stored.Permissions)));
    }
});

app.MapPut("/v1/objects/{id}/content/{contentId}", async (string id, string contentId, HttpRequest request) =>
{
    if (!StorageCaller(request))
    {
        return StorageDenied();
    }

    var stored = Owned(id);
    if (stored == null || stored.Expired)
    {
        return Error(404, "NotFound", "No such object");
    }

    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var data = buffer.ToArray();
    var range = Regex.Match(request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\*|\d+)$");
    lock (stored)
    {
        var blob = stored.Contents.TryGetValue(contentId, out var existing) && range.Success ? existing : new Blob(new List<byte>(), null);
        blob.MediaType = request.ContentType;
        if (range.Success)
        {
            // A chunk starts where the content ends, or rewrites from an earlier position.
            long start = long.Parse(range.Groups[1].Value), end = long.Parse(range.Groups[2].Value);
            if (end - start + 1 != data.Length || start > blob.Data.Count)
            {
                return Error(416, "RangeNotSatisfiable", $"The content holds {blob.Data.Count} bytes");
            }

            blob.Data.RemoveRange((int)start, blob.Data.Count - (int)start);
        }

        blob.Data.AddRange(data);
        stored.Contents[contentId] = blob;
        stored.LastContent = blob;
        stored.Views.Clear();
        return Json(new JsonObject { ["length"] = blob.Data.Count }, 201);
    }
});

app.MapGet("/v1/objects/{id}/status", (string id, HttpRequest request) =>
{
    var stored = Owned(id);
    return !StorageCaller(request) ? StorageDenied() : stored == null ? Error(404, "NotFound", "No such object") : Json(GenerationStatus(request, stored, "original"));
});

app.MapGet("/v1/objects/{id}/views/{view}/status", (string id, string view, HttpRequest request) =>
{
    var stored = Owned(id);
    return !StorageCaller(request) ? StorageDenied() : stored == null ? Error(404, "NotFound", "No such object") : Json(GenerationStatus(request, stored, view));
});

app.MapPost("/v1/objects/{id}/views/{view}/export", async (string id, string view, HttpRequest request) =>
{
    if (!StorageCaller(request))
    {
        return StorageDenied();
    }

    var stored = Owned(id);
    if (stored == null)
    {
        return Error(404, "NotFound", "No such object");
    }

    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
    var status = GenerationStatus(request, stored, view);
    var exporter = Valid(request.Headers[ExportTokenHeader].ToString());
    JsonObject streams;
    if (exporter == null || (string)status["view_state"] != "ready")
    {
        var (code, httpStatus, operation) = exporter == null ? ("ExportTokenMissing", "401", "authorize") : ("ViewNotReady", "409", "read_view");
        streams = new JsonObject
        {
            ["error_code"] = code,
            ["error_http_status"] = httpStatus,
            ["error_report"] = new JsonArray(
                new JsonObject { ["operation"] = operation, ["error_http_status"] = httpStatus, ["error_code"] = code, ["role"] = "exporter", ["source"] = "storage" }),
        };
    }
    else
    {
        var videoId = "video-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{id}/{view}/{body["aad_user_id"]}/{body["aad_tenant_id"]}"))).Substring(0, 12).ToLowerInvariant();
        var thumbnails = $"{BaseUrl(request)}dist/v1/objects/{Uri.EscapeDataString(id)}/views/{Uri.EscapeDataString(view)}?thumbnail=";
        streams = new JsonObject
        {
            ["video_id"] = videoId,
            ["thumbnail_extra_small"] = thumbnails + "xs",
            ["thumbnail_small"] = thumbnails + "s",
            ["thumbnail_medium"] = thumbnails + "m",
            ["thumbnail_large"] = thumbnails + "l",
        };
        Console.WriteLine($"storage: exported {id}/{view} as {videoId}");
    }

    status["streams"] = streams;
    return Json(status);
});

app.MapDelete("/v1/objects/{id}", (string id, HttpRequest request) =>
    !StorageCaller(request) ? StorageDenied() : storedObjects.TryRemove(id, out _) ? Results.NoContent() : Error(404, "NotFound", "No such object"));

app.MapPut("/v1/objects/{id}/expiration", async (string id, HttpRequest request) =>
{
    if (!StorageCaller(request))
    {
        return StorageDenied();
    }

    var stored = Owned(id);
    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject();
    if (stored == null)
    {
        return Error(404, "NotFound", "No such object");
    }

    if (DateTime.TryParse((string)body?["expiration_time"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var time))
    {
        stored.Expires = time;
    }
    else if (body?["expiration_period"] is JsonValue period && period.TryGetValue<long>(out var seconds))
    {
        stored.Expires = DateTime.UtcNow.AddSeconds(seconds);
    }
    else
    {
        return Error(400, "BadRequest", "expiration_time or expiration_period is expected");
    }

    return Json(new JsonObject { ["expiration_time"] = stored.Expires.Value.ToString("o") });
});

app.MapGet("/v1/objects/{id}/views/{view}", (string id, string view, HttpRequest request) =>
{
    var stored = Owned(id);
    return !StorageCaller(request) ? StorageDenied() : stored == null ? Error(404, "NotFound", "No such object") : Serve(stored, s => s.Views.GetValueOrDefault(view));
});

// The public distribution addresses of content and views.
app.MapGet("/dist/v1/objects/{id}/content/{contentId}", (string id, string contentId) =>
    Owned(id) is StoredObject stored ? Serve(stored, s => s.Contents.GetValueOrDefault(contentId)) : Error(404, "NotFound", "No such object"));

app.MapGet("/dist/v1/objects/{id}/views/{view}", (string id, string view) =>
    Owned(id) is StoredObject stored ? Serve(stored, s => s.Views.GetValueOrDefault(view)) : Error(404, "NotFound", "No such object"));

// ---- bot chat service ----
var activities = new ConcurrentDictionary<string, List<JsonObject>>();
app.MapPost("/v3/conversations/{threadId}/activities", async (string threadId, HttpRequest request) =>
{
    if (Bearer(request) == null)
    {
        return Error(401, "Unauthorized", "No valid bearer token");
    }

    var activity = (await JsonNode.ParseAsync(request.Body)) as JsonObject;
    if (string.IsNullOrEmpty((string)activity?["type"]))
    {
        return Error(400, "BadRequest", "An activity with a type is expected");
    }

    var thread = activities.GetOrAdd(threadId, _ => new List<JsonObject>());
    string id;
    lock (thread)
    {
        id = $"{threadId}|{thread.Count + 1:D4}";
        activity["id"] = id;
        thread.Add(activity);
    }

    Console.WriteLine($"bot chat: {threadId} <- {activity.ToJsonString()}");
    return Json(new JsonObject { ["id"] = id }, 201);
});

app.Run();

// The password hash the user token client makes: MD5 of "name\nskyper\npassword", in Base64.
static string SkypePasswordHash(string name, string password) =>
    Convert.ToBase64String(MD5.HashData(Encoding.ASCII.GetBytes(name + "\nskyper\n" + password)));

// Only the entries whose names were asked for.
static JsonObject Select(JsonObject source, List<string> names)
{
    var selected = new JsonObject();
    foreach (var name in names.Where(n => source?.ContainsKey(n) == true))
    {
        selected[name] = source[name].DeepClone();
    }

    return selected;
}

record Caller(string Token, string Subject, string Mri, DateTime Expires);

class ChatMessage
{
    public long Id;
    public string ConversationId;
    public string From;
    public string Content;
    public string MessageType;
    public string ContentType;
    public string ClientMessageId;
    public string ComposeTime;
    public DateTime ArrivalTime;
    public int Version = 1;
    public JsonObject Properties = new JsonObject();

    public void Apply(JsonObject body)
    {
        this.Content = (string)body["content"];
        this.MessageType = (string)body["messagetype"];
        this.ContentType = (string)body["contenttype"];
        this.ClientMessageId = (string)body["clientmessageid"];
        this.ComposeTime = (string)body["composetime"];
        if (body["amsreferences"] is JsonArray references)
        {
            this.Properties["amsreferences"] = references.DeepClone();
        }
    }
}

class Blob
{
    public Blob(List<byte> data, string mediaType)
    {
        this.Data = data;
        this.MediaType = mediaType;
    }

    public List<byte> Data { get; }

    public string MediaType { get; set; }
}

class StoredObject
{
    public string Id;
    public string Type;
    public string FileName;
    public DateTime? Expires;
    public Blob LastContent;
    public Dictionary<string, SortedSet<string>> Permissions = new Dictionary<string, SortedSet<string>>();
    public Dictionary<string, Blob> Contents = new Dictionary<string, Blob>();
    public Dictionary<string, Blob> Views = new Dictionary<string, Blob>();

    public bool Expired => this.Expires.HasValue && this.Expires.Value <= DateTime.UtcNow;

    public void SetPermissions(JsonObject permissions, bool replace)
    {
        if (replace)
        {
            this.Permissions.Clear();
        }

        foreach (var user in permissions ?? new JsonObject())
        {
            var granted = this.Permissions.TryGetValue(user.Key, out var existing) ? existing : this.Permissions[user.Key] = new SortedSet<string>();
            granted.UnionWith(user.Value.AsArray().Select(p => (string)p));
        }
    }
}
