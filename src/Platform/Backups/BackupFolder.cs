using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obdevel.Platform.Backups
{
    /// <summary>
    /// Where the automatic backups are kept, and which ones to keep.
    ///
    /// When the user backs up to iCloud, the folder goes under their iCloud
    /// Drive folder, which the iCloud for Windows sync app uploads. The Mac
    /// app's container is used if it's already there; otherwise a folder in
    /// Obdevel.email's own name is made beside it.
    /// </summary>
    internal static class BackupFolder
    {
        /// <summary>
        /// These keys name where the choice is stored, so renaming them loses the folder and iCloud
        /// choice people already made.
        /// </summary>
        public const string PathKey = "backupFolderPath";
        public const string UsesICloudKey = "backupUsesICloud";

        private const string Extension = "bloopbackup";

        /// <summary>
        /// What the Mac app's folder in iCloud Drive is called. Keeping the name
        /// means the backups already there are found here too.
        /// </summary>
        private const string ICloudContainer = "iCloud~email~obdevel~app";

        /// <summary>How many dated backups to keep, whichever schedule made them.</summary>
        public const int KeepCount = 30;

        /// <summary>Whether this Windows backs up to iCloud by way of iCloud Drive.</summary>
        public static bool UsesICloud => AppSettings.GetBool(UsesICloudKey);

        /// <summary>The user's iCloud Drive folder, where iCloud for Windows puts it.</summary>
        public static string? ICloudDrive
        {
            get
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // The folder is looked for as "iCloudDrive" right under the user profile. If it
                // isn't there this is null, and callers treat iCloud as unavailable.
                string path = Path.Combine(profile, "iCloudDrive");
                return Directory.Exists(path) ? path : null;
            }
        }

        /// <summary>
        /// The folder backups go in when they go to iCloud: in iCloud Drive
        /// under the Mac's own name if that's already there, or in Obdevel.email's
        /// own name beside it, which iCloud for Windows uploads all the same.
        /// </summary>
        public static string? ICloudFolder
        {
            get
            {
                string? drive = ICloudDrive;
                if (drive is null) return null;

                string theirs = Path.Combine(drive, ICloudContainer);
                // An existing Mac container wins, so backups made there and here end up side by
                // side. Otherwise a folder named after Obdevel.email is made.
                string path = Directory.Exists(theirs) ? theirs : Path.Combine(drive, "Obdevel.email");

                try
                {
                    // CreateDirectory does nothing when the folder exists. If it can't be made,
                    // the answer is null, just as when there's no Drive, so the caller reports it
                    // rather than writing elsewhere.
                    Directory.CreateDirectory(path);
                    return path;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The folder to write to, or null when there's no folder to put one in.
        ///
        /// Not a folder the user's just removed: null, which the caller handles by
        /// not writing anywhere and saying so, not by writing somewhere else and
        /// not saying. And on iCloud, the Drive folder if they've got one.
        /// </summary>
        public static string? Folder
        {
            get
            {
                if (UsesICloud) return ICloudFolder;

                string? path = AppSettings.GetString(PathKey);
                // An empty stored path counts the same as none.
                return path is { Length: > 0 } && Directory.Exists(path) ? path : null;
            }
        }

        /// <summary>The folder the user chose, whether or not it's still there.</summary>
        public static string? ChosenPath
        {
            get
            {
                string? path = AppSettings.GetString(PathKey);
                return path is { Length: > 0 } ? path : null;
            }
        }

        public static void Set(string path) => AppSettings.SetString(PathKey, path);

        /// <summary>The computer's name, which goes in the file's name.</summary>
        public static string DeviceName
        {
            get
            {
                // Windows machine names won't normally contain a path separator or a
                // colon, but the name becomes part of a file path, so any that would
                // break it are turned into dashes.
                return string.Concat(Environment.MachineName.Select(c => "/:\\".Contains(c) ? '-' : c));
            }
        }

        /// <summary>
        /// Writes the backup into the folder under this device's name.
        ///
        /// When replacing, there's one file per device and it's overwritten each time;
        /// otherwise each backup carries its date, and the oldest are pruned.
        /// </summary>
        public static string? Write(byte[] data, string folder, string device, bool replacing)
        {
            string stem = "Obdevel Backup – " + device;
            string path;

            if (replacing)
            {
                path = Path.Combine(folder, stem + $".{Extension}");
            }
            else
            {
                // Invariant culture keeps the digits and dashes the same in every locale. Prune
                // relies on exactly "yyyy-MM-dd" coming right after the device prefix.
                string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                path = Path.Combine(folder, $"{stem} {today}.{Extension}");

                // Several backups a day shouldn't pile up on one date, so a second
                // one the same day gets the time instead: every run is kept until
                // pruning takes it.
                if (File.Exists(path))
                {
                    // A same-day run is named by the second, as in "… yyyy-MM-dd HHmmss". Two runs
                    // in the same second share a name, and the move below overwrites the first.
                    string now = DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture);
                    path = Path.Combine(folder, $"{stem} {today} {now}.{Extension}");
                }
            }

            // No half file: it's written beside the real name and moved into place
            // once it's whole, so a sync client never picks up part of a backup.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, overwrite: true);

            if (!replacing)
            {
                // The trailing space keeps the undated "replacing" file (stem + ".ext") out of
                // pruning. The device name in the stem keeps other computers' backups out too.
                Prune(folder, stem + " ");
            }

            return path;
        }

        /// <summary>Keeps the newest <see cref="KeepCount"/>, of whichever schedule they are.</summary>
        private static void Prune(string folder, string prefix)
        {
            try
            {
                var directory = new DirectoryInfo(folder);
                var backups = directory.EnumerateFiles("*." + Extension)
                    .Where(f => f.Name.StartsWith(prefix, StringComparison.Ordinal)
                             && f.Name.Length >= prefix.Length + 10
                             && Regex.IsMatch(f.Name.Substring(prefix.Length, 10), @"^\d{4}-\d{2}-\d{2}$"))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(KeepCount);

                // With 31 dated files, the one written longest ago is deleted.
                foreach (var file in backups) file.Delete();
            }
            catch (Exception)
            {
                // Pruning failing shouldn't fail the backup, which has worked.
            }
        }

        /// <summary>Everything it wrote here before, so the settings page can show it.</summary>
        public static List<(string Path, DateTime Modified)> Backups(string folder)
        {
            try
            {
                return new DirectoryInfo(folder).EnumerateFiles("*." + Extension)
                    .Where(f => !f.Name.StartsWith('.'))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Select(f => (f.FullName, f.LastWriteTime))
                    .ToList();
            }
            catch (Exception)
            {
                // A folder that can't be read shows as no backups rather than an error.
                return new List<(string, DateTime)>();
            }
        }
    }
}
