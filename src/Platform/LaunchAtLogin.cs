/*
 * Reports and changes whether the app starts at Windows sign-in. It branches on
 * StorePackage.IsPackaged: packaged builds use the manifest StartupTask, and other builds use a
 * value under the current user's Run key. Every failure is swallowed, so a failed read reports
 * disabled and a failed write leaves the setting as it was.
 */
using System;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Obdevel.Platform;

/// <summary>
/// Whether Obdevel.email starts with Windows (and waits in the background until summoned). On the Store
/// package that's a StartupTask declared in the manifest; on a sideloaded build it's the per-user Run key.
/// </summary>
internal static class LaunchAtLogin
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Obdevel.email";
    private const string StartupTaskId = "ObdevelStartup";

    public static bool IsEnabled
    {
        get
        {
            if (StorePackage.IsPackaged)
            {
                var state = StartupTaskState();
                // EnabledByPolicy counts as on, and a null state from a failed lookup counts as
                // off.
                return state is Windows.ApplicationModel.StartupTaskState.Enabled or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // The entry only counts when its command contains the running executable's path,
                // compared case-insensitively, so an entry pointing at a copy elsewhere reads as
                // disabled.
                return key?.GetValue(ValueName) is string s && s.Contains(Environment.ProcessPath ?? "\0", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }

    public static void SetEnabled(bool enabled)
    {
        if (StorePackage.IsPackaged) { SetStartupTask(enabled); return; }
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            // The command quotes the path and adds --background; if the process path is unknown,
            // enabling falls through to deleting the value.
            if (enabled && Environment.ProcessPath is string path)
                key.SetValue(ValueName, $"\"{path}\" --background");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception) { }
    }

    private static StartupTaskState? StartupTaskState()
    {
        // Runs the async lookup on the thread pool and blocks for its result, so callers get the
        // state synchronously.
        try { return System.Threading.Tasks.Task.Run(async () => (await StartupTask.GetAsync(StartupTaskId)).State).Result; }
        catch (Exception) { return null; }
    }

    private static void SetStartupTask(bool enabled)
    {
        try
        {
            System.Threading.Tasks.Task.Run(async () =>
            {
                var task = await StartupTask.GetAsync(StartupTaskId);
                if (enabled) await task.RequestEnableAsync(); else task.Disable();
            }).Wait();
        }
        catch (Exception) { }
    }
}
