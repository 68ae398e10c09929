using Ozeki.Ext.EvsaZa;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class SettingsTests
{
    [Fact]
    public async Task IdentityAndPasswordAreSavedAndLoadedAgain()
    {
        await using var engine = new EvsaZaEngine(new EvsaZaSettings());
        Assert.Matches("^[0-9]{9}$", engine.Id);
        Assert.Equal(10, engine.Password.Length);
        // Generated passwords have 10 characters, and "short" (5 characters) is rejected.
        Assert.Throws<ArgumentException>(() => engine.SetPassword("short"));

        var oldId = engine.Id;
        engine.RegenerateIdentity();
        Assert.NotEqual(oldId, engine.Id);
        engine.SetPassword("a-longer-password");
        // Load reads from disk, so this shows that RegenerateIdentity and SetPassword both save
        // straight away.
        var loaded = EvsaZaSettings.Load();
        Assert.Equal((engine.Id, "a-longer-password"), (loaded.Id, loaded.Password));
    }

    [Fact]
    public void MissingOrDamagedSettingsFileGivesDefaults()
    {
        File.Delete(AppPaths.SettingsFile);
        var missing = EvsaZaSettings.Load();
        File.WriteAllText(AppPaths.SettingsFile, "{ this is not json");
        var damaged = EvsaZaSettings.Load();
        foreach (var settings in new[] { missing, damaged })
        {
            // A missing file and an unreadable one both give the same defaults, with no exception.
            Assert.Equal((string.Empty, 21116, 21116, 21118), (settings.RendezvousHost, settings.RendezvousPort, settings.RelayPort, settings.DirectPort));
            Assert.Equal((60, 1920, 10, true, false), (settings.ImageQuality, settings.MaxFrameWidth, settings.FramesPerSecond, settings.EnableClipboard, settings.EnableAudio));
            // An empty rendezvous host gives an empty address, not one with a port.
            Assert.Equal(string.Empty, settings.RendezvousAddress);
        }
    }

    [Fact]
    public void NormalizeKeepsNumbersInRange()
    {
        var settings = new EvsaZaSettings { RendezvousHost = "127.0.0.1", ImageQuality = 500, FramesPerSecond = 0, RelayPort = 70000, DirectPort = -1 };
        settings.Normalize();
        // Each value is clamped to its range: 500 becomes 100, 0 becomes 1, 70000 becomes 65535
        // and -1 becomes 0.
        Assert.Equal((100, 1, 65535, 0), (settings.ImageQuality, settings.FramesPerSecond, settings.RelayPort, settings.DirectPort));
        // A host with no port gets the default rendezvous port 21116.
        Assert.Equal("127.0.0.1:21116", settings.RendezvousAddress);
    }
}
