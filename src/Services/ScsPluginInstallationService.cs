/*
 * Finds Steam installs of the two SCS truck games and checks, by SHA-256, whether each game's
 * telemetry plugin DLL matches the copy shipped next to the application. Steam library roots come
 * from the registry, the default Program Files (x86) folder and each root's libraryfolders.vdf,
 * and every library is probed for both games. Install backs up a differing DLL before overwriting
 * it and then verifies the copy by hash. RepairOutdated runs Discover and then Install on each
 * stale entry, collecting errors per game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Pelretia.Telemetry.Services;

public sealed partial class ScsPluginInstallationService
{
    public IReadOnlyList<ScsGameInstallation> Discover()
    {
        var source = BundledPluginPath();
        // When the bundled DLL is missing, sourceHash stays null, so no installation can be
        // reported as current.
        var sourceHash = File.Exists(source) ? ComputeSha256(source) : null;
        var libraries = DiscoverSteamLibraries();
        var games = new[]
        {
            ("Euro Truck Simulator 2", "Euro Truck Simulator 2"),
            ("American Truck Simulator", "American Truck Simulator")
        };
        var result = new List<ScsGameInstallation>();
        foreach (var library in libraries)
        foreach (var (name, folder) in games)
        {
            var gameDirectory = Path.Combine(library, "steamapps", "common", folder);
            if (!Directory.Exists(gameDirectory)) continue;
            var pluginDirectory = Path.Combine(gameDirectory, "bin", "win_x64", "plugins");
            var installed = Path.Combine(pluginDirectory, "scs-telemetry.dll");
            var exists = File.Exists(installed);
            var hash = exists ? ComputeSha256(installed) : null;
            // IsCurrent requires the installed DLL to exist, a bundled hash to exist, and both hex
            // strings to be equal ignoring case.
            result.Add(new ScsGameInstallation(name, pluginDirectory, exists, exists && sourceHash is not null && string.Equals(hash, sourceHash, StringComparison.OrdinalIgnoreCase), hash, sourceHash));
        }
        // The same library can be found more than once, so entries are grouped by plugin directory
        // ignoring case, the first is kept, and the rest are sorted by game name.
        return result.GroupBy(item => item.PluginDirectory, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).OrderBy(item => item.Game).ToArray();
    }

    public void Install(ScsGameInstallation installation)
    {
        var source = BundledPluginPath();
        if (!File.Exists(source)) throw new FileNotFoundException("Das mitgelieferte SCS-Plugin fehlt.", source);
        Directory.CreateDirectory(installation.PluginDirectory);
        var destination = Path.Combine(installation.PluginDirectory, "scs-telemetry.dll");
        if (File.Exists(destination))
        {
            var sourceHash = ComputeSha256(source);
            var destinationHash = ComputeSha256(destination);
            // Identical hashes mean there is nothing to do, so no backup is made and no copy is
            // written.
            if (string.Equals(sourceHash, destinationHash, StringComparison.OrdinalIgnoreCase)) return;
            var backup = NextBackupPath(installation.PluginDirectory);
            // Passing overwrite false means an existing backup is never replaced; NextBackupPath
            // has already picked a free name.
            File.Copy(destination, backup, false);
        }
        File.Copy(source, destination, overwrite: true);
        // Both files are hashed again after the copy, and a mismatch throws while leaving the
        // copied file in place.
        var copiedHash = ComputeSha256(destination);
        var expectedHash = ComputeSha256(source);
        if (!string.Equals(copiedHash, expectedHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Die kopierte Plugin-Datei hat nicht die erwartete Prüfsumme.");
    }

    public ScsPluginRepairResult RepairOutdated()
    {
        var installations = Discover();
        var updated = 0;
        var errors = new List<string>();
        // Entries with no DLL are also not current, so they are installed too, while the result
        // still counts every discovered installation.
        foreach (var installation in installations.Where(item => !item.IsCurrent))
        {
            try
            {
                Install(installation);
                updated++;
            }
            catch (Exception ex)
            {
                // Catching per game lets one failure leave the remaining installations to be
                // processed.
                errors.Add(installation.Game + ": " + ex.Message);
            }
        }
        return new ScsPluginRepairResult(installations.Count, updated, errors);
    }

    private static string BundledPluginPath() => Path.Combine(AppContext.BaseDirectory, "scs-plugin", "scs-telemetry.dll");

    private static string ComputeSha256(string path)
    {
        // Sharing ReadWrite and Delete lets hashing open a file that another process still holds
        // open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string NextBackupPath(string directory)
    {
        var baseName = "scs-telemetry.backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(directory, baseName + ".dll");
        var suffix = 2;
        // Two backups within the same second get the suffixes -2, -3 and so on, for example
        // scs-telemetry.backup-<stamp>-2.dll.
        while (File.Exists(path))
        {
            path = Path.Combine(directory, baseName + "-" + suffix + ".dll");
            suffix++;
        }
        return path;
    }

    private static IReadOnlySet<string> DiscoverSteamLibraries()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
        {
            var path = key?.GetValue("SteamPath") as string;
            if (path is not null && Directory.Exists(path)) result.Add(Path.GetFullPath(path));
        }
        var defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
        if (Directory.Exists(defaultPath)) result.Add(defaultPath);
        // A snapshot is needed because result grows inside the loop, and only the roots found
        // above are scanned for libraryfolders.vdf.
        foreach (var steamPath in result.ToArray())
        {
            var libraries = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(libraries)) continue;
            foreach (Match match in SteamPathRegex().Matches(File.ReadAllText(libraries)))
            {
                // The vdf file writes backslashes doubled, so they are collapsed before the
                // existence check, and missing folders are skipped.
                var value = match.Groups[1].Value.Replace(@"\\", @"\");
                if (Directory.Exists(value)) result.Add(Path.GetFullPath(value));
            }
        }
        return result;
    }

    /// <summary>
    /// Captures the quoted value that follows a "path" key, matching the key in any letter case.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex SteamPathRegex();
}
