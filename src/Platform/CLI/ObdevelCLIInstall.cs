using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Obdevel.Platform.CLI;

/// <summary>
/// The `obdevel` command-line tool. A one-line <c>obdevel.cmd</c> that runs the packaged app's
/// <c>--cli</c> mode.
/// </summary>
static class ObdevelCLIInstall
{
	/// <summary>The command name.</summary>
	public const string CommandName = "obdevel";

	/// <summary>The folder this installer manages.</summary>
	public static string Folder => Path.Combine(AppSettings.Folder, "bin");

	/// <summary>The command script's full path.</summary>
	public static string FilePath => Path.Combine(Folder, "obdevel.cmd");

	/// <summary>The script's path for showing, with the local app data folder spelled as its variable.</summary>
	public static string DisplayPath => FilePath.Replace(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"%LOCALAPPDATA%",
		StringComparison.OrdinalIgnoreCase);

	/// <summary>The folder for showing, with the local app data folder spelled as its variable.</summary>
	public static string DisplayFolder => Folder.Replace(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"%LOCALAPPDATA%",
		StringComparison.OrdinalIgnoreCase);

	/// <summary>The script for one executable. `%*` keeps multi-word searches intact.</summary>
	static string Script(string executable) =>
		"@echo off\r\n" +
		"rem Obdevel.email's command line: obdevel help lists every command.\r\n" +
		$"\"{executable}\" {ObdevelCLI.Argument} %*\r\n" +
		"exit /b %errorlevel%\r\n";

	/// <summary>
	/// Whether this store install's command is in place and points at us, points at another
	/// copy of the app, or is something else in the way.
	/// </summary>
	public static InstallStatus Status
	{
		get
		{
			string text;
			// A missing file is NotInstalled; any read failure counts as Taken, so Remove then
			// leaves the file alone.
			try { if (!File.Exists(FilePath)) return InstallStatus.NotInstalled; text = File.ReadAllText(FilePath); }
			catch (Exception) { return InstallStatus.Taken; }

			// Only an exact match with today's script counts as ours; a script from an older
			// executable path falls through to the marker test.
			if (text == Script(StorePackage.Executable)) return InstallStatus.Installed;
			// Both the CLI argument and the "Obdevel.email" comment must appear to call it another
			// copy of the app; anything else is someone else's file.
			return text.Contains(ObdevelCLI.Argument) && text.Contains("Obdevel.email")
				? InstallStatus.Elsewhere
				: InstallStatus.Taken;
		}
	}

	/// <summary>
	/// Taken is the one status Remove refuses to delete.
	/// </summary>
	public enum InstallStatus { NotInstalled, Installed, Elsewhere, Taken }

	/// <summary>Points the command at this store install. Gives back why it couldn't, or null.</summary>
	public static async Task<string?> Install()
	{
		// Creates the bin folder on first install; the write then replaces any existing script,
		// whatever its status.
		try
		{
			Directory.CreateDirectory(Folder);
			await File.WriteAllTextAsync(FilePath, Script(StorePackage.Executable));
			return null;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return error.Message; }
	}

	/// <summary>
	/// Takes the command away when it's ours. <c>obdevel</c> is a short, generic name: a copy
	/// without our marker is someone else's, and untouchable.
	/// </summary>
	public static void Remove()
	{
		// NotInstalled also reaches the delete, which is harmless because File.Delete on a missing
		// file doesn't throw.
		if (Status != InstallStatus.Taken)
			File.Delete(FilePath);
	}

	/// <summary>Whether this install's folder is on the user's PATH.</summary>
	public static bool IsOnPath =>
		(Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User)
			+ ";" + Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine))
		.Split(';', StringSplitOptions.RemoveEmptyEntries)
		.Any(p => string.Equals(
			Environment.ExpandEnvironmentVariables(p).TrimEnd('\\'),
			Folder.TrimEnd('\\'),
			StringComparison.OrdinalIgnoreCase));

	/// <summary>The command that puts this folder on the user's PATH, for showing in a dialog.</summary>
	public static string PathCommand =>
		"[Environment]::SetEnvironmentVariable('Path', [Environment]::GetEnvironmentVariable('Path', 'User') + ';"
		+ Folder.Replace("'", "''") + "', 'User')";

	/// <summary>
	/// A PowerShell command, for showing, that writes the command as a single file into the
	/// WindowsApps folder, which is already on PATH. `Set-Content` without `-Append` overwrites
	/// whatever was there.
	/// </summary>
	public static string ManualCommand =>
		$"Set-Content -Encoding ascii -Path \"$env:LOCALAPPDATA\\Microsoft\\WindowsApps\\{CommandName}.cmd\" " +
		$"-Value '@\"{StorePackage.Executable.Replace("'", "''")}\" {ObdevelCLI.Argument} %*'";
}
