// Stand-in for Euro Truck Simulator 2 with its telemetry plugin: connects to the client's
// telemetry pipe and sends the snapshots of a drive file, one JSON line per interval, as the
// plugin would. Fields a line leaves out take the snapshot's defaults.
// Usage: eurotrucks2 <drive.jsonl> [interval in ms, default 1000]
using System.IO.Pipes;

if (args.Length == 0)
{
    Console.Error.WriteLine("Aufruf: eurotrucks2 <Fahrtdatei.jsonl> [Intervall in ms]");
    return 1;
}

var interval = TimeSpan.FromMilliseconds(args.Length > 1 ? int.Parse(args[1]) : 1000);
await using var pipe = new NamedPipeClientStream(".", "Pelretia.Telemetry", PipeDirection.Out, PipeOptions.Asynchronous);
Console.WriteLine("Warte auf den Client …");
await pipe.ConnectAsync();
await using var writer = new StreamWriter(pipe) { AutoFlush = true };
var count = 0;
foreach (var line in File.ReadLines(args[0]).Where(line => line.Length > 0))
{
    await writer.WriteLineAsync(line);
    Console.WriteLine($"Snapshot {++count} gesendet");
    await Task.Delay(interval);
}
return 0;
