using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;

namespace Obdevel.Platform;

/// <summary>
/// Keeps Obdevel.email up to date. Checks a signed feed, downloads a new installer
/// while you keep reading, and runs it when you ask or once the app is quit -
/// downloads before you decide, restarts only when you do.
///
/// The store build is updated by Microsoft, and an App Installer copy by Windows
/// itself; overwriting either from inside would break the app's identity. This
/// updates the copy that installed itself, into %LOCALAPPDATA%\Programs\Obdevel.email.
/// </summary>
internal sealed partial class AppUpdater
{
    public static AppUpdater Shared { get; } = new();

    /// <summary>Where the feed comes from. Only wired in for test runs of a build - a person's update check always asks the public feed.</summary>
    private static readonly string? TestFeed = Environment.GetEnvironmentVariable("OBDEVEL_UPDATE_FEED");
    private static readonly string Feed = TestFeed ?? "https://mailapp.example/windows/update.json";
    private static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(50);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>Where the installer puts the app.</summary>
    private static readonly string InstallFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Obdevel.email");

    /// <summary>
    /// Only a copy running from the exact folder the installer writes to updates itself; a copy run
    /// from anywhere else would install a second app rather than replace itself.
    /// </summary>
    public static bool IsSupported { get; } =
        !StorePackage.IsPackaged &&
        string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), InstallFolder, StringComparison.OrdinalIgnoreCase);

    private static string Folder => Path.Combine(AppSettings.Folder, "Updates");
    private static string SavedFeed => Path.Combine(Folder, "update.json");
    private const string ChecksKey = "automaticallyChecksForUpdates";
    private const string DownloadsKey = "automaticallyDownloadsUpdates";
    private const string LastCheckKey = "appUpdateLastCheck";
    private const string TriedKey = "appUpdateTried";
    private const string DeclinedKey = "appUpdateDeclined";

    private Update? update;
    private DispatcherQueueTimer? timer;

    public event EventHandler? Changed;
    public UpdateStatus Status { get; private set; } = UpdateStatus.Idle;
    public string? Problem { get; private set; }
    public int Progress { get; private set; }
    public string? NewVersion => update?.Version.ToString();
    public bool HasUpdate => update is not null;

    /// <summary>Whether the offer of this version should open itself - once per version, as it lands.</summary>
    public bool ShouldOffer => update is { } u
        && Status != UpdateStatus.Installing
        && !installsWhenReady
        && Declined != u.Version
        && Tried != u.Version;

    public static bool AutomaticallyChecks
    {
        get => AppSettings.GetBool(ChecksKey, true);
        set => AppSettings.Set(ChecksKey, value);
    }

    public static bool AutomaticallyDownloads
    {
        get => AppSettings.GetBool(DownloadsKey, true);
        set => AppSettings.Set(DownloadsKey, value);
    }

    public static DateTimeOffset? LastCheck
    {
        // Zero, negative or missing all mean never checked; the stored value is Unix seconds, so
        // 1700000000 reads back as a point in November 2023 UTC.
        get => AppSettings.GetDouble(LastCheckKey, 0) is > 0 and var s
            ? DateTimeOffset.FromUnixTimeSeconds((long)s)
            : null;
    }

    /// <summary>The running version, to three numbers.</summary>
    private static Version Current => Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))
        : new Version(1, 0, 0);

    private bool IsBusy => Status is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Installing;

    public async void Start()
    {
        // The timer doubles as the started flag, so a second Start does nothing. Screenshot runs
        // never check unless a test feed is set.
        if (!IsSupported || timer is not null || (ScreenshotMode.IsOn && TestFeed is null))
            return;

        timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        timer.Interval = TimeSpan.FromHours(1);
        timer.Tick += async (_, _) => await CheckIfDue();
        timer.Start();

        // The first check waits a few seconds, so it doesn't compete with the app's own start-up.
        await Task.Delay(TimeSpan.FromSeconds(8));
        await RestoreDownloaded();

        if (AutomaticallyChecks && !IsBusy)
            await Check(byPerson: false);
    }

    private async Task CheckIfDue()
    {
        // A last check later than now means the clock moved backwards; without this test, checks
        // would stop until the clock caught up.
        if (AutomaticallyChecks && !IsBusy && (LastCheck is not { } last || DateTimeOffset.Now - last >= CheckEvery || last > DateTimeOffset.Now))
            await Check(byPerson: false);
    }

    /// <summary>
    /// byPerson means someone asked Obdevel.email to update - from Settings or the
    /// banner - rather than the hourly check. It only changes what is reported and
    /// whether the offer is shown: the update itself downloads the same way either
    /// time, because the app never restarts on its own.
    /// </summary>
    public async Task Check(bool byPerson)
    {
        if (IsBusy)
            return;

        Show(UpdateStatus.Checking);
        try
        {
            var found = Parse(await Http.GetStringAsync(Feed));
            // The time is stored only after the feed parsed and verified, so a failed check is
            // retried on the next hourly tick.
            AppSettings.Set(LastCheckKey, DateTimeOffset.Now.ToUnixTimeSeconds());

            if (found.Version <= Current)
            {
                update = null;
                Show(UpdateStatus.UpToDate);
                return;
            }

            update = found;
            // An installer from an earlier download that still hashes correctly is reused, with no
            // second download.
            if (File.Exists(found.File) && await Matches(found))
            {
                Show(UpdateStatus.Ready);
                Offer(byPerson);
                return;
            }
            Show(UpdateStatus.Available);
            Offer(byPerson);
        }
        catch (Exception error)
        {
            // A check nobody asked for fails quietly.
            if (byPerson)
                Fail(error is InvalidDataException problem ? problem.Message :
                    "Couldn't check for updates. Check your internet connection and try again.");
            else
                Show(update is null ? UpdateStatus.Idle : File.Exists(update.File) ? UpdateStatus.Ready : UpdateStatus.Available);
            return;
        }

        // Only reached on success; every failure path returned above.
        if (AutomaticallyDownloads)
            await Download();
    }

    /// <summary>Offers an update that a check nobody asked for has just found.</summary>
    private void Offer(bool byPerson)
    {
        if (!byPerson && ShouldOffer)
            UpdatePrompt.Offer();
    }

    /// <summary>Whether the update installs the moment its download finishes. Declining takes it back.</summary>
    private bool installsWhenReady;

    /// <summary>
    /// Brings the new version in as soon as possible: installs it now if it is already
    /// downloaded, otherwise downloads it and installs it the moment that finishes.
    /// The person asked for it, so neither waits.
    /// </summary>
    public async void UpdateNow()
    {
        if (update is null || Status is UpdateStatus.Checking or UpdateStatus.Installing)
            return;

        AppSettings.SetString(DeclinedKey, null);

        // A download already running just gets a flag; Download reads it once the file is
        // verified.
        if (Status == UpdateStatus.Downloading)
        {
            installsWhenReady = true;
            return;
        }

        if (File.Exists(update.File) && await Matches(update))
        {
            InstallAndRestart();
            return;
        }

        // Reached with UpToDate, Available, Ready or Failed, none of them busy, so this guards
        // only against a status change during the hash check above.
        if (IsBusy)
            return;

        installsWhenReady = true;
        await Download();
    }

    /// <summary>Declines the offered version - it won't be offered again, but stays on disk in case they change their mind.</summary>
    public void Decline()
    {
        installsWhenReady = false;
        AppSettings.SetString(DeclinedKey, NewVersion);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task Download()
    {
        if (IsBusy || update is not { } wanted)
            return;

        Progress = 0;
        Show(UpdateStatus.Downloading);
        var partial = wanted.File + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            using (var response = await Http.GetAsync(wanted.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync();
                await using var file = File.Create(partial);

                var buffer = new byte[256 * 1024];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // Anything longer than the size is not what was promised - stop rather than keep filling the disk.
                    if (total > wanted.Size)
                        throw new InvalidDataException("The download isn't the file it should be, so it wasn't installed.");
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    // Too often and the screen reader says the same number over and over;
                    // not often enough and the bar stops moving. Every 5% counts.
                    if ((int)(total * 100 / wanted.Size) is var percent && percent >= Progress + 5)
                    {
                        Progress = percent;
                        Changed?.Invoke(this, EventArgs.Empty);
                    }
                }
            }

            // The file is moved into place before its hash is checked, so a bad file is deleted at
            // its final name rather than left there.
            File.Move(partial, wanted.File, overwrite: true);
            if (!await Matches(wanted))
            {
                File.Delete(wanted.File);
                throw new InvalidDataException("The download isn't the file it should be, so it wasn't installed.");
            }
            // The feed is saved only after the hash matched, so RestoreDownloaded never trusts an
            // installer that was never verified.
            await File.WriteAllTextAsync(SavedFeed, wanted.Source);
            Show(UpdateStatus.Ready);
        }
        catch (Exception error)
        {
            TryDelete(partial);
            installsWhenReady = false;
            Fail(error is InvalidDataException problem ? problem.Message :
                $"Couldn't download version {wanted.Version}. It will be tried again.");
            return;
        }

        // Taken here rather than from UpdateNow's own check, which finishes while
        // this is still writing the last of the file.
        if (installsWhenReady)
        {
            installsWhenReady = false;
            InstallAndRestart();
        }
    }

    /// <summary>Picks up an update an earlier launch downloaded but never got to install.</summary>
    private async Task RestoreDownloaded()
    {
        try
        {
            // Any failed test, including an already installed or older version, clears the whole
            // Updates folder.
            if (!File.Exists(SavedFeed) || Parse(await File.ReadAllTextAsync(SavedFeed)) is not { } saved
                || saved.Version <= Current || !File.Exists(saved.File) || !await Matches(saved))
            {
                // Anything not worth keeping should not be filling someone's disk.
                if (Directory.Exists(Folder))
                    Directory.Delete(Folder, recursive: true);
                return;
            }

            update = saved;
            // A saved version recorded as tried means the last install attempt ended with this app
            // still running the old version.
            if (Tried == saved.Version)
                Fail($"Version {saved.Version} couldn't be installed. Try again, or download it from mailapp.example/windows.");
            else
                Show(UpdateStatus.Ready);
        }
        catch (Exception) { }
    }

    public async void InstallAndRestart()
    {
        if (IsBusy || update is not { } ready)
            return;

        Show(UpdateStatus.Installing);
        // The hash is checked again here, so a file changed on disk since the download is never
        // run.
        if (!File.Exists(ready.File) || !await Matches(ready))
        {
            Fail("The download is gone. Check for updates to get it again.");
            return;
        }

        // PowerShell waits for the installer to finish, then starts the app again.
        if (!Run("powershell.exe",
            "-NoProfile -WindowStyle Hidden -Command \"" +
            $"Start-Process -Wait -FilePath {Quote(ready.File)} -ArgumentList '{SetupArguments}'; " +
            $"Start-Process -FilePath {Quote(Path.Combine(InstallFolder, "Obdevel.email.exe"))}" +
            (ScreenshotMode.IsOn ? " -ArgumentList '--screenshots'" : "") +
            "\"", ready))
            Fail($"Version {ready.Version} couldn't be installed. Try again, or download it from mailapp.example/windows.");
    }

    private const string SetupArguments = "/install /quiet /norestart";

    /// <summary>Windows doesn't let a program start another one while the machine is shutting down.</summary>
    [LibraryImport("user32.dll")]
    private static partial int GetSystemMetrics(int index);

    private const int ShuttingDown = 0x2000;

    /// <summary>
    /// Installs a downloaded update on the way out, for one restart instead of two.
    /// Only when the person left automatic downloads on, and never for a version
    /// they declined or that already failed to install.
    /// </summary>
    public void InstallOnQuit()
    {
        // When Windows is shutting down it won't start the installer, so nothing is tried.
        if (Status != UpdateStatus.Ready || update is not { } ready
            || Tried == ready.Version || Declined == ready.Version
            || !AutomaticallyDownloads || GetSystemMetrics(ShuttingDown) != 0)
            return;

        try
        {
            // The hash is checked synchronously here, because quitting can't wait on an async
            // task.
            if (HashOf(ready.File) == ready.Sha256)
                Run(ready.File, SetupArguments, ready);
        }
        catch (Exception) { }
    }

    private static bool Run(string program, string arguments, Update installing)
    {
        try
        {
            // Tried is written before the process starts, so an install that never finishes is
            // neither offered again nor retried on quit.
            AppSettings.SetString(TriedKey, installing.Version.ToString());
            using var started = Process.Start(new ProcessStartInfo(program, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = AppSettings.Folder,
            });
            return started is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Version? Declined =>
        Version.TryParse(AppSettings.GetString(DeclinedKey), out var version) ? version : null;

    private static Version? Tried =>
        Version.TryParse(AppSettings.GetString(TriedKey), out var version) ? version : null;

    /// <summary>A single-quoted string for the installer's PowerShell - embedded quotes are doubled, nothing else is special.</summary>
    internal static string Quote(string path) => "'" + path.Replace("'", "''") + "'";

    private static Update Parse(string text)
    {
        try
        {
            var architecture = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            var file = JsonNode.Parse(text)!;
            var entry = file[architecture]!;

            var version = Version.Parse((string)file["version"]!);
            var sha256 = (string)entry["sha256"]!;
            var url = new Uri((string)entry["url"]!);

            // What gets run is an installer, so the feed's entry has to carry a valid signature.
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            var signed = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture,
                $"Obdevel.email {version} {architecture} {sha256}"));
            if (key.VerifyData(signed, Convert.FromBase64String((string)entry["signature"]!), HashAlgorithmName.SHA256)
                && (url.Scheme == Uri.UriSchemeHttps || TestFeed is not null))
                return new Update(version, url, (long)entry["size"]!, sha256, text);
        }
        catch (Exception) { }
        // Every parse, key or signature failure ends up as this single message, which the caller
        // shows as it is.
        throw new InvalidDataException("The update couldn't be verified, so it wasn't installed.");
    }

    /// <summary>Public half of the app updater's signing key.</summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEU1Tks+Spxqyejv7WvF+qG3sfWL1NbOC2WagfYJLNHjxbqv0KDZkEDvfJubhMTVUf0BzOEr/IYgwtRMi8hlBrWw==";

    private static Task<bool> Matches(Update update) => Task.Run(() =>
    {
        try { return HashOf(update.File) == update.Sha256; }
        catch (Exception) { return false; }
    });

    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (Exception) { }
    }

    private void Show(UpdateStatus status)
    {
        Status = status;
        Problem = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Fail(string problem)
    {
        Status = UpdateStatus.Failed;
        Problem = problem;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private sealed record Update(Version Version, Uri Url, long Size, string Sha256, string Source)
    {
        /// <summary>
        /// The name is derived from the version alone, so a check and a restore for the same
        /// version agree on one path.
        /// </summary>
        public string File => Path.Combine(Folder, $"Obdevel.email-Setup-{Version}.exe");
    }

    public enum UpdateStatus
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Ready,
        Installing,
        Failed,
    }
}
