using DeskBridge.Stubs.Licensing;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var standIn = new LicensingStandIn(prefix);
Console.WriteLine($"Licensing stand-in answering at {prefix}; press Ctrl+C to stop.");
await Task.Delay(Timeout.Infinite);
