/*
 * Gives the app a notification-area presence and a short in-memory error history. CompanionTray
 * builds a tray icon and context menu whose items, double-click and balloon click call back into
 * the caller's open, update-check and exit actions, and it shows each update balloon at most once
 * per key. DiagnosticLog reduces exceptions to fixed category phrases, keeping only time,
 * operation and category, and holds the newest eight entries.
 */
using System.ComponentModel;

namespace ElvoVan;

internal sealed class CompanionTray : IDisposable
{
    private readonly NotifyIcon? _icon;
    private readonly ContextMenuStrip? _menu;
    /// <summary>
    /// Keys whose balloon has already been shown, compared ordinally, so keys differing only in
    /// case count separately.
    /// </summary>
    private readonly HashSet<string> _notified = new(StringComparer.Ordinal);
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        // Toggling also shows or hides the icon; without a native icon only the flag changes.
        set { _enabled = value; if (_icon is not null) _icon.Visible = value; }
    }
    internal int NotificationCount => _notified.Count;

    public CompanionTray(Icon icon, Action open, Action checkUpdates,
        Action exit, bool native = true)
    {
        // With native false no menu or icon exists, so Enabled and NotifyUpdate run on flags and
        // keys alone.
        if (!native) return;
        _menu = new() { BackColor = Color.FromArgb(29, 22, 16), ForeColor = Color.FromArgb(245, 229, 184), ShowImageMargin = false };
        _menu.Items.Add("Open ElvoVan", null, (_, _) => open());
        // The window is opened before the check runs, so its result has somewhere to appear.
        _menu.Items.Add("Check for updates", null, (_, _) => { open(); checkUpdates(); });
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Exit", null, (_, _) => exit());
        _icon = new()
        {
            Icon = icon,
            Text = "ElvoVan",
            ContextMenuStrip = _menu
        };
        _icon.DoubleClick += (_, _) => open();
        _icon.BalloonTipClicked += (_, _) => open();
    }

    public bool NotifyUpdate(string key, string message,
        bool notificationsEnabled)
    {
        // The Add comes last, so a call blocked by either flag does not use up the key; a repeated
        // key fails Add and returns false.
        if (!Enabled || !notificationsEnabled || !_notified.Add(key)) return false;
        try
        {
            _icon?.ShowBalloonTip(6_000, "Syteto update available", message,
                ToolTipIcon.Info);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception
                or ArgumentException)
        {
            // The key is released on failure so a later call for the same update can try again.
            _notified.Remove(key);
            return false;
        }
    }

    public void Dispose()
    {
        // Hides the icon first so it does not linger in the tray after disposal.
        Enabled = false;
        _icon?.Dispose();
        _menu?.Dispose();
    }
}

internal sealed record SafeDiagnosticEvent(
    DateTimeOffset At,
    DiagnosticOperation Operation,
    string Category);

internal sealed class DiagnosticLog
{
    private readonly List<SafeDiagnosticEvent> _events = [];
    public IReadOnlyList<SafeDiagnosticEvent> Events => _events;

    public void Record(DiagnosticOperation operation, Exception error)
    {
        // Order matters: TaskCanceledException derives from OperationCanceledException and must
        // come first. For example, status 404 gives "Request rejected" and 503 gives "Server
        // error".
        var category = error switch
        {
            SytetoApiException api => api.StatusCode is 401 or 403
                ? "Sign-in or permission required"
                : api.StatusCode is 413 ? "Upload too large"
                : api.StatusCode is 429 ? "Rate limited"
                : api.StatusCode >= 500 ? "Server error" : "Request rejected",
            HttpRequestException => "Network connection failed",
            TaskCanceledException => "Timed out or cancelled",
            OperationCanceledException => "Cancelled",
            UnauthorizedAccessException => "File permission denied",
            IOException => "File read/write failed",
            System.Text.Json.JsonException => "Unreadable JSON response or local data",
            InvalidOperationException or ArgumentException => "Validation or operation state failed",
            _ => "Unexpected operation failure"
        };

        // Only the newest entry is compared, so the same failure repeated within five minutes is
        // kept once, but A, B, A still records three entries.
        var latest = _events.LastOrDefault();
        if (latest is not null && latest.Operation == operation
            && latest.Category == category && DateTimeOffset.UtcNow - latest.At < TimeSpan.FromMinutes(5))
        {
            return;
        }
        _events.Add(new SafeDiagnosticEvent(
            DateTimeOffset.UtcNow, operation, category));
        // Drops the oldest entry so the list never exceeds eight.
        if (_events.Count > 8) _events.RemoveAt(0);
    }
}

internal sealed record DiagnosticSnapshot(
    ClientKind Client, AddonVersion? Installed, AddonVersion? Latest,
    WowRunState GameState, bool GameFolderPresent, bool SavedFilePresent,
    bool Connected, int Setups, bool Tray, bool Notifications,
    int? PreviewRecords, int? PreviewCharacters, bool? LastUploadSucceeded,
    bool AutoUpload = false, AutoUploadState AutoState = AutoUploadState.Off);

internal enum DiagnosticOperation { Preview, Upload, AutoUpload, AddonCheck, UpdateCheck, Update }

internal enum WowRunState { NotRunning, Running }
