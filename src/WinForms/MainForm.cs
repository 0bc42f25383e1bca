/*
 * Runs a window for choosing a game setup, signing in and uploading the addon's saved-variables
 * file, as a five-column grid built by Row. Every edit to the setup goes through Choose, which
 * saves the settings, resets the auto-upload policy and redraws the controls through ShowSetup.
 * While ShowSetup runs, _showing keeps the change handlers from feeding those writes back into
 * Choose. A two-second timer refreshes the game label and calls Watch, which asks the policy
 * whether the file has settled and then runs the same Upload path as the button. Upload reads the
 * file through Preview, sends it through the client and records the outcome in the journal. Addon
 * and companion version checks start from the constructor, and closing the window hides it to the
 * tray unless Exit set _exiting.
 */
using System.Diagnostics;
using System.Text;

namespace ElvoVan;

internal sealed record CharacterPreview(string Name, string Realm, int Records, int NewRecords, string Dates);

internal sealed class MainForm : SytetoWindow
{
    /// <summary>
    /// Palette shared by the static control factories at the end of the class.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(245, 229, 184), Gold = Color.FromArgb(229, 190, 113),
        Field = Color.FromArgb(29, 22, 16), ButtonFace = Color.FromArgb(49, 33, 20), Border = Color.FromArgb(125, 89, 39);

    private readonly CompanionSettings _settings = CompanionSettings.Load();
    private readonly UploadJournal _journal = UploadJournal.Load(UploadJournal.DefaultPath);
    private readonly SytetoClient _service = new();
    private readonly AutoUploadPolicy _policy = new();
    private readonly DiagnosticLog _log = new();
    private readonly CompanionTray _tray;
    private readonly System.Windows.Forms.Timer _watch = new() { Interval = 2000 };
    /// <summary>
    /// Column 0 holds the row label and columns 1 to 4 hold controls; the column style loop in the
    /// constructor gives column 1 all the spare width.
    /// </summary>
    private readonly TableLayoutPanel _layout = new() { ColumnCount = 5, AutoScroll = true, Padding = new Padding(12), BackColor = Color.FromArgb(15, 11, 9) };
    private readonly ComboBox _clientKind = Choice(), _setups = Choice();
    /// <summary>
    /// Entry(150) and Entry(120) give read-only multi-line boxes of that height, and the rest are
    /// single-line boxes.
    /// </summary>
    private readonly TextBox _gameRoot = Entry(), _savedPath = Entry(), _token = Entry(), _previewText = Entry(150), _historyText = Entry(120);
    private readonly Label _status = Note(), _signedIn = Note(), _autoState = Note(), _addon = Note(), _companion = Note(), _game = Note();
    private readonly CheckBox _autoUpload = Check("Upload automatically"), _closeToTray = Check("Close to tray"), _notifyUpdates = Check("Notify about updates");
    private readonly Button _update;
    private WowInstallation _setup;
    private UploadPreview? _preview;
    private AddonVersion? _installed, _latest;
    private CompanionRelease? _release;
    /// <summary>
    /// _showing guards the change handlers during ShowSetup, _uploading stops uploads from
    /// overlapping, and _exiting lets OnFormClosing really close instead of hiding.
    /// </summary>
    private bool _showing, _uploading, _exiting;

    public MainForm()
    {
        Text = "ElvoVan";
        Size = new Size(860, 760);
        MinimumSize = new Size(640, 480);
        _setup = _settings.EnsureInstallation();
        // The tray callbacks restore and focus the window, run an update check, or exit, and the
        // tray is active only while close-to-tray is on.
        _tray = new CompanionTray(Icon, () => { Show(); WindowState = FormWindowState.Normal; Activate(); }, async () => await CheckUpdates(), Exit)
        {
            Enabled = _settings.CloseToTray
        };
        _update = Command("Update", async () => await InstallUpdate());
        _update.Enabled = false;
        _token.UseSystemPasswordChar = true;
        // The items are boxed enum values, so the `is ClientKind` pattern in the handler below
        // matches them.
        _clientKind.Items.AddRange(Enum.GetValues(typeof(ClientKind)).Cast<object>().ToArray());
        _closeToTray.Checked = _settings.CloseToTray;
        _notifyUpdates.Checked = _settings.NotifyUpdates;

        _clientKind.SelectedIndexChanged += (_, _) =>
        {
            // Switching client passes that client's default folder to ForClient and makes the
            // returned setup current.
            if (!_showing && _clientKind.SelectedItem is ClientKind client)
                Choose(_settings.ForClient(client, UsualGameFolder(client)));
        };
        _setups.SelectedIndexChanged += (_, _) => { if (!_showing && _setups.SelectedItem is WowInstallation setup) Choose(setup); };
        // Edits change the current setup in place and pass the same object to Choose, so the addon
        // check is not rerun on every keystroke, but each keystroke still saves settings and
        // resets the policy.
        _gameRoot.TextChanged += (_, _) => { if (!_showing) { _setup.GameRoot = _gameRoot.Text; Choose(_setup); } };
        _savedPath.TextChanged += (_, _) => { if (!_showing) { _setup.SavedVariablesPath = _savedPath.Text; Choose(_setup); } };
        _autoUpload.CheckedChanged += (_, _) => { if (!_showing) { _setup.AutoUpload = _autoUpload.Checked; Choose(_setup); } };
        // The option is both saved and applied to the tray at once, so the next close honours it.
        _closeToTray.CheckedChanged += (_, _) => { _settings.CloseToTray = _tray.Enabled = _closeToTray.Checked; _settings.Save(); };
        _notifyUpdates.CheckedChanged += (_, _) => { _settings.NotifyUpdates = _notifyUpdates.Checked; _settings.Save(); };
        _watch.Tick += async (_, _) => { _game.Text = GameState() == WowRunState.Running ? "Game running" : "Game not running"; await Watch(); };

        // With widths 0,100,0,0,0 the first column and the last three size to their content, and
        // column 1 takes 100 percent of what is left.
        foreach (var width in new[] { 0, 100, 0, 0, 0 })
            _layout.ColumnStyles.Add(width == 0 ? new ColumnStyle(SizeType.AutoSize) : new ColumnStyle(SizeType.Percent, width));
        Row("Client", _clientKind, _game);
        Row("Setup", _setups, Command("Save as", SaveAs), Command("Rename", Rename), Command("Forget", Forget));
        Row("Game folder", _gameRoot, Command("Browse", BrowseGameFolder));
        Row("Syteto.lua", _savedPath, Command("Browse", BrowseSavedVariables));
        Row("Access token", _token, Command("Sign in", SignIn), Command("Sign out", SignOut), _signedIn);
        // The error that Preview returns is dropped here, because Preview already shows it in the
        // preview box.
        Row("", Command("Preview", () => Preview()), Command("Upload", async () => await Upload(false)));
        Row("", Flow(_autoUpload, _autoState));
        Row("", _status);
        Row("Addon", _addon, Command("Check addon", async () => await CheckAddon()));
        Row("Companion", _companion, Command("Check for updates", async () => await CheckUpdates()), _update);
        Row("", Flow(_closeToTray, _notifyUpdates), Command("Copy diagnostics", CopyDiagnostics));
        Row("Preview", _previewText);
        Row("History", _historyText);
        SetWindowContent(_layout);

        ShowSetup();
        ShowSignIn();
        ShowHistory();
        _watch.Start();
        // Both checks catch their own exceptions and write them to labels, so discarding the tasks
        // loses no error.
        _ = CheckAddon();
        _ = CheckUpdates();
    }

    private static string UsualGameFolder(ClientKind client) => client == ClientKind.Retail
        ? @"C:\Program Files (x86)\World of Warcraft\_retail_"
        : @"C:\Program Files\Ascension Launcher\resources\client";

    /// <summary>
    /// changed decides whether the addon check must run again for a different setup.
    /// </summary>
    private void Choose(WowInstallation setup)
    {
        var changed = setup != _setup;
        _setup = setup;
        _settings.Remember(setup);
        _settings.Save();
        // The policy is reset so auto-upload state starts fresh for the new path or flag instead
        // of carrying a retry or up-to-date state over.
        _policy.Reset();
        ShowSetup();
        if (changed) _ = CheckAddon();
    }

    private void ShowSetup()
    {
        _showing = true;
        _clientKind.SelectedItem = _setup.Client;
        _setups.Items.Clear();
        // Only setups of the current client are listed, so switching client also replaces the
        // list.
        _setups.Items.AddRange(_settings.Installations.Where(item => item.Client == _setup.Client).ToArray());
        _setups.SelectedItem = _setup;
        _gameRoot.Text = _setup.GameRoot ?? "";
        _savedPath.Text = _setup.SavedVariablesPath ?? "";
        _autoUpload.Checked = _setup.AutoUpload;
        ShowAutoState();
        _showing = false;
    }

    private void SaveAs()
    {
        // Ask returns null on cancel, and the `{ } name` pattern then skips the save; settings
        // errors reach the status line through Attempt.
        if (Ask("Save setup as", "") is { } name) Attempt(() => Choose(_settings.SaveAs(_setup, name)));
    }

    private void Rename()
    {
        if (Ask("Rename setup", _setup.Name) is { } name) Attempt(() => { _settings.Rename(_setup, name); Choose(_setup); });
    }

    private void Forget() => Attempt(() => Choose(_settings.Forget(_setup)));

    /// <summary>
    /// Only InvalidOperationException is turned into a status message; any other exception still
    /// propagates to the caller.
    /// </summary>
    private void Attempt(Action action)
    {
        try { action(); }
        catch (InvalidOperationException error) { Show(error.Message); }
    }

    private void Show(string message) => _status.Text = message;

    private void SignIn()
    {
        // The token is moved out of the box and the box is cleared, and the policy is reset so a
        // sign-in-required state can clear.
        _settings.AccessToken = _token.Text;
        _token.Clear();
        _settings.Save();
        _policy.Reset();
        ShowSignIn();
    }

    private void SignOut()
    {
        _settings.AccessToken = null;
        _settings.Save();
        ShowSignIn();
    }

    private void ShowSignIn() => _signedIn.Text = _settings.AccessToken is null ? "Signed out" : "Signed in";

    /// <summary>
    /// Returns the error instead of throwing so that Upload and Watch can pass it on to the
    /// auto-upload policy; on failure _preview is cleared.
    /// </summary>
    private Exception? Preview()
    {
        try
        {
            // The journal's uploaded keys are passed in so NewRecords counts only records not yet
            // accepted; a missing path becomes "", which makes ReadAllText throw into the catch.
            _preview = UploadPreview.Parse(File.ReadAllText(_setup.SavedVariablesPath ?? ""), _journal.UploadedRecords);
            // Line endings are first folded to "\n" and then expanded to Environment.NewLine, so
            // the TextBox shows breaks whatever the summary used.
            _previewText.Text = $"{_preview.Summary}\n\n{_preview.Records} records, {_preview.NewRecords} new".Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            return null;
        }
        catch (Exception error)
        {
            _preview = null;
            _previewText.Text = error.Message;
            _log.Record(DiagnosticOperation.Preview, error);
            return error;
        }
    }

    private async Task<Exception?> Upload(bool automatic)
    {
        // An upload already in flight makes this call return null, which looks like success to the
        // caller.
        if (_uploading) return null;
        if (Preview() is { } unreadable) return unreadable;
        _uploading = true;
        // Preview and client are captured before the await so that a setup change during the
        // upload cannot alter what gets journaled.
        var preview = _preview!;
        var client = _setup.Client;
        Exception? failure = null;
        UploadResult? result = null;
        try { result = await _service.UploadAsync(preview, client, _settings.AccessToken); }
        catch (Exception error)
        {
            failure = error;
            _log.Record(automatic ? DiagnosticOperation.AutoUpload : DiagnosticOperation.Upload, error);
        }
        // Failures are journaled too, with a null result, so the history shows them, and the
        // journal is saved after every attempt.
        _journal.Record(preview, client, result, automatic);
        _journal.Save(UploadJournal.DefaultPath);
        _uploading = false;
        // History[0] is the entry Record just inserted, so the status shows this attempt's outcome
        // unless the upload threw.
        Show(failure?.Message ?? _journal.History[0].Outcome);
        ShowHistory();
        // Previewing again recounts new records against the keys that a successful upload just
        // added.
        Preview();
        return failure;
    }

    /// <summary>
    /// Runs on each timer tick and uploads only when the policy says the file is ready;
    /// ShowAutoState runs before the upload so the label shows progress during it.
    /// </summary>
    private async Task Watch()
    {
        if (!_setup.AutoUpload || _uploading) return;
        var target = _setup.SavedVariablesPath ?? "";
        var file = new FileInfo(target);
        // The stamp combines last write ticks and length, for example "<ticks>/4096" for a
        // 4096-byte file, and is null when the file is missing, so that the policy can compare
        // successive ticks.
        var stamp = File.Exists(target) ? $"{file.LastWriteTimeUtc.Ticks}/{file.Length}" : null;
        if (_policy.Observe(target, stamp, DateTimeOffset.UtcNow))
        {
            _policy.Uploading();
            ShowAutoState();
            // The error from Upload, whether a read or a service failure, goes to Fail with the
            // current time; a null result counts as complete.
            if (await Upload(true) is { } error) _policy.Fail(error, DateTimeOffset.UtcNow);
            else _policy.Complete();
        }
        ShowAutoState();
    }

    /// <summary>
    /// Ready and Uploading both read "Uploading", and any state not listed reads "Off".
    /// </summary>
    private void ShowAutoState() => _autoState.Text = _policy.State switch
    {
        AutoUploadState.WaitingForFile => "Waiting for the file",
        AutoUploadState.WaitingForSave => "Waiting for the game to finish saving",
        AutoUploadState.Ready or AutoUploadState.Uploading => "Uploading",
        AutoUploadState.UpToDate => "Up to date",
        AutoUploadState.RetryLater => "Retrying later",
        AutoUploadState.SignInRequired => "Sign in required",
        AutoUploadState.FileNeedsAttention => "The file needs attention",
        _ => "Off"
    };

    private async Task CheckAddon()
    {
        try
        {
            var toc = Path.Combine(_setup.GameRoot ?? "", "Interface", "AddOns", "Syteto", "Syteto.toc");
            _installed = File.Exists(toc) ? AddonVersion.FromToc(File.ReadAllText(toc)) : null;
            // _latest is cleared before the network call so that a failed fetch leaves no stale
            // latest version for the label or the diagnostics.
            _latest = null;
            _latest = AddonVersion.FromToc(await _service.AddonTocAsync(_setup.Client));
            // "Update available" appears only when both versions are known and the latest Number
            // is greater than the installed one.
            _addon.Text = $"Installed: {_installed?.Display ?? "not installed"}    Latest: {_latest?.Display ?? "unknown"}"
                + (_installed is not null && _latest is not null && _latest.Number > _installed.Number ? $"    Update available: {_latest.Display}" : "");
        }
        catch (Exception error)
        {
            _addon.Text = $"Installed: {_installed?.Display ?? "not installed"}    Latest: {error.Message}";
            _log.Record(DiagnosticOperation.AddonCheck, error);
        }
    }

    private async Task CheckUpdates()
    {
        try
        {
            var running = typeof(MainForm).Assembly.GetName().Version;
            var release = await _service.LatestReleaseAsync();
            // A release version that does not parse, or is not newer than the running assembly,
            // leaves _release null, which disables the Update button.
            _release = Version.TryParse(release.Version, out var offered) && offered > running ? release : null;
            _update.Enabled = _release is not null;
            // ToString(3) shows only major, minor and build.
            _companion.Text = _release is null ? $"ElvoVan {running.ToString(3)} is up to date." : $"ElvoVan {release.Version} is available.";
            if (_release is not null) _tray.NotifyUpdate(release.Version, _companion.Text, _settings.NotifyUpdates);
        }
        catch (Exception error)
        {
            _companion.Text = error.Message;
            _log.Record(DiagnosticOperation.UpdateCheck, error);
        }
    }

    private async Task InstallUpdate()
    {
        if (_release is null) return;
        try
        {
            // Progress text from the preparation step is written straight into the companion
            // label.
            var update = await SelfUpdater.PrepareAsync(_release, progress => _companion.Text = progress, CancellationToken.None);
            using var self = Process.GetCurrentProcess();
            // The helper receives this executable's path, the process id and the start time as a
            // UTC file time, and Exit then closes the form past the close-to-tray check.
            await SelfUpdater.LaunchHelperAsync(update, Application.ExecutablePath, self.Id, self.StartTime.ToFileTimeUtc(), CancellationToken.None);
            Exit();
        }
        catch (Exception error)
        {
            _companion.Text = error.Message;
            _log.Record(DiagnosticOperation.Update, error);
        }
    }

    private WowRunState GameState()
    {
        // The process name searched for depends on the client kind, and only the count of matches
        // is used.
        var games = Process.GetProcessesByName(_setup.Client == ClientKind.Retail ? "Wow" : "Ascension");
        // Each Process handle is disposed at once because only the array length is needed.
        foreach (var game in games) game.Dispose();
        return games.Length > 0 ? WowRunState.Running : WowRunState.NotRunning;
    }

    // The snapshot and the events hold no token, account name or path.
    private void CopyDiagnostics()
    {
        var snapshot = new DiagnosticSnapshot(_setup.Client, _installed, _latest, GameState(),
            Directory.Exists(_setup.GameRoot ?? ""), File.Exists(_setup.SavedVariablesPath ?? ""), _settings.AccessToken is not null,
            _settings.Installations.Count, _settings.CloseToTray, _settings.NotifyUpdates, _preview?.Records, _preview?.Characters.Length,
            _journal.History.FirstOrDefault()?.Succeeded, _setup.AutoUpload, _policy.State);
        var report = new StringBuilder($"ElvoVan {typeof(MainForm).Assembly.GetName().Version} diagnostics").AppendLine().AppendLine(snapshot.ToString());
        // Each logged event adds one line with its time in universal sortable form, its operation
        // and its category.
        foreach (var item in _log.Events) report.AppendLine($"{item.At:u}  {item.Operation}  {item.Category}");
        Clipboard.SetText(report.ToString());
        Show("Diagnostics copied to the clipboard.");
    }

    private void Exit()
    {
        _exiting = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close becomes a hide; closes from Exit or for any other reason go through.
        if (_settings.CloseToTray && !_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The tray is disposed with the form so its icon does not outlive the window.
        _tray.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// One line per attempt, newest first, because the journal inserts at index 0.
    /// </summary>
    private void ShowHistory() => _historyText.Lines = _journal.History.Select(attempt =>
        $"{attempt.At.LocalDateTime:g}  {attempt.Client}  {attempt.Characters} characters  {attempt.Records} records  {attempt.Outcome}{(attempt.Automatic ? "  (automatic)" : "")}").ToArray();

    private void BrowseGameFolder()
    {
        using var dialog = new FolderBrowserDialog { SelectedPath = _setup.GameRoot ?? "" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Setting the text fires TextChanged, which saves through Choose, but the addon check is
        // run here because Choose sees the same setup object.
        _gameRoot.Text = dialog.SelectedPath;
        _ = CheckAddon();
    }

    private void BrowseSavedVariables()
    {
        using var dialog = new OpenFileDialog { Filter = "Syteto.lua|Syteto.lua|Lua files|*.lua", InitialDirectory = _setup.GameRoot ?? "" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // As with the game folder, the text change saves the path, and the preview is then
        // refreshed from the new file.
        _savedPath.Text = dialog.FileName;
        Preview();
    }

    /// <summary>
    /// Builds a small modal name prompt; Enter and Escape map to OK and Cancel, and cancelling
    /// returns null.
    /// </summary>
    private string? Ask(string title, string initial)
    {
        using var dialog = new Form { Text = title, ClientSize = new Size(340, 84), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Field };
        var name = Entry();
        name.Text = initial;
        name.SetBounds(12, 12, 316, 24);
        var ok = Command("OK", () => { });
        var cancel = Command("Cancel", () => { });
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        ok.Location = new Point(172, 48);
        cancel.Location = new Point(252, 48);
        dialog.Controls.AddRange([name, ok, cancel]);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.Shown += (_, _) => dialog.BringToFront();
        return dialog.ShowDialog(this) == DialogResult.OK ? name.Text : null;
    }

    private void Row(string label, params Control[] controls)
    {
        // RowCount++ returns the old count, so each call appends a new row at the next index.
        var row = _layout.RowCount++;
        _layout.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Gold, Anchor = AnchorStyles.Left }, 0, row);
        for (var column = 0; column < controls.Length; column++)
            _layout.Controls.Add(controls[column], column + 1, row);
        // A single control spans columns 1 to 4, for example the preview and history boxes.
        if (controls.Length == 1) _layout.SetColumnSpan(controls[0], 4);
    }

    private static Button Command(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = ButtonFace, ForeColor = Gold };
        button.FlatAppearance.BorderColor = Border;
        button.Click += (_, _) => action();
        return button;
    }

    private static FlowLayoutPanel Flow(params Control[] controls)
    {
        var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        flow.Controls.AddRange(controls);
        return flow;
    }

    private static CheckBox Check(string text) => new() { Text = text, AutoSize = true, ForeColor = Gold, FlatStyle = FlatStyle.Flat };

    private static ComboBox Choice() => new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Ink, Anchor = AnchorStyles.Left | AnchorStyles.Right };

    /// <summary>
    /// With lines above zero the box is multi-line, read-only and scrollable with that height; with
    /// zero Math.Max gives a height of 20.
    /// </summary>
    private static TextBox Entry(int lines = 0) => new()
    {
        BackColor = Field, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Anchor = AnchorStyles.Left | AnchorStyles.Right | (lines > 0 ? AnchorStyles.Top | AnchorStyles.Bottom : 0),
        Multiline = lines > 0, ReadOnly = lines > 0, ScrollBars = lines > 0 ? ScrollBars.Vertical : ScrollBars.None, Height = Math.Max(lines, 20)
    };

    private static Label Note() => new() { AutoSize = true, ForeColor = Ink, Anchor = AnchorStyles.Left };
}
