// Command line of the Modbus RTU device stand-in (see RtuDevice.cs):
//   tcp-listen <port> [unit]       listen on 127.0.0.1:<port> for the program's TCP-client link
//   tcp-dial <host> <port> [unit]  connect out to the program's TCP-server link
//   pty [unit]                     create a pseudo-terminal pair and print the slave path
// Runs until Ctrl+C; the memory starts zeroed.
namespace ModbusDevice;

public static class DeviceMain
{
    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        byte Unit(int i) => args.Length > i ? byte.Parse(args[i]) : (byte)1;
        switch (args.FirstOrDefault())
        {
            case "tcp-listen" when args.Length >= 2:
                var device = new RtuDevice(Unit(2));
                Console.WriteLine($"unit {device.UnitId} listening on {device.ListenTcp(int.Parse(args[1]), cts.Token).LocalEndpoint}");
                break;
            case "tcp-dial" when args.Length >= 3:
                device = new RtuDevice(Unit(3));
                Console.WriteLine($"unit {device.UnitId} dialling {args[1]}:{args[2]}");
                _ = device.DialTcpAsync(args[1], int.Parse(args[2]), cts.Token);
                break;
            case "pty":
                device = new RtuDevice(Unit(1));
                Console.WriteLine($"unit {device.UnitId} on {device.OpenPty(cts.Token)}");
                break;
            default:
                Console.Error.WriteLine("usage: tcp-listen <port> [unit] | tcp-dial <host> <port> [unit] | pty [unit]");
                return 2;
        }
        try { await Task.Delay(Timeout.Infinite, cts.Token); } catch (OperationCanceledException) { }
        return 0;
    }
}
