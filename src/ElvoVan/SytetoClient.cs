namespace ElvoVan;

internal sealed record UploadResult(bool Ok, bool Duplicate, bool Batch, int ImportedCount, int LocationCount);

internal sealed record CompanionRelease(string Version, string Sha256, string DownloadUrl);

internal sealed class SytetoApiException(int statusCode, string message) : InvalidOperationException(message)
{
    public int StatusCode { get; } = statusCode;
}
