/*
 * Drives AutoUploadPolicy with observations of a file stamp at chosen seconds after a fixed start,
 * checking when Observe asks for an upload and which state follows. After each upload the test
 * reports Complete or Fail, and later observations show whether and when the policy tries again.
 */
namespace ElvoVan.Tests;

public class AutoUploadPolicyTests
{
    private static readonly DateTimeOffset Start = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly AutoUploadPolicy _policy = new();

    private bool At(int seconds, string? stamp) => _policy.Observe("Syteto.lua", stamp, Start.AddSeconds(seconds));

    [Fact]
    public void UploadsAStampOnceItHasBeenStableForTenSeconds()
    {
        Assert.False(At(0, null));
        Assert.Equal(AutoUploadState.WaitingForFile, _policy.State);
        Assert.False(At(1, "a"));
        // The stamp first appears at 1, so at 10 it has been steady only nine seconds and no
        // upload is asked; at 11 it reaches ten.
        Assert.False(At(10, "a"));
        Assert.Equal(AutoUploadState.WaitingForSave, _policy.State);
        Assert.True(At(11, "a"));
        Assert.Equal(AutoUploadState.Ready, _policy.State);
        _policy.Complete();
        // After Complete the same stamp is not uploaded again; a new stamp restarts the ten-second
        // wait, from 61 to 71.
        Assert.False(At(60, "a"));
        Assert.Equal(AutoUploadState.UpToDate, _policy.State);
        Assert.False(At(61, "b"));
        Assert.True(At(71, "b"));
    }

    [Theory]
    [InlineData(401)]
    [InlineData(403)]
    public void RefusedSignInStopsUntilReset(int status)
    {
        At(0, "a");
        Assert.True(At(10, "a"));
        _policy.Fail(new SytetoApiException(status, "no"), Start.AddSeconds(10));
        // After a 401 or 403, even a new stamp held steady for ten seconds is not uploaded until
        // Reset.
        Assert.False(At(2000, "b"));
        Assert.False(At(2010, "b"));
        Assert.Equal(AutoUploadState.SignInRequired, _policy.State);
        _policy.Reset();
        Assert.Equal(AutoUploadState.Off, _policy.State);
        At(3000, "b");
        Assert.True(At(3010, "b"));
    }

    [Fact]
    public void ARejectedFileIsNotRetried()
    {
        foreach (var error in new Exception[] { new SytetoApiException(400, "bad"), new InvalidOperationException("not saved data") })
        {
            _policy.Reset();
            At(0, "a");
            Assert.True(At(10, "a"));
            _policy.Fail(error, Start.AddSeconds(10));
            Assert.Equal(AutoUploadState.FileNeedsAttention, _policy.State);
            // The failed stamp stays refused however long it waits; only a changed stamp is
            // uploaded, ten seconds after it appears.
            Assert.False(At(5000, "a"));
            At(5001, "b");
            Assert.True(At(5011, "b"));
        }
    }

    [Fact]
    public void PassingFailuresAreRetriedWithGrowingWaits()
    {
        var errors = new Exception[] { new SytetoApiException(500, "down"), new HttpRequestException("offline"), new SytetoApiException(408, "slow"), new SytetoApiException(429, "busy"), new SytetoApiException(503, "down"), new SytetoApiException(500, "down"), new SytetoApiException(500, "down") };
        // Server errors, 408, 429 and network failures lead to RetryLater. Waits double from 30
        // seconds and stop at 900. One second short of each wait Observe still declines, and the
        // next pass expects true exactly when the wait ends: fail at 10, false at 39, true at 40.
        var waits = new[] { 30, 60, 120, 240, 480, 900, 900 };
        At(0, "a");
        var now = 10;
        for (var attempt = 0; attempt < errors.Length; attempt++)
        {
            Assert.True(At(now, "a"));
            _policy.Fail(errors[attempt], Start.AddSeconds(now));
            Assert.Equal(AutoUploadState.RetryLater, _policy.State);
            Assert.False(At(now + waits[attempt] - 1, "a"));
            now += waits[attempt];
        }
    }
}
