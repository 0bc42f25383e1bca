/*
 * Keeps the keys of records the service has accepted and a newest-first list of at most twenty
 * upload attempts, stored as JSON. Record adds keys only on success and always adds an attempt,
 * and the caller then saves. Load restores the same limits on data read from disk, and Save writes
 * to a temporary file first.
 */
using System.Text.Json;

namespace ElvoVan;

internal sealed record UploadAttempt(DateTimeOffset At, string Client, int Characters, int Records, string Outcome, bool Succeeded = false, bool Automatic = false);

internal sealed class UploadJournal
{
    public List<string> UploadedRecords { get; set; } = new();
    public List<UploadAttempt> History { get; set; } = new();

    public void Record(UploadPreview preview, ClientKind client, UploadResult? result, bool automatic = false)
    {
        // A null result, as passed after a failed call, counts as a failure.
        var succeeded = result?.Ok ?? false;
        if (succeeded)
            UploadedRecords = UploadedRecords.Concat(preview.RecordKeys).Distinct(StringComparer.Ordinal).ToList();
        var outcome = succeeded
            ? result!.Duplicate || (result.Batch && result.ImportedCount == 0)
                ? "Already on record."
                : $"Accepted by Syteto ({result.LocationCount} discoveries reported)."
            : "Failed - not marked as uploaded; retry when ready.";
        History.Insert(0, new UploadAttempt(DateTimeOffset.UtcNow, client.ToString(), preview.Characters.Length, preview.Records, outcome, succeeded, automatic));
        History = History.Take(20).ToList();
    }

    public static UploadJournal Load(string path)
    {
        if (!File.Exists(path)) return new UploadJournal();
        var loaded = JsonSerializer.Deserialize<UploadJournal>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("The local upload history could not be read.");
        // JSON missing either property gives null lists, which are replaced so that callers can
        // use them directly.
        loaded.UploadedRecords ??= new();
        loaded.History = (loaded.History ?? new()).Take(20).ToList();
        return loaded;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // Writing a temporary file and then moving it over the target replaces the old history in
        // one step.
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, path, true);
    }

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Syteto", "upload-history.json");
}
