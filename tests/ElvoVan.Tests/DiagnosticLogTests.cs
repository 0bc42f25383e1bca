/*
 * Checks how DiagnosticLog turns exceptions into event categories and how it trims its event list.
 * Each category case gets a fresh log, while the second test feeds one log and reads back Events.
 */
using System.Text.Json;

namespace ElvoVan.Tests;

public class DiagnosticLogTests
{
    [Fact]
    public void EachKindOfErrorHasItsCategory()
    {
        // TaskCanceledException derives from OperationCanceledException yet expects its own
        // category, and FileNotFoundException, an IOException, gets the file read/write category.
        var cases = new (Exception Error, string Category)[]
        {
            (new SytetoApiException(401, ""), "Sign-in or permission required"),
            (new SytetoApiException(403, ""), "Sign-in or permission required"),
            (new SytetoApiException(413, ""), "Upload too large"),
            (new SytetoApiException(429, ""), "Rate limited"),
            (new SytetoApiException(502, ""), "Server error"),
            (new SytetoApiException(400, ""), "Request rejected"),
            (new HttpRequestException(), "Network connection failed"),
            (new TaskCanceledException(), "Timed out or cancelled"),
            (new OperationCanceledException(), "Cancelled"),
            (new UnauthorizedAccessException(), "File permission denied"),
            (new FileNotFoundException(), "File read/write failed"),
            (new JsonException(), "Unreadable JSON response or local data"),
            (new InvalidOperationException(), "Validation or operation state failed"),
            (new ArgumentException(), "Validation or operation state failed"),
            (new NullReferenceException(), "Unexpected operation failure"),
        };
        foreach (var (error, category) in cases)
        {
            var log = new DiagnosticLog();
            log.Record(DiagnosticOperation.Upload, error);
            Assert.Equal(category, Assert.Single(log.Events).Category);
        }
    }

    [Fact]
    public void RepeatsAreRecordedOnceAndOnlyTheLastEightKept()
    {
        var log = new DiagnosticLog();
        log.Record(DiagnosticOperation.Preview, new IOException());
        // Same operation and category as the entry before, so no second event is added; the fourth
        // record repeats the first but follows an Upload entry, so it counts.
        log.Record(DiagnosticOperation.Preview, new FileNotFoundException());
        Assert.Single(log.Events);
        log.Record(DiagnosticOperation.Upload, new IOException());
        log.Record(DiagnosticOperation.Preview, new IOException());
        Assert.Equal(3, log.Events.Count);

        var operations = Enum.GetValues(typeof(DiagnosticOperation)).Cast<DiagnosticOperation>().ToArray();
        for (var index = 0; index < 10; index++)
            log.Record(operations[index % operations.Length], new InvalidOperationException());
        Assert.Equal(8, log.Events.Count);
        // Of 13 events the last eight are loop passes 2 to 9; the expected list wraps back to the
        // first operation after the last, which holds when DiagnosticOperation has six values.
        Assert.Equal([.. operations.Skip(2), .. operations.Take(4)], log.Events.Select(item => item.Operation));
    }
}
