/*
 * Keeps the app's settings as indented JSON in a per-user local data folder and manages a list of
 * saved game setups per client. After Load, EnsureInstallation repairs the list and picks the
 * active setup. Remember then copies that setup's client and paths into the top-level fields,
 * which also seed a first setup when the list is empty. ForClient, SaveAs, Rename and Forget edit
 * the list, with names kept unique per client. The access token is encrypted with Windows data
 * protection for the current user, and only that encrypted form is written out.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElvoVan;

internal sealed class CompanionSettings
{
    private const string FileName = "ElvoVan.json";
    public string? GameRoot { get; set; }
    public string? SavedVariablesPath { get; set; }
    public ClientKind Client { get; set; }
    public string? ProtectedAccessToken { get; set; }
    public bool CloseToTray { get; set; }
    public bool NotifyUpdates { get; set; }
    public string? ActiveInstallationId { get; set; }
    public List<WowInstallation> Installations { get; set; } = [];
    public Dictionary<ClientKind, string> LastInstallationByClient { get; set; } = [];

    public WowInstallation EnsureInstallation()
    {
        // Deserialized JSON may hold null collections, so both are restored before use.
        Installations ??= [];
        LastInstallationByClient ??= [];
        // Drops null entries and any whose client value is outside the enum, as read from a
        // hand-edited file.
        Installations = Installations
            .Where(item => item is not null && Enum.IsDefined(item.Client))
            .ToList();
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var installation in Installations)
        {
            // The first setup keeps a shared Id and later ones get fresh ones, so Id lookups match
            // a single setup.
            if (string.IsNullOrWhiteSpace(installation.Id) || !usedIds.Add(installation.Id))
            {
                installation.Id = Guid.NewGuid().ToString("N");
                usedIds.Add(installation.Id);
            }
            if (string.IsNullOrWhiteSpace(installation.Name))
                installation.Name = installation.Client.ToString();
        }
        // An empty list is rebuilt from the top-level fields, falling back to the first client
        // kind when the stored client is undefined.
        if (Installations.Count == 0)
        {
            Installations.Add(new WowInstallation
            {
                Name = Client.ToString(),
                Client = Enum.IsDefined(Client) ? Client : ClientKind.Ascension,
                GameRoot = GameRoot,
                SavedVariablesPath = SavedVariablesPath
            });
        }
        // An unknown or missing active Id falls back to the first setup.
        var active = Installations.FirstOrDefault(item => item.Id == ActiveInstallationId)
            ?? Installations[0];
        Remember(active);
        return active;
    }

    public void Remember(WowInstallation installation)
    {
        ActiveInstallationId = installation.Id;
        // Records per client which setup was used last, so ForClient can return to it.
        LastInstallationByClient[installation.Client] = installation.Id;
        Client = installation.Client;
        GameRoot = installation.GameRoot;
        SavedVariablesPath = installation.SavedVariablesPath;
    }

    public WowInstallation ForClient(ClientKind client, string defaultRoot)
    {
        LastInstallationByClient.TryGetValue(client, out var lastId);
        // Tries the last-used setup for this client, then any setup of this client, and only then
        // creates one at the given default root.
        var saved = Installations.FirstOrDefault(item => item.Id == lastId && item.Client == client)
            ?? Installations.FirstOrDefault(item => item.Client == client);
        if (saved is not null) return saved;
        saved = new WowInstallation
        {
            Name = client.ToString(),
            Client = client,
            GameRoot = defaultRoot
        };
        // The new setup is added to the list but not made active; the caller must Remember it for
        // that.
        Installations.Add(saved);
        return saved;
    }

    public WowInstallation SaveAs(WowInstallation source, string name)
    {
        // Copies client and paths only; the copy gets a fresh Id and AutoUpload starts off.
        var installation = new WowInstallation
        {
            Name = ValidateName(name, source.Client),
            Client = source.Client,
            GameRoot = source.GameRoot,
            SavedVariablesPath = source.SavedVariablesPath
        };
        Installations.Add(installation);
        return installation;
    }

    public void Rename(WowInstallation installation, string name)
    {
        installation.Name = ValidateName(name, installation.Client, installation.Id);
    }

    private string ValidateName(string name, ClientKind client, string? exceptId = null)
    {
        // Input is trimmed first, so "  Raid  " is stored as "Raid" and checked at four
        // characters.
        var clean = name.Trim();
        if (clean.Length is < 1 or > 60 || clean.Any(char.IsControl))
            throw new InvalidOperationException("Choose a setup name of 1 to 60 characters.");
        // Names must be unique within one client, ignoring case; exceptId lets a setup keep its
        // own name on rename.
        if (Installations.Any(item => item.Id != exceptId
            && item.Client == client
            && string.Equals(item.Name, clean, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("That client already has a setup with this name.");
        }
        return clean;
    }

    public WowInstallation Forget(WowInstallation installation)
    {
        // At least one setup must remain, so EnsureInstallation and callers always have something
        // to pick.
        if (Installations.Count <= 1)
            throw new InvalidOperationException("Keep at least one saved setup.");
        Installations.Remove(installation);
        // Returns the replacement the caller should switch to: another setup of the same client,
        // else the first one left.
        return Installations.FirstOrDefault(item => item.Client == installation.Client)
            ?? Installations[0];
    }

    /// <summary>
    /// Not serialized, so the settings file only ever holds the encrypted Base64 value in
    /// ProtectedAccessToken.
    /// </summary>
    [JsonIgnore]
    public string? AccessToken
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ProtectedAccessToken)) return null;
            try
            {
                var protectedBytes = Convert.FromBase64String(ProtectedAccessToken);
                var bytes = ProtectedData.Unprotect(protectedBytes, null,
                    DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException)
            {
                return null;
            }
            catch (FormatException)
            {
                return null;
            }
        }
        // A blank or null value clears the stored token instead of encrypting an empty string.
        set => ProtectedAccessToken = string.IsNullOrWhiteSpace(value)
            ? null
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
    }

    public static CompanionSettings Load()
    {
        try
        {
            var path = SettingsPath();
            // A missing file or a file holding JSON null both produce default settings.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<CompanionSettings>(File.ReadAllText(path)) ?? new()
                : new CompanionSettings();
        }
        catch (JsonException)
        {
            return new CompanionSettings();
        }
        catch (IOException)
        {
            return new CompanionSettings();
        }
    }

    public void Save()
    {
        // Creates the folder on first save; the file is then overwritten whole.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath())!);
        File.WriteAllText(
            SettingsPath(),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string SettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syteto", FileName);
}

internal sealed class WowInstallation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ClientKind Client { get; set; }
    public string? GameRoot { get; set; }
    public string? SavedVariablesPath { get; set; }
    public bool AutoUpload { get; set; }

    /// <summary>
    /// Shows just the name when it equals the client name, ignoring case; "Raid" on Retail shows as
    /// "Raid / Retail".
    /// </summary>
    public override string ToString() => string.Equals(Name, Client.ToString(), StringComparison.OrdinalIgnoreCase)
        ? Name
        : $"{Name} / {Client}";
}

internal enum ClientKind { Ascension, Retail }
