// Stand-in for the Syteto service, for trying ElvoVan on this machine; not the real service.
// It keeps what it receives in memory and computes every answer from the request.
// Start: dotnet run stubs/SytetoService.cs -- PORT TOKEN [TOKEN ...] [--release ZIP VERSION] [--toc FILE]
#:property PublishAot=false
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var port = int.Parse(args[0]);
var tokens = args.Skip(1).TakeWhile(argument => !argument.StartsWith("--")).ToHashSet();
var release = Option("--release");
var version = Option("--release", 2);
var toc = Option("--toc");
var received = new HashSet<string>();
var recordIds = new HashSet<string>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Syteto stand-in listening on http://127.0.0.1:{port}/");
while (true)
{
    var context = listener.GetContext();
    var (status, body) = Answer(context.Request);
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} -> {status}");
    context.Response.StatusCode = status;
    context.Response.ContentType = body is byte[] ? "application/zip" : body is string text && text.StartsWith('{') ? "application/json" : "text/plain";
    context.Response.OutputStream.Write(body as byte[] ?? Encoding.UTF8.GetBytes((string)body));
    context.Response.Close();
}

string? Option(string name, int position = 1)
{
    var index = Array.IndexOf(args, name);
    return index >= 0 && index + position < args.Length ? args[index + position] : null;
}

(int, object) Answer(HttpListenerRequest request)
{
    var path = request.Url!.AbsolutePath;
    if (request.HttpMethod == "POST" && path == "/api/uploads")
    {
        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ") || !tokens.Contains(authorization["Bearer ".Length..]))
            return (401, "Sign in with a valid access token.");
        string source, sha256;
        try
        {
            var upload = JsonDocument.Parse(new StreamReader(request.InputStream).ReadToEnd()).RootElement;
            source = upload.GetProperty("savedVariables").GetString() ?? "";
            sha256 = upload.GetProperty("sha256").GetString() ?? "";
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (400, "Send JSON with client, sha256 and savedVariables.");
        }
        if (Encoding.UTF8.GetByteCount(source) > 2 * 1024 * 1024)
            return (413, "The upload is larger than 2 MB.");
        if (!Regex.IsMatch(source, @"^\uFEFF?\s*(SytetoDB|WoWForeverAtlasDB|WoWForeverAtlasRetailDB)\s*=\s*\{[\s\S]*\bprofiles\b"))
            return (400, "This is not a Syteto SavedVariables file.");
        var ids = Regex.Matches(source, @"(?:\[""id""\]|\bid)\s*=\s*""([^""]*)""").Select(match => match.Groups[1].Value).ToList();
        var duplicate = !received.Add(sha256);
        var imported = ids.Count(recordIds.Add);
        return (200, JsonSerializer.Serialize(new { ok = true, duplicate, batch = true, importedCount = imported, locationCount = ids.Count }));
    }
    if (request.HttpMethod == "GET" && release is not null && path == "/api/companion/release")
        return (200, JsonSerializer.Serialize(new
        {
            version,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(release))),
            downloadUrl = $"https://updates.example/downloads/ElvoVan-{version}-win-x64.zip"
        }));
    if (request.HttpMethod == "GET" && release is not null && path == $"/downloads/ElvoVan-{version}-win-x64.zip")
        return (200, File.ReadAllBytes(release));
    if (request.HttpMethod == "GET" && toc is not null && Regex.IsMatch(path, "^/api/addon/[A-Za-z]+/toc$"))
        return (200, File.ReadAllText(toc));
    return (404, "Not found.");
}
