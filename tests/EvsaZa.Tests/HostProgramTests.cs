using Ozeki.Ext.EvsaZa.Ipc;
using Ozeki.Ext.EvsaZa.Service;

namespace EvsaZa.Tests;

public class HostProgramTests
{
    [Fact]
    public async Task StatusStopAndStartAnswerOverThePipe()
    {
        var settings = TestEnvironment.HostSettings();
        await using var service = new HeadlessHostService(settings);
        await service.StartAsync();

        // The client uses the same default pipe name that the service listens on.
        var status = await IpcChannel.SendAsync("status");
        Assert.True(status!.Ok);
        // Relies on Id being serialized directly before Host in the status JSON.
        Assert.Contains($"\"Id\":\"{settings.Id}\",\"Host\":true", status.Payload);

        Assert.True((await IpcChannel.SendAsync("stop-host"))!.Ok);
        Assert.Contains("\"Host\":false", (await IpcChannel.SendAsync("status"))!.Payload);

        Assert.True((await IpcChannel.SendAsync("start-host"))!.Ok);
        Assert.Contains("\"Host\":true", (await IpcChannel.SendAsync("status"))!.Payload);

        var unknown = await IpcChannel.SendAsync("reboot");
        Assert.False(unknown!.Ok);
        Assert.Equal("Unknown command 'reboot'.", unknown.Error);
    }
}
