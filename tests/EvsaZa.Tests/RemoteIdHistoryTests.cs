using EvsaZa.Simple.App;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Tests;

public class RemoteIdHistoryTests
{
    private static string FilePath => Path.Combine(Path.GetDirectoryName(AppPaths.ServerIdFile)!, "RemoteIDs.json");

    [Fact]
    public void KeepsTheNewestFiftyWithTheirLastPasswordAcrossARestart()
    {
        // Start from an empty file so entries from an earlier run don't count toward the fifty.
        File.Delete(FilePath);
        var history = new RemoteIdHistory();
        for (var i = 0; i < 55; i++) history.Touch((100000000 + i).ToString(), "pw" + i);
        // The dashed form counts as the same ID as 100000010. Touching it moves that entry to the
        // front and replaces its password, and the list stays at fifty.
        history.Touch("100-000-010", "pw-new");

        Assert.Equal(50, history.Entries.Count);
        Assert.Equal("100000010", history.Entries[0].Id);
        Assert.Equal("pw-new", history.Entries[0].Password);
        // The password is kept in memory only and is never written to the file.
        Assert.DoesNotContain("pw-new", File.ReadAllText(FilePath));
        Assert.Equal("100000054", history.Entries[1].Id);
        Assert.DoesNotContain(history.Entries, entry => entry.Id == "100000004");

        history.Remove(history.Entries[1]);
        var restarted = new RemoteIdHistory();
        Assert.Equal(history.Entries.Select(entry => entry.Id), restarted.Entries.Select(entry => entry.Id));
        // After 100000054 is removed, 100000053 moves up to slot 1, and that order survives a
        // reload.
        Assert.Equal("100000053", restarted.Entries[1].Id);
        Assert.Equal("123-456-789", RemoteIdText.Format("123456789"));
    }

    [Fact]
    public void IgnoresADamagedFile()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, "[{ not json");
        var history = new RemoteIdHistory();
        Assert.Empty(history.Entries);

        history.Touch("987654321", "pw");
        Assert.Equal("987654321", new RemoteIdHistory().Entries.Single().Id);
    }
}
