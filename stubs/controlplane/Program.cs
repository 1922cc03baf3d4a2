// Stand-in for the tenant API (the "controlplane") that BrabeRio calls at api_url. The real server
// is an outside service this repo does not contain; this one is written from the app's callers
// (WaxCli, HealthCheck, CapturesClient, CatalogSyncer) and serves only what they call:
//
//   GET  /api/v1/connect/agents/                          account key → {"agents":[…]}
//   POST /api/v1/connect/agents/                          account key, {name, agent_type} → 201 agent
//   POST /api/v1/connect/agents/{slug}/create-hook-key/   account key, {label, tool_profile} → 201 {api_key, label}
//   GET  /api/v1/connect/agents/me/                       hook key → its agent
//   GET  /api/alrolio/v1/endpoint/captures/?hardware_uuid=&limit=   account or hook key
//   GET  /api/alrolio/v1/endpoint/catalog/                account or hook key
//
// Every request carries X-Wax-Key; an unknown key gets 401. The account key, agents, captures and
// catalog come from the seed file named by --seed; agents created and hook keys minted live in
// memory only. Start:
//   dotnet run --project stubs/controlplane -- --urls http://127.0.0.1:5080 --seed stubs/controlplane/seed.json

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
{
    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
};
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

var seedPath = builder.Configuration["seed"];
if (string.IsNullOrEmpty(seedPath) || !File.Exists(seedPath))
{
    Console.Error.WriteLine("controlplane stand-in: --seed <file.json> is required and must exist");
    return 2;
}
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), json)
           ?? throw new InvalidDataException("empty seed");
if (string.IsNullOrEmpty(seed.AccountKey))
{
    Console.Error.WriteLine("controlplane stand-in: the seed has no account_key");
    return 2;
}

var gate = new object();
var agents = new List<Agent>(seed.Agents ?? new());
// Hook key → the agent it was minted for (kept per agent: the value is the agent's slug).
var hookKeys = new Dictionary<string, HookKey>();
var captures = seed.Captures ?? new();
var catalog = seed.Catalog ?? new();

var app = builder.Build();

// Who is calling: the account key, a minted hook key, or nobody (401 before any endpoint runs,
// so a bad key is refused even when the body is bad too).
app.Use(async (ctx, next) =>
{
    var key = ctx.Request.Headers["X-Wax-Key"].ToString();
    if (key.Length > 0 && key == seed.AccountKey)
        ctx.Items["caller"] = "account";
    else
    {
        HookKey? hk;
        lock (gate) hookKeys.TryGetValue(key, out hk);
        if (hk is null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { detail = "Invalid or missing X-Wax-Key." });
            return;
        }
        ctx.Items["caller"] = "hook";
        ctx.Items["hook"] = hk;
    }
    await next();
});

static bool IsAccount(HttpContext ctx) => (string?)ctx.Items["caller"] == "account";
static IResult Unauthorized(string why) => Results.Json(new { detail = why }, statusCode: 401);

app.MapGet("/api/v1/connect/agents/", (HttpContext ctx) =>
{
    if (!IsAccount(ctx)) return Unauthorized("This endpoint needs the account key.");
    lock (gate) return Results.Json(new { agents = agents.ToList() });
});

app.MapPost("/api/v1/connect/agents/", (HttpContext ctx, CreateAgentBody body) =>
{
    if (!IsAccount(ctx)) return Unauthorized("This endpoint needs the account key.");
    var name = (body.Name ?? "").Trim();
    if (name.Length == 0) return Results.Json(new { detail = "name is required." }, statusCode: 400);
    var type = string.IsNullOrWhiteSpace(body.AgentType) ? "mcp" : body.AgentType.Trim();
    lock (gate)
    {
        var baseSlug = Slugify(name);
        var slug = baseSlug;
        for (var n = 2; agents.Any(a => a.Slug == slug); n++) slug = $"{baseSlug}-{n}";
        var agent = new Agent(slug, name, type);
        agents.Add(agent);
        return Results.Json(agent, statusCode: 201);
    }
});

app.MapPost("/api/v1/connect/agents/{slug}/create-hook-key/", (HttpContext ctx, string slug, HookKeyBody body) =>
{
    if (!IsAccount(ctx)) return Unauthorized("This endpoint needs the account key.");
    lock (gate)
    {
        if (!agents.Any(a => a.Slug == slug))
            return Results.Json(new { detail = $"No agent '{slug}'." }, statusCode: 404);
        var key = "wax_pk_" + RandomNumberGenerator.GetHexString(32, lowercase: true);
        var label = body.Label ?? "";
        hookKeys[key] = new HookKey(slug, label, body.ToolProfile ?? "");
        return Results.Json(new { api_key = key, label }, statusCode: 201);
    }
});

app.MapGet("/api/v1/connect/agents/me/", (HttpContext ctx) =>
{
    // Only a hook key names an agent; the account key is not one.
    if (ctx.Items["hook"] is not HookKey hk) return Unauthorized("This endpoint needs a hook key.");
    lock (gate)
    {
        var agent = agents.FirstOrDefault(a => a.Slug == hk.Slug);
        return agent is null ? Unauthorized("The agent of this key is gone.") : Results.Json(agent);
    }
});

app.MapGet("/api/alrolio/v1/endpoint/captures/", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    var limit = 50;
    if (q.ContainsKey("limit") && (!int.TryParse(q["limit"].ToString(), out limit) || limit < 1))
        return Results.Json(new { detail = "limit must be a positive integer." }, statusCode: 400);
    var device = q["hardware_uuid"].ToString();
    var list = captures
        .Where(c => c.DeviceId == device)
        .OrderByDescending(c => DateTimeOffset.TryParse(c.OccurredAt, out var t) ? t : DateTimeOffset.MinValue)
        .Take(limit)
        .ToList();
    return Results.Json(new { captures = list, count = list.Count });
});

app.MapGet("/api/alrolio/v1/endpoint/catalog/", () => Results.Json(new { entries = catalog }));

app.Run();
return 0;

// Lowercase; every run of characters other than ASCII letters and digits becomes one '-'; no
// '-' at either end. A name with nothing usable becomes "agent".
static string Slugify(string name)
{
    var sb = new StringBuilder();
    foreach (var ch in name.ToLowerInvariant())
    {
        if (char.IsAsciiLetterOrDigit(ch)) sb.Append(ch);
        else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
    }
    var slug = sb.ToString().Trim('-');
    return slug.Length == 0 ? "agent" : slug;
}

record Agent(string Slug, string Name, string AgentType);
record HookKey(string Slug, string Label, string ToolProfile);
record CreateAgentBody(string? Name, string? AgentType);
record HookKeyBody(string? Label, string? ToolProfile);
record CatalogEntry(string Tag, string Source, string ServiceName, string Domain);
record DlpFinding(string Type, int Count);
// Field for field the app's CapturesClient.Capture (snake_case names on the wire).
record Capture(long Id, string OccurredAt, string DeviceId, string Hostname, string ProcessName,
    string Provider, string Host, string Path, string Method, string Model, string CaptureTier,
    List<DlpFinding> DlpFindings, int? PromptTokens, int? CompletionTokens);
record Seed(string AccountKey, List<Agent>? Agents, List<Capture>? Captures, List<CatalogEntry>? Catalog);
