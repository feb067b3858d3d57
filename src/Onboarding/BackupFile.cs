/*
 * Checks a backup file's JSON without restoring it. It reports whether the backup is
 * password-locked, when and by which app version it was made, and, for an open backup, which
 * accounts it lists. Every way a file can fail to qualify surfaces as a BackupException carrying
 * one of two user-facing messages: JSON that won't parse, a missing or mistyped field, a shape
 * that is neither kind, or a format number too high.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Obdevel.Onboarding;

/// <summary>A backup file that existed but isn't one this build can restore from.</summary>
internal sealed class BackupException : Exception
{
    internal const string Unreadable = "That isn't a Obdevel backup, or it's damaged.";
    internal const string NewerFormat = "This backup was made by a newer Obdevel. Update Obdevel, then restore it.";

    public BackupException(string message) : base(message) { }
}

/// <summary>
/// What a .bloopbackup file says about itself. A password-locked backup carries a box;
/// an open one lists its accounts and settings.
/// </summary>
internal sealed record BackupFileInfo(
    bool IsLocked, DateTimeOffset Created, string AppVersion, string? Device, IReadOnlyList<string> Accounts)
{
    internal const string FileExtension = "bloopbackup";

    /// <summary>Reads what a backup file says about itself.</summary>
    internal static BackupFileInfo Read(byte[] data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;

            // Both kinds of backup must have appVersion and created. A created string that isn't a
            // valid date counts as unreadable, the same as a missing field.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("appVersion", out var appVersion) ||
                appVersion.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("created", out var createdProperty) ||
                createdProperty.ValueKind != JsonValueKind.String ||
                !createdProperty.TryGetDateTimeOffset(out var created))
            {
                throw new BackupException(BackupException.Unreadable);
            }

            // A missing, non-numeric or non-integer format counts as 1, so files without the field
            // read as format 1.
            int format = root.TryGetProperty("format", out var formatProperty) &&
                formatProperty.ValueKind == JsonValueKind.Number &&
                formatProperty.TryGetInt32(out var value) ? value : 1;

            // A locked backup is recognised by having both box and byPassword, and it accepts
            // formats up to 2, so format 3 gives NewerFormat. This check runs before the
            // open-backup check, so a file with both shapes reads as locked and its accounts are
            // ignored.
            if (root.TryGetProperty("box", out _) && root.TryGetProperty("byPassword", out _))
            {
                if (format > 2)
                {
                    throw new BackupException(BackupException.NewerFormat);
                }
                var device = root.TryGetProperty("device", out var deviceProperty) &&
                    deviceProperty.ValueKind == JsonValueKind.String ? deviceProperty.GetString() : null;
                return new BackupFileInfo(true, created, appVersion.GetString()!, device, Array.Empty<string>());
            }

            if (root.TryGetProperty("accounts", out var accountsProperty) &&
                accountsProperty.ValueKind == JsonValueKind.Array &&
                root.TryGetProperty("settings", out _))
            {
                if (format > 1)
                {
                    throw new BackupException(BackupException.NewerFormat);
                }
                // Entries in accounts that aren't strings are skipped, so ["a", 5] yields one
                // account, "a".
                var accounts = accountsProperty.EnumerateArray()
                    .Where(account => account.ValueKind == JsonValueKind.String)
                    .Select(account => account.GetString()!)
                    .ToList();
                return new BackupFileInfo(false, created, appVersion.GetString()!, null, accounts);
            }

            throw new BackupException(BackupException.Unreadable);
        }
        catch (JsonException)
        {
            throw new BackupException(BackupException.Unreadable);
        }
    }
}
