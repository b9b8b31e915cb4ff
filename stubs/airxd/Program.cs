// Stand-in for an AirXD device: serves its Modbus TCP register map on 127.0.0.1.
// Usage: airxd <settings.json> [port, 502 by default]
using AirxdStandIn;

var device = AirxdDevice.Load(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 502;
device.Start(port);
Console.WriteLine($"AirXD stand-in {device.SerialNumber} listening on 127.0.0.1:{device.Port}");
await Task.Delay(Timeout.Infinite);
