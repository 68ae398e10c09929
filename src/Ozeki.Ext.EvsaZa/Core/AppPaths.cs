using System;
using System.IO;

namespace Ozeki.Ext.EvsaZa.Core;

/// <summary>
/// Resolves the folders, settings file and identity files used by the host on disk.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// Gets the application name used inside product file locations.
    /// </summary>
    public static string AppName => "EvsaZa";

    /// <summary>
    /// Gets the application data folder, creating it if needed; can be overridden with EVSAZA_DATA_DIR.
    /// </summary>
    public static string DataDirectory
    {
        // Every read creates the folder again, so callers can write into the returned path at
        // once. Each derived path below reads this property again.
        get
        {
            // A blank or whitespace-only EVSAZA_DATA_DIR counts as unset. Otherwise it replaces
            // the whole data root, and the product name is not appended.
            var overridePath = Environment.GetEnvironmentVariable("EVSAZA_DATA_DIR");

            if (!string.IsNullOrWhiteSpace(overridePath))
            {
                Directory.CreateDirectory(overridePath);
                return overridePath;
            }

            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var directory = Path.Combine(root, AppName);
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>
    /// Gets the log folder, creating it if needed.
    /// </summary>
    public static string LogDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>
    /// Gets the downloads folder, creating it if needed.
    /// </summary>
    public static string DownloadDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "downloads");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    /// <summary>
    /// Gets the host settings file.
    /// </summary>
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");

    /// <summary>
    /// Gets the remembered host server-ID file, creating its folder if needed.
    /// </summary>
    public static string ServerIdFile
    {
        get
        {
            // This file always sits under ApplicationData, Ozeki, EvsaZa. It ignores
            // EVSAZA_DATA_DIR, unlike the other files here, so it is the same for every
            // data-folder override.
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Ozeki",
                AppName);

            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "ServerID.txt");
        }
    }

    /// <summary>
    /// Gets the trusted viewer-device store.
    /// </summary>
    public static string TrustedDevicesFile => Path.Combine(DataDirectory, "trusted-devices.json");

    /// <summary>
    /// Gets the certificate file.
    /// </summary>
    public static string CertificateFile => Path.Combine(DataDirectory, "evsaza.pfx");

    /// <summary>
    /// Gets the store of host certificates pinned on first use.
    /// </summary>
    public static string KnownHostsFile => Path.Combine(DataDirectory, "known-hosts.json");

    /// <summary>
    /// Gets the recordings folder, creating it if needed.
    /// </summary>
    public static string RecordingsDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "recordings");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }
}
