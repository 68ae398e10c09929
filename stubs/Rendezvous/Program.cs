// Stand-in for the hosted rendezvous service (not the relay: that is the library's RendezvousServer).
// Usage: dotnet run --project stubs/Rendezvous -- [port] [--no-udp]
// Listens on 127.0.0.1, TCP and (unless --no-udp) UDP on the same port, until Ctrl+C.
using Rendezvous;

var port = 21116;
var udp = true;
foreach (var arg in args)
{
    if (arg == "--no-udp") udp = false;
    else if (!int.TryParse(arg, out port) || port is < 0 or > 65535)
    {
        Console.Error.WriteLine("Usage: Rendezvous [port] [--no-udp]");
        return 2;
    }
}

await using var service = new RendezvousStandIn();
service.Log += message => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {message}");
service.Start(port, udp);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
