/*
 * Talks to the Syteto HTTP service: it uploads a preview's saved variables, fetches an addon
 * table-of-contents text for a client, and reads the latest companion release. Every call goes
 * through SendAsync, which attaches an optional bearer token, reads the whole body as a string,
 * and turns any non-success status into a SytetoApiException. Callers then deserialize the JSON
 * using camelCase, case-insensitive web defaults.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ElvoVan;

internal sealed record UploadResult(bool Ok, bool Duplicate, bool Batch, int ImportedCount, int LocationCount);

internal sealed record CompanionRelease(string Version, string Sha256, string DownloadUrl);

internal sealed class SytetoApiException(int statusCode, string message) : InvalidOperationException(message)
{
    public int StatusCode { get; } = statusCode;
}

// The Syteto service, at SYTETO_API_URL or its public address.
internal sealed class SytetoClient(string? baseAddress = null)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The base address is taken from the constructor argument first, then SYTETO_API_URL, then the
    /// built-in address. Each instance owns one client with a two-minute timeout.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(baseAddress ?? Environment.GetEnvironmentVariable("SYTETO_API_URL") ?? "https://syteto.example/"),
        Timeout = TimeSpan.FromMinutes(2)
    };

    public async Task<UploadResult> UploadAsync(UploadPreview preview, ClientKind client, string? token) =>
        JsonSerializer.Deserialize<UploadResult>(await SendAsync(HttpMethod.Post, "api/uploads", token, new StringContent(JsonSerializer.Serialize(
            new { client = client.ToString(), sha256 = preview.Hash, savedVariables = preview.Source }), Encoding.UTF8, "application/json")), Json)
        ?? throw new JsonException("Syteto sent no upload result.");

    /// <summary>
    /// Returns the body unparsed and sends no token.
    /// </summary>
    public Task<string> AddonTocAsync(ClientKind client) => SendAsync(HttpMethod.Get, $"api/addon/{client}/toc");

    public async Task<CompanionRelease> LatestReleaseAsync() =>
        JsonSerializer.Deserialize<CompanionRelease>(await SendAsync(HttpMethod.Get, "api/companion/release"), Json)
        ?? throw new JsonException("Syteto sent no release.");

    private async Task<string> SendAsync(HttpMethod method, string path, string? token = null, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request);
        // The body is read before the status check so that a failure message can quote it.
        var body = await response.Content.ReadAsStringAsync();
        var status = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
            throw new SytetoApiException(status, $"Syteto answered {status}: {(body.Trim() is { Length: > 0 } message ? message : response.ReasonPhrase)}");
        return body;
    }
}
