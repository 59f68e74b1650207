/*
 * Carries changed connection settings, either serial-port fields or a host Uri; Type tells which
 * set was filled, and the unset fields stay null.
 */
using System.IO.Ports;

namespace ValmeTor.Events;
internal class DTParamsChangedEventArgs {
    public DTParamsChangedEventArgs(string com,int baudRate,Parity parity,StopBits stopBits) {
        Type = 0;
        Com = com;
        BaudRate = baudRate;
        Parity = parity;
        StopBits = stopBits;
    }

    public DTParamsChangedEventArgs(int type,Uri host) {
        // Maps 0 to 1, 1 to 2 and anything else to 1, so host arguments never get Type 0.
        Type = type switch {
            0 => 1,
            1 => 2,
            _ => 1
        };
        Host = host;
    }

    public int Type { get; }
    public string? Com { get; }
    public int? BaudRate { get; }
    public Parity? Parity { get; }
    public StopBits? StopBits { get; }
    public Uri? Host { get; }
}
