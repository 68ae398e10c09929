using Newtonsoft.Json;
using Ozeki.Ext.EvsaZa.Base;

namespace Ozeki.Ext.EvsaZa.Core;

/// <summary>
/// The host's identity and the viewer's preferences, kept in <see cref="AppPaths.SettingsFile"/>.
/// </summary>
public sealed class EvsaZaSettings
{
    /// <summary>
    /// Id and Password start empty and are filled by Normalize, so after Save the file always holds
    /// both.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DisplayName { get; set; } = Environment.MachineName;
    public string RendezvousHost { get; set; } = string.Empty;
    public int RendezvousPort { get; set; } = 21116;
    public bool UseRendezvous { get; set; } = true;
    public bool AllowRelayFallback { get; set; } = true;
    public string RelayHost { get; set; } = string.Empty;
    public int RelayPort { get; set; } = 21116;
    public int DirectPort { get; set; } = 21118;
    public bool EnableClipboard { get; set; } = true;
    public bool EnableAudio { get; set; }
    public int ImageQuality { get; set; } = 60;
    public int MaxFrameWidth { get; set; } = 1920;
    public int FramesPerSecond { get; set; } = 10;
    public int MonitorIndex { get; set; }
    public string? LastRemoteId { get; set; }
    public string? LastRemotePassword { get; set; }
    public string DownloadDirectory { get; set; } = string.Empty;

    /// <summary>The rendezvous service as host:port, empty when no host is set.</summary>
    [JsonIgnore]
    public string RendezvousAddress => string.IsNullOrWhiteSpace(RendezvousHost) ? string.Empty : $"{RendezvousHost}:{RendezvousPort}";

    /// <summary>The relay as host:port.</summary>
    [JsonIgnore]
    public string ConnectionAddress => $"{RelayHost}:{RelayPort}";

    /// <summary>Reads the settings file; a missing or damaged file gives the defaults.</summary>
    public static EvsaZaSettings Load()
    {
        try
        {
            var file = AppPaths.SettingsFile;
            if (File.Exists(file))
            {
                // A file containing JSON null deserializes to null and gives the defaults. Loaded
                // values are not normalized here; callers do that.
                var settings = JsonConvert.DeserializeObject<EvsaZaSettings>(File.ReadAllText(file));
                if (settings != null) return settings;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Settings could not be read, using defaults: " + ex.Message);
        }
        return new EvsaZaSettings();
    }

    public void Save()
    {
        // Normalizing first means the file never holds a blank identity or out-of-range numbers.
        Normalize();
        File.WriteAllText(AppPaths.SettingsFile, JsonConvert.SerializeObject(this, Formatting.Indented));
    }

    /// <summary>Fills a missing identity and keeps the numbers in range.</summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Id))
        {
            // Nine independent digits from 0 to 9, so leading zeros are possible.
            Id = string.Concat(Enumerable.Range(0, 9).Select(_ => (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10))));
        }
        if (string.IsNullOrWhiteSpace(Password)) Password = ByteUtils.RandomToken(10);
        if (string.IsNullOrWhiteSpace(DisplayName)) DisplayName = Environment.MachineName;
        // Reading AppPaths.DownloadDirectory also creates that folder.
        if (string.IsNullOrWhiteSpace(DownloadDirectory)) DownloadDirectory = AppPaths.DownloadDirectory;
        RendezvousPort = Math.Clamp(RendezvousPort, 1, 65535);
        RelayPort = Math.Clamp(RelayPort, 1, 65535);
        // DirectPort accepts 0, unlike the two ports above, which are kept at 1 or higher.
        DirectPort = Math.Clamp(DirectPort, 0, 65535);
        ImageQuality = Math.Clamp(ImageQuality, 1, 100);
        // Values outside the range snap to the nearest bound. For example, 100 becomes 160 and
        // 10000 becomes 7680.
        MaxFrameWidth = Math.Clamp(MaxFrameWidth, 160, 7680);
        FramesPerSecond = Math.Clamp(FramesPerSecond, 1, 60);
        MonitorIndex = Math.Max(0, MonitorIndex);
    }
}
