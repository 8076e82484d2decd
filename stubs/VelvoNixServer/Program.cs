// Stand-in for the VelvoNix web-map service and its update site, which can't be had here: the API
// under /1 that the add-in calls, keeping users, keys, maps, layers and permissions in memory and
// uploaded files on disk, and the update site served from a folder. Started by setup.sh as
//   VelvoNixServer --site DIR --storage DIR --cert PFX [--cert-password P] name:password ...
// Users get the ids 1, 2, ... in the order given. It listens with HTTPS on port 443 for every host
// name and prints one line per request: method, path, status.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

string site = "", storage = "", cert = "", certPassword = "";
var users = new List<(string Name, string Password)>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--site": site = Path.GetFullPath(args[++i]); break;
        case "--storage": storage = Path.GetFullPath(args[++i]); break;
        case "--cert": cert = args[++i]; break;
        case "--cert-password": certPassword = args[++i]; break;
        default:
            var user = args[i].Split(':', 2);
            users.Add((user[0], user[1]));
            break;
    }
}

// Keys, maps and layers share one id sequence, so a map's resource id never equals its id.
var gate = new object();
int lastId = 0;
var keys = new Dictionary<int, (string Value, int User)>();
var maps = new Dictionary<int, (int User, JsonObject Body)>();
var layers = new Dictionary<int, JsonObject>();

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(o =>
{
    o.Limits.MaxRequestBodySize = null;
    o.Limits.MinRequestBodyDataRate = null;
    o.ListenAnyIP(443, listen => listen.UseHttps(cert, certPassword));
});
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    try
    {
        await next();
        Console.WriteLine("{0} {1} {2}", ctx.Request.Method, ctx.Request.Path, ctx.Response.StatusCode);
    }
    catch (Exception e)
    {
        Console.WriteLine("{0} {1} 500 {2}", ctx.Request.Method, ctx.Request.Path, e.Message);
        throw;
    }
});

// Every API call but keys.json needs the API-Key header of a live key: 401 without one, 403 for
// an unknown one.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/1") && ctx.Request.Path != "/1/keys.json")
    {
        string? key = ctx.Request.Headers["API-Key"];
        if (string.IsNullOrEmpty(key))
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        lock (gate)
            ctx.Items["user"] = keys.Values.FirstOrDefault(k => k.Value == key).User;
        if ((int)ctx.Items["user"]! == 0)
        {
            ctx.Response.StatusCode = 403;
            return;
        }
    }
    await next();
});

app.MapPost("/1/keys.json", (HttpContext ctx) =>
{
    int user = users.FindIndex(u => u.Name == ctx.Request.Headers["API-Username"] && u.Password == ctx.Request.Headers["API-Password"]) + 1;
    if (user == 0)
        return Results.StatusCode(403);
    lock (gate)
    {
        int id = ++lastId;
        keys[id] = (Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)), user);
        return Json(ctx, 201, new JsonObject { ["value"] = keys[id].Value }, "keys/" + id);
    }
});

app.MapDelete("/1/keys/{id:int}", (HttpContext ctx, int id) =>
{
    lock (gate)
        return keys.TryGetValue(id, out var key) && key.User == User(ctx) && keys.Remove(id) ? Results.NoContent() : Results.NotFound();
});

app.MapGet("/1/users/current.json", (HttpContext ctx) =>
    Json(ctx, 200, new JsonObject { ["id"] = User(ctx), ["username"] = users[User(ctx) - 1].Name }));

app.MapPost("/1/maps", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    lock (gate)
    {
        int id = ++lastId;
        body["id"] = id;
        body["resource_id"] = ++lastId;
        maps[id] = (User(ctx), body);
        return Json(ctx, 201, body, "maps/" + id);
    }
});

app.MapPut("/1/maps/{id:int}", async (HttpContext ctx, int id) =>
{
    var body = await Body(ctx);
    lock (gate)
    {
        var map = OwnMap(ctx, id);
        if (map == null)
            return Results.NotFound();
        foreach (var field in body.Where(f => f.Key != "id" && f.Key != "resource_id").ToList())
            map[field.Key] = field.Value?.DeepClone();
        return Results.NoContent();
    }
});

app.MapGet("/1/maps/{id:int}", (HttpContext ctx, int id) =>
{
    lock (gate)
    {
        var map = OwnMap(ctx, id);
        return map == null ? Results.NotFound() : Json(ctx, 200, map);
    }
});

app.MapDelete("/1/maps/{id:int}", (HttpContext ctx, int id) =>
{
    lock (gate)
    {
        if (OwnMap(ctx, id) == null)
            return Results.NotFound();
        maps.Remove(id);
        foreach (var layer in layers.Where(l => MapOf(l.Value) == id).ToList())
            layers.Remove(layer.Key);
        return Results.NoContent();
    }
});

app.MapGet("/1/maps/{id:int}/layers", (HttpContext ctx, int id) =>
{
    lock (gate)
    {
        if (OwnMap(ctx, id) == null)
            return Results.NotFound();
        var data = layers.Where(l => MapOf(l.Value) == id).OrderBy(l => l.Key).Select(l => l.Value.DeepClone()).ToArray();
        return Json(ctx, 200, new JsonObject { ["data"] = new JsonArray(data) });
    }
});

app.MapPost("/1/layers", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    lock (gate)
    {
        if (OwnMap(ctx, MapOf(body)) == null)
            return Results.BadRequest();
        int id = ++lastId;
        body["id"] = id;
        layers[id] = body;
        return Json(ctx, 201, body, "layers/" + id);
    }
});

app.MapDelete("/1/layers/{id:int}", (HttpContext ctx, int id) =>
{
    lock (gate)
        return layers.TryGetValue(id, out var layer) && OwnMap(ctx, MapOf(layer)) != null && layers.Remove(id) ? Results.NoContent() : Results.NotFound();
});

// The permission is added to the "permissions" list of the map whose resource it is.
app.MapPost("/1/resources/{id:int}/permission", async (HttpContext ctx, int id) =>
{
    var body = await Body(ctx);
    lock (gate)
    {
        var map = maps.Values.FirstOrDefault(m => m.User == User(ctx) && (int?)m.Body["resource_id"] == id).Body;
        if (map == null)
            return Results.NotFound();
        if (map["permissions"] is not JsonArray permissions)
            map["permissions"] = permissions = new JsonArray();
        permissions.Add(body);
        return Json(ctx, 201, body);
    }
});

// The uploaded file goes to the given path in the user's folder, named after the MD5 of the user
// id; a zip is unpacked beside it.
app.MapPost("/1/storage/fs/{**path}", async (HttpContext ctx, string? path) =>
{
    var file = (await ctx.Request.ReadFormAsync()).Files["file"];
    var root = Path.Combine(storage, Convert.ToHexStringLower(MD5.HashData(Encoding.ASCII.GetBytes(User(ctx).ToString()))));
    var folder = Path.GetFullPath(Path.Combine(root, path ?? ""));
    if (file == null || !(folder + "/").StartsWith(root + "/"))
        return Results.BadRequest();
    Directory.CreateDirectory(folder);
    var target = Path.Combine(folder, Path.GetFileName(file.FileName.Replace('\\', '/')));
    using (var stream = File.Create(target))
        await file.CopyToAsync(stream);
    if (target.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        ZipFile.ExtractToDirectory(target, folder, true);
    return Results.StatusCode(201);
});

// The update site: the version file and each version's files, only from inside the site folder.
app.MapGet("/extensions/arcmap/{**file}", (string? file) =>
{
    var path = Path.GetFullPath(Path.Combine(site, file ?? ""));
    return path.StartsWith(site + "/") && File.Exists(path) ? Results.File(path) : Results.NotFound();
});

app.Run();

// Content-Type is exactly application/json, with no charset, as the client compares it.
static IResult Json(HttpContext ctx, int status, JsonNode body, string? created = null)
{
    if (created != null)
        ctx.Response.Headers.Location = "https://" + ctx.Request.Host + "/1/" + created;
    return Results.Text(body.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/json", null, status);
}

static int User(HttpContext ctx) => (int)ctx.Items["user"]!;

// Mono's request stream can report a write as cancelled when the answer comes in before the write
// has returned, so a request with a body is answered after a short pause.
static async Task<JsonObject> Body(HttpContext ctx)
{
    var body = (JsonObject)(await JsonNode.ParseAsync(ctx.Request.Body))!;
    await Task.Delay(50);
    return body;
}

static int MapOf(JsonObject body) => body["mapId"] is JsonValue v && v.TryGetValue(out int id) ? id : 0;

JsonObject? OwnMap(HttpContext ctx, int id) => maps.TryGetValue(id, out var map) && map.User == User(ctx) ? map.Body : null;
