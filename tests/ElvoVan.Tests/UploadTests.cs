/*
 * Tests upload preparation and sending. UploadPreview.Parse reads a SavedVariables file into
 * counts, per-character dates and record keys; UploadJournal keeps attempts and uploaded keys
 * across Save and Load; and SytetoClient posts a preview to a local HttpListener. Keys from an
 * earlier parse or a loaded journal go back into Parse, which leaves those records out of
 * NewRecords.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElvoVan.Tests;

public class UploadTests
{
    /// <summary>
    /// Two profiles with three location records: id x1 appears in both, Arwen's two dates are out
    /// of order, and Borin's record has no date.
    /// </summary>
    internal const string TwoCharacters = """
        SytetoDB = {
          ["profiles"] = {
            ["Arwen - Elune"] = { ["adventurerId"] = "a1", ["character"] = { ["name"] = "Arwen", ["realm"] = "Elune" },
              ["locations"] = { [1] = { ["id"] = "x1", ["capturedAt"] = "2026-11-03T10:00:00Z" }, [2] = { ["id"] = "x2", ["capturedAt"] = "2026-11-01T23:00:00Z" } } },
            ["Borin - Elune"] = { ["adventurerId"] = "a2", ["character"] = { ["name"] = "Borin", ["realm"] = "Elune" },
              ["locations"] = { [1] = { ["id"] = "x1" } } },
          },
        }
        """;

    [Fact]
    public void ParseCountsRecordsNewRecordsAndDates()
    {
        var first = UploadPreview.Parse(TwoCharacters, []);
        // Both counts are 3 because the shared x1 counts once per profile, so keys are not the id
        // alone; Arwen's range runs from the earliest capture date to the latest.
        Assert.Equal((3, 3, 2), (first.Records, first.NewRecords, first.Characters.Length));
        Assert.Equal("2026-11-01 to 2026-11-03 (UTC)", first.Characters[0].Dates);
        Assert.Equal("Adventure dates unavailable", first.Characters[1].Dates);

        var again = UploadPreview.Parse(TwoCharacters, first.RecordKeys.Take(1));
        Assert.Equal(2, again.NewRecords);
    }

    /// <summary>
    /// Each source fails one check: the root table name, a bare function reference such as os.exit,
    /// no profiles, and a location without an id.
    /// </summary>
    [Theory]
    [InlineData("OtherDB = { }", "This is not a valid Syteto SavedVariables data file. Choose the saved Syteto.lua, not the addon source.")]
    [InlineData("SytetoDB = { x = os.exit }", "Executable Lua is not accepted. Choose the SavedVariables file.")]
    [InlineData("SytetoDB = { }", "This file has no Syteto character profiles. Choose WTF / Account / ... / SavedVariables / Syteto.lua.")]
    [InlineData("SytetoDB = { profiles = { p = { adventurerId = 'a', character = { }, locations = { [1] = { capturedAt = 'x' } } } } }", "A record has no ID. Update the addon and save your data again.")]
    public void ParseRefusesWhatIsNotSavedData(string source, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => UploadPreview.Parse(source, [])).Message);
    }

    [Fact]
    public void ParseRefusesMoreThanTwoMegabytes()
    {
        // 2 MB of spaces added to the sample push it past 2 × 1024 × 1024.
        var source = TwoCharacters + new string(' ', 2 * 1024 * 1024);
        Assert.Equal("Syteto.lua is larger than the 2 MB upload limit.",
            Assert.Throws<InvalidOperationException>(() => UploadPreview.Parse(source, [])).Message);
    }

    [Fact]
    public void JournalRecordsOutcomesAndKeepsThem()
    {
        var preview = UploadPreview.Parse(TwoCharacters, []);
        var journal = new UploadJournal();
        // A null result is recorded as a failed attempt and marks nothing as uploaded.
        journal.Record(preview, ClientKind.Retail, null);
        Assert.Empty(journal.UploadedRecords);
        // UploadResult takes ok, duplicate, batch, importedCount and locationCount, in the order
        // of the service JSON below; importedCount 3 gives the accepted outcome, 0 gives Already
        // on record.
        journal.Record(preview, ClientKind.Retail, new UploadResult(true, false, true, 3, 3), automatic: true);
        journal.Record(preview, ClientKind.Retail, new UploadResult(true, false, true, 0, 3));

        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "upload-history.json");
        journal.Save(path);
        var loaded = UploadJournal.Load(path);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
        // History comes back newest first, the reverse of recording order, and after Load every
        // key of the accepted upload counts as uploaded.
        Assert.Equal(["Already on record.", "Accepted by Syteto (3 discoveries reported).", "Failed - not marked as uploaded; retry when ready."],
            loaded.History.Select(attempt => attempt.Outcome));
        Assert.Equal([false, true, false], loaded.History.Select(attempt => attempt.Automatic));
        Assert.Equal(0, UploadPreview.Parse(TwoCharacters, loaded.UploadedRecords).NewRecords);
    }

    [Fact]
    public async Task ClientUploadsAndReportsTheServiceError()
    {
        // Binding port 0 lets the system pick a free port, which is released and then reused for
        // the HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Each request is logged as path, Authorization header and body; only the exact
                // header Bearer good gets the success JSON, and anything else gets 401 with plain
                // text.
                requests.Add($"{context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]} {new StreamReader(context.Request.InputStream).ReadToEnd()}");
                var signedIn = context.Request.Headers["Authorization"] == "Bearer good";
                context.Response.StatusCode = signedIn ? 200 : 401;
                var body = Encoding.UTF8.GetBytes(signedIn ? """{"ok":true,"duplicate":false,"batch":true,"importedCount":2,"locationCount":3}""" : "Sign in first.");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });

        var client = new SytetoClient($"http://127.0.0.1:{port}/");
        var preview = UploadPreview.Parse(TwoCharacters, []);
        Assert.Equal(new UploadResult(true, false, true, 2, 3), await client.UploadAsync(preview, ClientKind.Retail, "good"));
        // The body begins with the client name, the preview's hash and the raw file text under
        // savedVariables.
        Assert.StartsWith($"/api/uploads Bearer good {{\"client\":\"Retail\",\"sha256\":\"{preview.Hash}\",\"savedVariables\":\"SytetoDB", requests[0]);

        // A null token does not match Bearer good, so the listener answers 401 and the client
        // throws with the status and the reply text in its message.
        var refused = await Assert.ThrowsAsync<SytetoApiException>(() => client.UploadAsync(preview, ClientKind.Retail, null));
        Assert.Equal((401, "Syteto answered 401: Sign in first."), (refused.StatusCode, refused.Message));
    }
}
