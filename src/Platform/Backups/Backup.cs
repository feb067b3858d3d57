using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Obdevel.Platform.Backups;

/// <summary>
/// Makes, reads and restores backup files. An open backup (<see cref="BackupFile"/>) seals only
/// its secrets under a password; a locked one (<see cref="LockedBackup"/>) puts a whole open
/// backup, made under a random inner password, behind <see cref="BackupLock"/>.
/// </summary>
internal static class Backup
{
    private const string AccountsKey = "mailAccounts";
    private const string LabelsKey = "mailLabels";
    private const string OutboxKey = "outbox";
    private const string LicenseKey = "license-key";
    private const string MessageLabelsFile = "MessageLabels.json";
    private static readonly string[] KeptFolders = ["Templates", "Chats"];
    public const string UndoPasswordAccount = "backup-undo-password";

    /// <summary>What this PC had before the last restore, locked under <see cref="UndoPasswordAccount"/>.</summary>
    public static string UndoFile => Path.Combine(AppSettings.Folder, "Before Restore.bloopbackup");

    /// <summary>The license key a restore brought back, until <see cref="ActivateRestoredKey"/> uses it.</summary>
    private static string? restoredKey;

    /// <summary>Accounts are stored the way AccountStore writes them: enums by name.</summary>
    private static readonly JsonSerializerOptions AccountJson = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>The payload behind a locked backup's seal.</summary>
    private sealed class Inner
    {
        [JsonPropertyName("password")] public string Password { get; set; } = "";
        [JsonPropertyName("backup")] public BackupFile Backup { get; set; } = new();
    }

    /// <summary>Everything this install has, as an open backup whose secrets open with the password.</summary>
    public static BackupFile Make(string password, int rounds)
    {
        var settings = AppSettings.Snapshot().Where(p => p.Key != LabelsKey).ToDictionary(p => p.Key, p => p.Value);
        var accounts = AccountsIn(AppSettings.GetString(AccountsKey));
        var secrets = accounts.Select(AccountStore.SecretAccount).Concat(SettingSecrets).Append(LicenseKey)
            .Select(name => (name, value: Keychain.Get(name)))
            .Where(s => s.value is not null)
            .ToDictionary(s => s.name, s => s.value!);

        var files = new Dictionary<string, byte[]>();
        foreach (var folder in KeptFolders.Select(f => Path.Combine(AppSettings.Folder, f)).Where(Directory.Exists))
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
                files[Path.GetRelativePath(AppSettings.Folder, file).Replace('\\', '/')] = File.ReadAllBytes(file);

        var messageLabels = Path.Combine(AppSettings.Folder, MessageLabelsFile);
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return new BackupFile
        {
            Created = DateTimeOffset.Now,
            AppVersion = AppVersion,
            Accounts = accounts.Select(a => a.Email).ToList(),
            Settings = settings,
            Labels = JsonOr<List<MailLabel>>(AppSettings.GetString(LabelsKey)) ?? [],
            MessageLabels = (File.Exists(messageLabels) ? JsonOr<Dictionary<string, List<string>>>(File.ReadAllText(messageLabels)) : null) ?? [],
            Files = files,
            Secrets = new Seal
            {
                Salt = salt,
                Rounds = rounds,
                Box = Crypto.Seal(JsonSerializer.SerializeToUtf8Bytes(secrets), Crypto.DerivedKey(password, salt, rounds)),
            },
        };
    }

    /// <summary>The secrets a backup keeps with its settings: the AI keys and the email classifier's.</summary>
    private static IEnumerable<string> SettingSecrets => Enum.GetValues<AI.AIProvider>().Select(AI.AIProviders.KeyAccount)
        .Append(AI.EmailClassifier.CustomKeyAccount).Append(AI.Welrobex.KeyAccount);

    /// <summary>A locked backup file, opened by the password or the recovery key.</summary>
    public static byte[] Locked(string password, string? recoveryKey, string? device)
    {
        var inner = new Inner { Password = BackupLock.NewInnerPassword() };
        // The inner password is random, so its derivation is only a formality, like a recovery key's.
        inner.Backup = Make(inner.Password, BackupLock.RecoveryKeyRounds);
        var (box, byPassword, byRecoveryKey) = BackupLock.Lock(JsonSerializer.SerializeToUtf8Bytes(inner), password, recoveryKey);
        return JsonSerializer.SerializeToUtf8Bytes(new LockedBackup
        {
            Created = inner.Backup.Created,
            AppVersion = inner.Backup.AppVersion,
            Device = device,
            Box = box,
            ByPassword = byPassword,
            ByRecoveryKey = byRecoveryKey,
        });
    }

    /// <summary>
    /// Opens a locked backup with the password, or failing that the recovery key, and hands back
    /// the open backup with the password its secrets open with.
    /// </summary>
    public static (BackupFile Backup, string Password) Unlock(LockedBackup locked, string? password, string? recoveryKey)
    {
        byte[] payload;
        try
        {
            payload = BackupLock.OpenByPassword(locked.Box, locked.ByPassword,
                password ?? throw new BackupException(BackupException.WrongPassword));
        }
        catch (BackupException) when (recoveryKey is not null)
        {
            payload = BackupLock.OpenByRecoveryKey(locked.Box,
                locked.ByRecoveryKey ?? throw new BackupException(BackupException.WrongRecoveryKey), recoveryKey);
        }
        var inner = JsonOr<Inner>(payload) ?? throw new BackupException(BackupException.Unreadable);
        return (inner.Backup, inner.Password);
    }

    public static BackupContents Read(string path) => Read(File.ReadAllBytes(path));

    /// <summary>Reads a backup file as open or locked; anything else says why it can't be used.</summary>
    public static BackupContents Read(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("appVersion", out var version) || version.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("created", out var created) || created.ValueKind != JsonValueKind.String
                || !created.TryGetDateTimeOffset(out _))
                throw new BackupException(BackupException.Unreadable);

            // A missing format is 1; a locked backup reads up to format 2, an open one up to 1.
            int format = root.TryGetProperty("format", out var found) && found.ValueKind == JsonValueKind.Number && found.TryGetInt32(out var number) ? number : 1;
            if (root.TryGetProperty("box", out _) && root.TryGetProperty("byPassword", out _))
                return format > 2 ? throw new BackupException(BackupException.NewerFormat) : new(null, root.Deserialize<LockedBackup>());
            if (root.TryGetProperty("accounts", out var accounts) && accounts.ValueKind == JsonValueKind.Array && root.TryGetProperty("settings", out _))
                return format > 1 ? throw new BackupException(BackupException.NewerFormat) : new(root.Deserialize<BackupFile>(), null);
            throw new BackupException(BackupException.Unreadable);
        }
        catch (Exception problem) when (problem is not BackupException)
        {
            throw new BackupException(BackupException.Unreadable);
        }
    }

    public static byte[] Encoded(BackupFile backup) => JsonSerializer.SerializeToUtf8Bytes(backup);

    /// <summary>An open backup from its bytes; a locked or damaged one is unreadable here.</summary>
    public static BackupFile Decoded(byte[] data) =>
        Read(data).Open ?? throw new BackupException(BackupException.Unreadable);

    /// <summary>
    /// Puts back the chosen parts. The secrets are opened first, so a wrong password changes
    /// nothing; unless this is the undo, what's here now is kept first as the undo file.
    /// Accounts already here stay as they are; the backup's license waits for
    /// <see cref="ActivateRestoredKey"/>.
    /// </summary>
    public static void Restore(BackupFile backup, string password, bool isUndo, RestoreParts parts)
    {
        Dictionary<string, string> secrets = [];
        if (backup.Secrets is { } seal)
        {
            try { secrets = JsonOr<Dictionary<string, string>>(Crypto.Open(seal.Box, Crypto.DerivedKey(password, seal.Salt, seal.Rounds))) ?? []; }
            catch (CryptographicException) { throw new BackupException(BackupException.WrongPassword); }
        }

        if (!isUndo)
        {
            string undoPassword = BackupLock.NewInnerPassword();
            Directory.CreateDirectory(AppSettings.Folder);
            File.WriteAllBytes(UndoFile, Locked(undoPassword, null, BackupFolder.DeviceName));
            Keychain.Set(UndoPasswordAccount, undoPassword);
        }

        var theirs = AccountsIn(backup.Settings.GetValueOrDefault(AccountsKey)?.GetValue<string>());
        if (parts.HasFlag(RestoreParts.Accounts))
        {
            var here = AccountsIn(AppSettings.GetString(AccountsKey));
            var added = theirs.Where(a => !here.Any(h => h.Id == a.Id || string.Equals(h.Email, a.Email, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var account in added)
                if (secrets.TryGetValue(AccountStore.SecretAccount(account), out var secret)) Keychain.Set(AccountStore.SecretAccount(account), secret);
            if (added.Count > 0) AppSettings.SetString(AccountsKey, JsonSerializer.Serialize(here.Concat(added).ToList(), AccountJson));
        }

        if (parts.HasFlag(RestoreParts.Settings))
        {
            // Settings missing from the backup go back to their defaults.
            AppSettings.Replace(backup.Settings.Where(p => PartOf(p.Key) == RestoreParts.Settings).ToDictionary(p => p.Key, p => p.Value),
                key => PartOf(key) == RestoreParts.Settings);
            // Only the secrets Make puts in: one written by hand (the trial's start, say) stays out of the keychain.
            foreach (var name in SettingSecrets)
                if (secrets.TryGetValue(name, out var value)) Keychain.Set(name, value);
            restoredKey = secrets.GetValueOrDefault(LicenseKey);
        }

        if (parts.HasFlag(RestoreParts.Labels))
        {
            AppSettings.SetString(LabelsKey, JsonSerializer.Serialize(backup.Labels));
            Directory.CreateDirectory(AppSettings.Folder);
            File.WriteAllText(Path.Combine(AppSettings.Folder, MessageLabelsFile), JsonSerializer.Serialize(backup.MessageLabels));
        }

        if (parts.HasFlag(RestoreParts.Files))
        {
            AppSettings.Replace(backup.Settings.Where(p => p.Key == OutboxKey).ToDictionary(p => p.Key, p => p.Value), key => key == OutboxKey);
            string root = Path.GetFullPath(AppSettings.Folder) + Path.DirectorySeparatorChar;
            foreach (var (name, bytes) in backup.Files)
            {
                // Only ever into the app's own folder, whatever a file names.
                string path = Path.GetFullPath(Path.Combine(root, name));
                if (!path.StartsWith(root, StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
            }
        }

        if (isUndo) File.Delete(UndoFile);
    }

    /// <summary>Activates the restored license, through the license server, when this PC has none.</summary>
    public static async Task ActivateRestoredKey()
    {
        if (restoredKey is not { } key) return;
        restoredKey = null;
        if (LicenseManager.Shared.State != LicenseManager.LicenseState.Licensed)
            await LicenseManager.Shared.Activate(key);
    }

    /// <summary>Starts Obdevel again, so everything reads what was restored.</summary>
    public static void Reopen() => Microsoft.Windows.AppLifecycle.AppInstance.Restart("");

    /// <summary>Which restore part a setting belongs to.</summary>
    private static RestoreParts PartOf(string key) => key switch
    {
        AccountsKey => RestoreParts.Accounts,
        LabelsKey => RestoreParts.Labels,
        OutboxKey => RestoreParts.Files,
        _ => RestoreParts.Settings,
    };

    private static List<MailAccount> AccountsIn(string? json) => JsonOr<List<MailAccount>>(json, AccountJson) ?? [];

    private static T? JsonOr<T>(string? json, JsonSerializerOptions? options = null) where T : class
    {
        try { return json is null ? null : JsonSerializer.Deserialize<T>(json, options); }
        catch (JsonException) { return null; }
    }

    private static T? JsonOr<T>(byte[] json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json); }
        catch (JsonException) { return null; }
    }

    private static string AppVersion => typeof(Backup).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}"
        : "1.0.0";
}
