// Stand-in for the SolviDor API server, which can't be had here: an ASP.NET Core minimal API serving
// only what solvidor-sync calls. The cloud vault is the --vault folder, and its requests need
// "Authorization: Bearer <--token>". The release server serves releases.json and a package zipped at
// start from payload/, signed with a key made at start: not the release key the updater embeds, so
// the updater rejects it, as it should.
//   dotnet run --project stubs/SolviDorApi -- --urls http://127.0.0.1:5080 --vault <folder> --token <token>
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
string vault = Path.GetFullPath(app.Configuration["vault"] ?? throw new ArgumentException("--vault <folder> is required"));
string token = app.Configuration["token"] ?? throw new ArgumentException("--token <token> is required");
Directory.CreateDirectory(vault);

// ---- Cloud vault ----
var activities = new List<object>(); // oldest first
var streams = new ConcurrentDictionary<Channel<string>, byte>();
var uploads = new SemaphoreSlim(1); // one at a time, so uploads of one path don't collide
long lastId = 0;

// Null for a path that is empty or would leave the vault.
string? Resolve(string? path)
{
    if (string.IsNullOrEmpty(path)) return null;
    string full = Path.GetFullPath(Path.Combine(vault, path));
    return full.StartsWith(vault + Path.DirectorySeparatorChar) ? full : null;
}
string Rel(string full) => Path.GetRelativePath(vault, full).Replace('\\', '/');

// Each change goes into the activity list and out to every open event stream.
void Record(string evt, string action, string full)
{
    string path = Rel(full), modified = DateTime.UtcNow.ToString("o");
    long size = File.Exists(full) ? new FileInfo(full).Length : 0;
    lock (activities) activities.Add(new { id = $"act-{Interlocked.Increment(ref lastId)}", action, path, size, modified });
    string data = JsonSerializer.Serialize(new { @event = evt, path, size, modified });
    foreach (var stream in streams.Keys) stream.Writer.TryWrite(data);
    Console.WriteLine($"[Stub] {evt}: {path}");
}

var files = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers.Authorization == $"Bearer {token}" ? await next(context) : Results.Unauthorized());

files.MapGet("/v1/files", (bool? recursive, int? limit) =>
{
    var option = recursive == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
    int max = limit ?? int.MaxValue;
    var directories = Directory.EnumerateDirectories(vault, "*", option).Take(max).Select(d => new { path = Rel(d) }).ToList();
    var entries = Directory.EnumerateFiles(vault, "*", option).Take(max - directories.Count).Select(f => new FileInfo(f))
        .Select(f => new { path = Rel(f.FullName), size = f.Length, modified = f.LastWriteTimeUtc.ToString("o") });
    return Results.Ok(new { directories, files = entries });
});

files.MapGet("/vault/download", (string? path) =>
    Resolve(path) is not { } full ? Results.BadRequest()
    : File.Exists(full) ? Results.File(full, "application/octet-stream") : Results.NotFound());

files.MapPost("/vault/upload", async (string? path, HttpRequest request) =>
{
    if (Resolve(path) is not { } full) return Results.BadRequest();
    await uploads.WaitAsync();
    try
    {
        bool existed = File.Exists(full);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await using (var file = File.Create(full)) await request.Body.CopyToAsync(file);
        Record(existed ? "file_written" : "file_created", existed ? "write" : "create", full);
        return Results.Ok();
    }
    finally { uploads.Release(); }
});

files.MapDelete("/v1/files", (string? path) =>
{
    if (Resolve(path) is not { } full) return Results.BadRequest();
    if (File.Exists(full)) File.Delete(full);
    else if (Directory.Exists(full)) Directory.Delete(full, true);
    else return Results.NotFound();
    Record("file_deleted", "delete", full);
    return Results.Ok();
});

files.MapPost("/v1/files/move", (MoveRequest move) =>
{
    if (Resolve(move.From) is not { } from || Resolve(move.To) is not { } to) return Results.BadRequest();
    if (!File.Exists(from) && !Directory.Exists(from)) return Results.NotFound();
    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
    if (File.Exists(from)) File.Move(from, to, true); else Directory.Move(from, to);
    Record("file_deleted", "delete", from);
    Record("file_created", "create", to);
    return Results.Ok();
});

files.MapGet("/v1/activity", (int? limit) =>
{
    lock (activities) return Results.Ok(new { activities = activities.AsEnumerable().Reverse().Take(limit ?? 50).ToList() });
});

// One "data:" line per change, for as long as the client stays connected. The headers go out at once,
// so the client is connected before the first change.
files.MapGet("/v1/events", async (HttpContext context) =>
{
    var stream = Channel.CreateUnbounded<string>();
    streams[stream] = 0;
    context.Response.ContentType = "text/event-stream";
    try
    {
        await context.Response.Body.FlushAsync(context.RequestAborted);
        await foreach (var data in stream.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync($"data: {data}\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException) { }
    finally { streams.TryRemove(stream, out _); }
});

// ---- Release server (no auth) ----
var releases = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "releases.json")))!
    .OrderByDescending(r => r.GetProperty("version").GetString(), Comparer<string?>.Create(CompareSemver)).ToList();
string latest = releases[0].GetProperty("version").GetString()!;
string packageName = $"solvidor-windows-{latest}.zip";
var zip = new MemoryStream();
ZipFile.CreateFromDirectory(Path.Combine(AppContext.BaseDirectory, "payload"), zip);
byte[] package = zip.ToArray();
string sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
using var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
string signature = Convert.ToBase64String(signingKey.SignData(
    Encoding.UTF8.GetBytes($"solvidor-release-v1:windows:{latest}:{sha256}:{package.Length}"),
    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

app.MapGet("/v1/releases/latest", (string? current_version, HttpRequest request) => Results.Ok(new
{
    latest_version = latest,
    update_available = CompareSemver(latest, current_version) > 0,
    missed_releases = releases.Where(r => CompareSemver(r.GetProperty("version").GetString(), current_version) > 0)
        .Select(r => new { version = r.GetProperty("version").GetString(), title = r.GetProperty("title").GetString() }),
    all_releases = releases,
    platform_artifact = new { filename = packageName, url = $"{request.Scheme}://{request.Host}/downloads/{packageName}", size = package.Length, sha256, signature },
}));
app.MapGet("/v1/releases/changelog", () => Results.Ok(new { all_releases = releases }));
app.MapGet($"/downloads/{packageName}", () => Results.File(package, "application/zip", enableRangeProcessing: true));

app.Run();

// The client's rules: three numeric parts, a leading "v" and a "-"/"+" suffix dropped, a part that is
// not a number counts as 0.
static int CompareSemver(string? a, string? b) => Semver(a).Zip(Semver(b), (x, y) => x.CompareTo(y)).FirstOrDefault(c => c != 0);
static int[] Semver(string? version)
{
    string v = (version ?? "").Trim();
    if (v.StartsWith('v') || v.StartsWith('V')) v = v[1..];
    string[] parts = v.Split('-', '+')[0].Split('.');
    return Enumerable.Range(0, 3).Select(i => i < parts.Length && int.TryParse(parts[i], out int n) ? n : 0).ToArray();
}

record MoveRequest(string? From, string? To);
