using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Update;

/// <summary>
/// Manifest describing an available update.
/// </summary>
public sealed class UpdateManifest
{
    /// <summary>New version string (e.g. "1.0.1").</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>Direct download URL of the new build.</summary>
    public string Url { get; set; } = string.Empty;

    /// <summary>SHA-256 digest (lower case hex) of the downloaded file.</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>Release notes (plain text or markdown).</summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>UTC timestamp when the update was published.</summary>
    public DateTime PublishedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Allows the extension to discover and download newer versions.
/// </summary>
public sealed class UpdateChecker
{
    /// <summary>
    /// One shared client for checks and downloads; the 20-second timeout covers each whole request,
    /// including the full update download.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Checks a manifest URL for a newer version.
    /// </summary>
    /// <param name="manifestUrl">URL of the JSON update manifest.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The manifest when an update is available; otherwise null.</returns>
    public async Task<UpdateManifest?> CheckAsync(string manifestUrl, CancellationToken ct = default)
    {
        // Any failure, including a bad URL, invalid JSON or cancellation through ct, is logged and
        // reported as null rather than thrown.
        try
        {
            string json = await Client.GetStringAsync(manifestUrl, ct).ConfigureAwait(false);
            UpdateManifest? manifest = JsonConvert.DeserializeObject<UpdateManifest>(json);
            // A missing manifest or a version no greater than the running one both mean there is
            // no update.
            if (manifest == null || !IsNewer(manifest.Version))
            {
                return null;
            }

            Log.Info($"Update available: {manifest.Version}");
            return manifest;
        }
        catch (Exception ex)
        {
            Log.Warn("Update check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>Returns true when the supplied version string is greater than the current one.</summary>
    public bool IsNewer(string version)
    {
        // A leading "v" is dropped, so "v1.0.1" parses as 1.0.1. A single number such as "1" does
        // not parse and counts as not newer.
        return Version.TryParse(version.TrimStart('v', 'V'), out Version? candidate) && candidate > OzekiVersion.Parsed;
    }

    /// <summary>
    /// Downloads and verifies an update to a staging path.
    /// </summary>
    /// <param name="manifest">The manifest describing the update.</param>
    /// <param name="destination">Where to write the downloaded file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The path of the staged update on success; otherwise null.</returns>
    public async Task<string?> DownloadAsync(UpdateManifest manifest, string destination, CancellationToken ct = default)
    {
        try
        {
            // The whole file is held in memory so it can be hashed before anything touches the
            // disk.
            byte[] data = await Client.GetByteArrayAsync(manifest.Url, ct).ConfigureAwait(false);
            string hash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            // An empty digest is rejected outright. The match ignores letter case and surrounding
            // whitespace, so "ABCD " matches "abcd".
            if (string.IsNullOrWhiteSpace(manifest.Sha256) || !string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("Downloaded update failed SHA-256 verification.");
                return null;
            }

            // A bare file name has no directory part and is written to the current directory.
            string? directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllBytesAsync(destination, data, ct).ConfigureAwait(false);
            Log.Info($"Update downloaded to {destination} (sha256 {hash}).");
            return destination;
        }
        catch (Exception ex)
        {
            Log.Error("Update download failed: " + ex.Message);
            return null;
        }
    }
}
