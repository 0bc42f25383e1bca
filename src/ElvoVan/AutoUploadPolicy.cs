/*
 * Gates automatic uploads of a watched file. Callers poll Observe with the target and the file's
 * current stamp, upload when it returns true, then report Uploading and either Complete or Fail.
 * Fields kept between calls track the last handled stamp, a ten-second quiet period after each
 * stamp change, retry backoff and an auth block, while State says why nothing is happening.
 */
namespace ElvoVan;

internal sealed class AutoUploadPolicy
{
    private string? _target;
    private string? _stamp;
    private string? _handled;
    private DateTimeOffset _stableSince;
    private DateTimeOffset _nextAttempt;
    private int _failures;
    private bool _authBlocked;

    public AutoUploadState State { get; private set; }

    public void Reset() { _target = _stamp = _handled = null; _stableSince = _nextAttempt = default; _failures = 0; _authBlocked = false; State = AutoUploadState.Off; }

    public bool Observe(string target, string? stamp, DateTimeOffset now)
    {
        // Switching targets drops all history, including an auth block.
        if (_target != target) { Reset(); _target = target; }
        if (_authBlocked) { State = AutoUploadState.SignInRequired; return false; }
        if (stamp == null) { _stamp = null; State = AutoUploadState.WaitingForFile; return false; }
        // A new stamp restarts the ten-second wait and makes the file eligible again.
        if (_stamp != stamp) { _stamp = stamp; _handled = null; _stableSince = now; }
        if (_handled == stamp) { return false; }
        if (now < _nextAttempt) { State = AutoUploadState.RetryLater; return false; }
        if (now - _stableSince < TimeSpan.FromSeconds(10)) { State = AutoUploadState.WaitingForSave; return false; }
        State = AutoUploadState.Ready;
        return true;
    }

    public void Uploading() => State = AutoUploadState.Uploading;

    public void Complete() { _handled = _stamp; _failures = 0; _nextAttempt = default; State = AutoUploadState.UpToDate; }

    public void Fail(Exception error, DateTimeOffset now)
    {
        if (error is SytetoApiException api && api.StatusCode is 401 or 403)
        {
            _authBlocked = true;
            State = AutoUploadState.SignInRequired;
            return;
        }
        // Other 4xx replies except 408 and 429, and local invalid-operation errors, mark this
        // stamp handled, so it is not retried until the file changes.
        var rejected = error is InvalidOperationException and not SytetoApiException ||
            (error is SytetoApiException remote && remote.StatusCode is >= 400 and < 500 and not (408 or 429));
        if (rejected || error is ArgumentException or UnauthorizedAccessException)
        {
            _handled = _stamp; State = AutoUploadState.FileNeedsAttention; return;
        }
        _failures = Math.Min(_failures + 1, 6);
        // The backoff doubles from 30 seconds (30, 60, 120, 240, 480) and stays at the 900-second
        // cap from the sixth failure on.
        _nextAttempt = now.AddSeconds(Math.Min(900, 30 * Math.Pow(2, _failures - 1)));
        State = AutoUploadState.RetryLater;
    }
}

internal enum AutoUploadState { Off, WaitingForFile, WaitingForSave, Ready, Uploading, UpToDate, RetryLater, SignInRequired, FileNeedsAttention }
