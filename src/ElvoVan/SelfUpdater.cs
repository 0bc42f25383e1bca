/*
 * Downloads a Companion release archive, checks it, and hands replacement of the executable to a
 * PowerShell helper. ValidateRelease gates both PrepareAsync and VerifyAndExtractAsync.
 * PrepareAsync streams the archive into a fresh folder under local app data, and
 * VerifyAndExtractAsync compares its SHA-256 with the release, extracts the executable and checks
 * its file version. The resulting PreparedUpdate carries the stage folder, the extracted path and
 * the executable's own hash. LaunchHelperAsync passes these, with the parent process identity, to
 * an embedded script and waits for that script to create a ready file.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ElvoVan;

internal static class SelfUpdater
{
    /// <summary>
    /// Returns the download URI only when the release has a parsable version, a 64-hex-digit hash
    /// and a URL that is https on the default port, on the one expected host, with no user info,
    /// query or fragment, and whose path embeds the same version string. For example, version
    /// "2.1.0" must point at /downloads/ElvoVan-2.1.0-win-x64.zip; any mismatch throws.
    /// </summary>
    internal static Uri ValidateRelease(CompanionRelease release)
    {
        // The `?? ""` makes a null hash fail the regex instead of throwing.
        if (!Version.TryParse(release.Version, out _) ||
            !Regex.IsMatch(release.Sha256 ?? "", "^[a-fA-F0-9]{64}$"))
            throw new InvalidOperationException("The release has no valid version or verification hash. Please try checking again later.");
        if (!Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out Uri downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps || downloadUri.Host != "updates.example" ||
            !downloadUri.IsDefaultPort || downloadUri.UserInfo != "" ||
            downloadUri.AbsolutePath != $"/downloads/ElvoVan-{release.Version}-win-x64.zip" ||
            downloadUri.Fragment != "" || downloadUri.Query != "")
            throw new InvalidOperationException("The update download address is not trusted.");
        return downloadUri;
    }

    internal static async Task<PreparedUpdate> PrepareAsync(
        CompanionRelease release,
        Action<string> progress,
        CancellationToken cancellationToken)
    {
        var downloadUri = ValidateRelease(release);
        // A new GUID folder for each attempt keeps separate attempts from sharing files.
        var stage = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Syteto", "Updates", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var zip = Path.Combine(stage, "release.zip");
        // Any failure below, including cancellation, deletes the whole stage folder before the
        // exception is rethrown.
        try
        {
            progress($"Downloading Companion {release.Version}...");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            const long maximumArchive = 120L * 1024L * 1024L;
            // The timestamp query is appended after validation, so the validated URI itself stays
            // query-free; ResponseHeadersRead lets the body be streamed and size-limited rather
            // than buffered whole.
            using var response = await http.GetAsync($"{downloadUri}?update={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}", HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // RequestMessage.RequestUri holds the final URI after any redirects HttpClient
            // followed, so this checks where the bytes actually came from.
            var completedUri = response.RequestMessage?.RequestUri;
            if (completedUri == null || completedUri.Scheme != Uri.UriSchemeHttps || completedUri.Host != "updates.example")
                throw new InvalidOperationException("Update redirected outside Syteto.");
            var total = response.Content.Headers.ContentLength;
            // When ContentLength is absent the comparison with null is false, and only the running
            // count in the loop enforces the limit.
            if (total > maximumArchive) throw new InvalidOperationException("The update package is unexpectedly large.");
            using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            using (var destination = File.Create(zip))
            {
                var buffer = new byte[81920];
                long received = 0;
                int previousPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    received += read;
                    // The check runs before the chunk is written, so the file on disk never
                    // exceeds the 120 MB limit.
                    if (received > maximumArchive) throw new InvalidOperationException("The update package is unexpectedly large.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // With a known length this is a percentage, e.g. 30 MB of 120 MB gives 25;
                    // without one it is whole megabytes received, and the message wording switches
                    // to match.
                    var percent = total is > 0 ? (int)(100L * received / total.Value) : (int)(received / (1024L * 1024L));
                    // Reporting only when the number changes avoids a progress callback for every
                    // buffer.
                    if (percent != previousPercent)
                    {
                        progress(total is > 0 ? $"Downloading Companion {release.Version}: {percent}%" : $"Downloading Companion: {percent} MB");
                        previousPercent = percent;
                    }
                }
            }
            progress("Verifying the update package...");
            return await VerifyAndExtractAsync(zip, stage, release, cancellationToken);
        }
        catch { Directory.Delete(stage, true); throw; }
    }

    internal static async Task<PreparedUpdate> VerifyAndExtractAsync(
        string zip, string stage, CompanionRelease release, CancellationToken cancellationToken)
    {
        // Repeats the release checks so the hash compared below is well-formed even when this
        // method is called on its own.
        ValidateRelease(release);
        using (var input = File.OpenRead(zip))
        {
            // ToHexString yields uppercase digits, hence the case-insensitive comparison with the
            // release hash.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(input, cancellationToken));
            if (!hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Update verification failed. Your current Companion has not been changed.");
        }

        using var archive = ZipFile.OpenRead(zip);
        // Only an entry named exactly ElvoVan.exe at the archive root is used; SingleOrDefault
        // throws if that name occurs more than once.
        var entry = archive.Entries.SingleOrDefault(e => e.FullName == "ElvoVan.exe");
        if (entry == null) throw new InvalidOperationException("The update has no Companion executable.");
        // Length is the uncompressed size the entry declares, capped at 300 MB.
        if (entry.Length is <= 0 or > 300L * 1024L * 1024L) throw new InvalidOperationException("The update executable has an invalid size.");
        var extracted = Path.Combine(stage, "ElvoVan.exe");
        entry.ExtractToFile(extracted);
        // A Build or Revision missing from the release version parses as -1, so Math.Max maps it
        // to 0; e.g. release "2.1" requires file version 2.1.0.0.
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(extracted).FileVersion, out var actualVersion) ||
            !Version.TryParse(release.Version, out var expectedVersion) ||
            actualVersion.Major != expectedVersion.Major || actualVersion.Minor != expectedVersion.Minor ||
            actualVersion.Build != Math.Max(0, expectedVersion.Build) ||
            actualVersion.Revision != Math.Max(0, expectedVersion.Revision))
            throw new InvalidOperationException("The executable version does not match the advertised release.");
        // The hash of the extracted executable, not of the archive, is what the helper later
        // receives as -ExpectedHash.
        using var extractedFile = File.OpenRead(extracted);
        return new PreparedUpdate(
            stage,
            extracted,
            Convert.ToHexString(await SHA256.HashDataAsync(extractedFile, cancellationToken)));
    }

    /// <summary>
    /// Checks that the target folder is writable, writes the embedded script into the stage folder,
    /// starts Windows PowerShell on it, then polls up to 100 times at 100 ms, about 10 seconds, for
    /// the ready file.
    /// </summary>
    internal static async Task LaunchHelperAsync(
        PreparedUpdate update,
        string target,
        int parentId,
        long parentStarted,
        CancellationToken cancellationToken,
        bool quietErrors = false)
    {
        target = Path.GetFullPath(target);
        var targetFolder = Path.GetDirectoryName(target)!;
        // Creating and deleting a throwaway file makes a missing write permission surface here as
        // an exception, before any helper is started.
        var probe = Path.Combine(targetFolder, ".syteto-write-" + Guid.NewGuid().ToString("N"));
        using (File.Create(probe)) { }
        File.Delete(probe);
        var script = Path.Combine(update.Directory, "SelfUpdate.ps1");
        using (var input = typeof(SelfUpdater).Assembly.GetManifestResourceStream("ElvoVan.SelfUpdate.ps1")
            ?? throw new InvalidOperationException("The update helper is missing."))
        using (var output = File.Create(script))
            await input.CopyToAsync(output, cancellationToken);
        var readyPath = Path.Combine(update.Directory, "ready");

        // The full path under the system folder is used rather than a PATH lookup for
        // powershell.exe.
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each entry as its own argument, so paths containing spaces reach the
        // script intact.
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
            "-ParentProcessId", parentId.ToString(), "-ParentStarted", parentStarted.ToString(),
            "-SourcePath", update.Executable, "-TargetPath", target, "-ExpectedHash", update.Sha256,
            "-ReadyPath", readyPath
        })
            startInfo.ArgumentList.Add(argument);
        if (quietErrors) startInfo.ArgumentList.Add("-NoErrorDialog");
        using var helper = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The update helper could not start.");

        for (int i = 0; i < 100; i++)
        {
            // On success the method returns while the helper keeps running; disposing the Process
            // object does not stop the process.
            if (File.Exists(readyPath)) return;
            if (helper.HasExited)
                throw new InvalidOperationException("The update helper could not prepare the restart. Your current Companion is unchanged.");
            await Task.Delay(100, cancellationToken);
        }
        // After the timeout a still-running helper is killed so it does not go on to act after the
        // caller has been told the update failed.
        if (!helper.HasExited) helper.Kill();
        throw new InvalidOperationException("The update helper did not become ready. Your current Companion is unchanged.");
    }
}
