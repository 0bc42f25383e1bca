/*
 * Tests the update path. SelfUpdater.ValidateRelease checks an advertised release,
 * VerifyAndExtractAsync checks a downloaded zip against it, AddonVersion reads an addon's .toc
 * version, and CompanionTray limits update notices. The zip test builds a real archive from the
 * test's own assembly in a temporary folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace ElvoVan.Tests;

public class UpdateTests
{
    private const string Hash = "C4A0FE15BC3AFE6EAC0514A410630ACB67355609DA1843D573894B82E08706A2";

    [Fact]
    public void ValidateReleaseTrustsOnlyTheUpdateAddress()
    {
        // An accepted release is an https link on the update host with the release's version in
        // the file name; each refused case below breaks one part of it or of the version and hash.
        Assert.Equal("https://updates.example/downloads/ElvoVan-1.0.1-win-x64.zip",
            SelfUpdater.ValidateRelease(new("1.0.1", Hash, "https://updates.example/downloads/ElvoVan-1.0.1-win-x64.zip")).ToString());
    }

    [Theory]
    [InlineData("1.0.1", Hash, "https://elsewhere.example/downloads/ElvoVan-1.0.1-win-x64.zip", "The update download address is not trusted.")]
    [InlineData("1.0.1", Hash, "http://updates.example/downloads/ElvoVan-1.0.1-win-x64.zip", "The update download address is not trusted.")]
    [InlineData("1.0.1", Hash, "https://updates.example/downloads/ElvoVan-1.0.2-win-x64.zip", "The update download address is not trusted.")]
    [InlineData("1.0.1", "C4A0", "https://updates.example/downloads/ElvoVan-1.0.1-win-x64.zip", "The release has no valid version or verification hash. Please try checking again later.")]
    [InlineData("next", Hash, "https://updates.example/downloads/ElvoVan-next-win-x64.zip", "The release has no valid version or verification hash. Please try checking again later.")]
    public void ValidateReleaseRefusesTheRest(string version, string hash, string url, string message)
    {
        // A hash shorter than 64 hex digits or a version that is not numeric gives the
        // version-or-hash message.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => SelfUpdater.ValidateRelease(new(version, hash, url))).Message);
    }

    [Fact]
    public async Task VerifyAndExtractChecksTheHashAndTheVersion()
    {
        var stage = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var exe = typeof(SelfUpdater).Assembly.Location;
            var zip = Path.Combine(stage, "release.zip");
            // The archive holds the built assembly renamed ElvoVan.exe, and the hash is the zip's
            // SHA-256 as uppercase hex without dashes.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(exe, "ElvoVan.exe");
            string hash;
            using (var input = File.OpenRead(zip)) hash = BitConverter.ToString(SHA256.Create().ComputeHash(input)).Replace("-", "");
            CompanionRelease Release(string version, string sha256) => new(version, sha256, $"https://updates.example/downloads/ElvoVan-{version}-win-x64.zip");

            // A hash that does not match the zip is refused first; with the right hash, 1.0.1
            // fails because the extracted executable's version differs from it, while 1.0.0
            // passes.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SelfUpdater.VerifyAndExtractAsync(zip, stage, Release("1.0.0", new string('0', 64)), default));
            Assert.Equal("Update verification failed. Your current Companion has not been changed.", refused.Message);
            refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SelfUpdater.VerifyAndExtractAsync(zip, stage, Release("1.0.1", hash), default));
            Assert.Equal("The executable version does not match the advertised release.", refused.Message);
            // File.Delete does not throw for a missing file; it clears any ElvoVan.exe the refused
            // run left in the folder before the good run.
            File.Delete(Path.Combine(stage, "ElvoVan.exe"));

            var update = await SelfUpdater.VerifyAndExtractAsync(zip, stage, Release("1.0.0", hash), default);
            Assert.Equal(Path.Combine(stage, "ElvoVan.exe"), update.Executable);
            using var built = File.OpenRead(exe);
            // The returned Sha256 is that of the extracted executable, not of the zip.
            Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(built)).Replace("-", ""), update.Sha256);
        }
        finally
        {
            Directory.Delete(stage, true);
        }
    }

    [Theory]
    [InlineData("## Title: Syteto\n## Version: 1.2\n", "1.2", "1.2.0.0")]
    [InlineData("## Version: 1.2.3-beta\r\n", "1.2.3-beta", "1.2.3.0")]
    [InlineData("## Title: Syteto\n", null, null)]
    [InlineData("## Version: @project-version@\n", null, null)]
    public void AddonVersionReadsTheTocVersion(string toc, string? display, string? number)
    {
        // Display is the '## Version:' value as written; Number keeps the numeric part before '-'
        // padded to four parts, so 1.2 gives 1.2.0.0. No version line, or an unreplaced
        // @project-version@, gives null.
        var version = AddonVersion.FromToc(toc);
        Assert.Equal(display, version?.Display);
        Assert.Equal(number, version?.Number.ToString());
    }

    [Fact]
    public void TrayNotifiesOncePerVersionWhenAllowed()
    {
        using var tray = new CompanionTray(null!, () => { }, () => { }, () => { }, native: false);
        Assert.False(tray.NotifyUpdate("1.0.1", "ElvoVan 1.0.1 is available.", true));
        tray.Enabled = true;
        // A disabled tray, or a call with the last argument false, shows nothing and does not mark
        // 1.0.1 as notified, so the first allowed call still shows it; the repeat is skipped and
        // 1.0.2 shows, two in all.
        Assert.False(tray.NotifyUpdate("1.0.1", "ElvoVan 1.0.1 is available.", false));
        Assert.True(tray.NotifyUpdate("1.0.1", "ElvoVan 1.0.1 is available.", true));
        Assert.False(tray.NotifyUpdate("1.0.1", "ElvoVan 1.0.1 is available.", true));
        Assert.True(tray.NotifyUpdate("1.0.2", "ElvoVan 1.0.2 is available.", true));
        Assert.Equal(2, tray.NotificationCount);
    }
}
