using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Obdevel.Platform.Backups;

/// <summary>
/// An open backup: every setting, the accounts, the labels and the kept files, with the
/// secrets (mail passwords, API keys, the license) sealed under a password. Format 1.
/// </summary>
internal sealed class BackupFile
{
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    [JsonPropertyName("created")] public DateTimeOffset Created { get; set; }
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    /// <summary>The accounts' addresses, so a backup can say what's in it.</summary>
    [JsonPropertyName("accounts")] public List<string> Accounts { get; set; } = [];
    [JsonPropertyName("settings")] public Dictionary<string, JsonNode?> Settings { get; set; } = [];
    [JsonPropertyName("labels")] public List<MailLabel> Labels { get; set; } = [];
    [JsonPropertyName("messageLabels")] public Dictionary<string, List<string>> MessageLabels { get; set; } = [];
    /// <summary>Templates and chats, by their path under the app's folder.</summary>
    [JsonPropertyName("files")] public Dictionary<string, byte[]> Files { get; set; } = [];
    [JsonPropertyName("secrets")] public Seal? Secrets { get; set; }
}

/// <summary>
/// A backup behind the outer lock (<see cref="BackupLock"/>): only when and where it was made
/// can be read without the password or the recovery key. Format 2.
/// </summary>
internal sealed class LockedBackup
{
    [JsonPropertyName("format")] public int Format { get; set; } = 2;
    [JsonPropertyName("created")] public DateTimeOffset Created { get; set; }
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("device")] public string? Device { get; set; }
    [JsonPropertyName("box")] public byte[] Box { get; set; } = [];
    [JsonPropertyName("byPassword")] public Seal ByPassword { get; set; } = new();
    [JsonPropertyName("byRecoveryKey")] public Seal? ByRecoveryKey { get; set; }
}
