// The headless host: with no command it runs the host until Ctrl+C or SIGTERM (--relay <port> also
// starts the embedded relay); with a command (status, start-host, stop-host) it asks the running host
// over the "evsaza-host" pipe and prints the answer.
using System.Runtime.InteropServices;
using Ozeki.Ext.EvsaZa.Core;
using Ozeki.Ext.EvsaZa.Ipc;
using Ozeki.Ext.EvsaZa.Service;

// Any first argument other than --relay is a command for the running host. This process only
// prints the answer and exits with 0 on success or 1 on failure.
if (args.Length > 0 && args[0] != "--relay")
{
    var response = await IpcChannel.SendAsync(args[0]);
    if (response is { Ok: true })
    {
        Console.WriteLine(response.Payload);
        return 0;
    }
    Console.Error.WriteLine(response?.Error ?? "The host closed the pipe without an answer.");
    return 1;
}

int relayPort = 0;
// Arguments are accepted only as exactly "--relay <port>" with a numeric port. Any other count or
// form prints the usage and exits with 2.
if (args.Length > 0 && (args.Length != 2 || !int.TryParse(args[1], out relayPort)))
{
    Console.Error.WriteLine("Usage: EvsaZa.Host [--relay <port>] | status | start-host | stop-host");
    return 2;
}

var settings = EvsaZaSettings.Load();
settings.Save(); // keeps the ID and password for the next run, and for the viewer to read
await using var service = new HeadlessHostService(settings);
service.Log += Console.WriteLine;

using var stop = new CancellationTokenSource();
void Stop(PosixSignalContext context)
{
    // Setting Cancel keeps the runtime from ending the process at once. The cancelled token then
    // lets RunAsync return and the service be disposed.
    context.Cancel = true;
    stop.Cancel();
}
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

// The first argument is true only when --relay was given, and relayPort is 0 otherwise.
await service.StartAsync(args.Length > 0, relayPort, stop.Token);
Console.WriteLine($"Host ID {settings.Id}; the password is in {AppPaths.SettingsFile}. Ctrl+C stops.");
await service.RunAsync(stop.Token);
return 0;
