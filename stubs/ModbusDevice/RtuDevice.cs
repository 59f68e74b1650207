// Stand-in for a battery-station device on the program's Modbus RTU link (the devices are not
// rebuilt here): a plain device that keeps coils, discrete inputs, holding and input registers in
// memory (tests set them directly), answers function codes 01-06, 0x0F and 0x10 for its own unit
// id with CRC-checked RTU frames, replies with exception frames to bad requests, and answers the
// program's own frames (0xE3 record info, 0xF3 record page, F8 45 old device id) from in-memory
// records. Transports: TCP listener, TCP dial-out, and the master side of a pseudo-terminal.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using CoreLib.IO.Checks;
using Microsoft.Win32.SafeHandles;

namespace ModbusDevice;

public class RtuDevice
{
    public RtuDevice(byte unitId, int size = 10000)
    {
        UnitId = unitId;
        (Coils, DiscreteInputs, HoldingRegisters, InputRegisters) = (new bool[size], new bool[size], new ushort[size], new ushort[size]);
    }

    /// <summary>Unit id answered; the F8 45 command can change it.</summary>
    public byte UnitId { get; set; }
    public bool[] Coils { get; }
    public bool[] DiscreteInputs { get; }
    public ushort[] HoldingRegisters { get; }
    public ushort[] InputRegisters { get; }

    /// <summary>History records by header type byte (0 HIS ... 7 EVENTS), each RecordSize bytes.</summary>
    public Dictionary<byte, List<byte[]>> Records { get; } = new();
    public int RecordSize { get; set; } = 16;
    /// <summary>Most records the device offers per page (reported by 0xE3).</summary>
    public int RecordPageSize { get; set; } = 10;
    /// <summary>Record count 0xE3 reports in place of the number held, as a device whose count runs ahead of its log.</summary>
    public int? ReportedRecordCount { get; set; }

    /// <summary>Held while a request is served; lock it to change the memory consistently from a test.</summary>
    public object Sync { get; } = new();

    /// <summary>Number of requests answered (including exception replies).</summary>
    public int Answered;

    /// <summary>Length of the request at the start of buf: 0 = need more bytes, -1 = unknown function code.</summary>
    public static int RequestLength(ReadOnlySpan<byte> buf)
    {
        if (buf.Length < 2) return 0;
        if (buf[0] == 0xF8 && buf[1] == 0x45) return 8;
        return buf[1] switch
        {
            >= 0x01 and <= 0x06 or 0xE3 => 8,
            0xF3 => 10,
            0x0F or 0x10 => buf.Length < 7 ? 0 : 9 + buf[6],
            _ => -1,
        };
    }

    /// <summary>Reply to one request frame, or null when the device keeps silent (bad CRC, other unit).</summary>
    public byte[]? Handle(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 4 || !CRC.Check16Modbus(frame[..^2], BinaryPrimitives.ReadUInt16LittleEndian(frame[^2..]))) return null;
        lock (Sync)
        {
            var reply = Answer(frame[..^2]);
            if (reply != null) Interlocked.Increment(ref Answered);
            return reply;
        }
    }

    private byte[]? Answer(ReadOnlySpan<byte> f)
    {
        if (f[0] == 0xF8 && f[1] == 0x45 && f.Length == 6)
        {
            // Old device id: byte 5 is 0xF8 to read it, or the new id to set.
            if (f[5] != 0xF8) UnitId = f[5];
            return Frame(0xF8, 0x45, UnitId);
        }
        if (f[0] != UnitId) return null;
        byte fc = f[1];
        int a = f.Length >= 4 ? Word(f, 2) : 0, q = f.Length >= 6 ? Word(f, 4) : 0;
        switch (fc)
        {
            case 0x01 or 0x02:
                {
                    var bits = fc == 0x01 ? Coils : DiscreteInputs;
                    if (q < 1 || q > 2000) return Error(fc, 3);
                    if (a + q > bits.Length) return Error(fc, 2);
                    var data = new byte[(q + 7) / 8];
                    for (var i = 0; i < q; i++)
                        if (bits[a + i]) data[i / 8] |= (byte)(1 << (i % 8));
                    return Frame([UnitId, fc, (byte)data.Length, .. data]);
                }
            case 0x03 or 0x04:
                {
                    var regs = fc == 0x03 ? HoldingRegisters : InputRegisters;
                    if (q < 1 || q > 125) return Error(fc, 3);
                    if (a + q > regs.Length) return Error(fc, 2);
                    var data = new byte[q * 2];
                    for (var i = 0; i < q; i++) BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(i * 2), regs[a + i]);
                    return Frame([UnitId, fc, (byte)data.Length, .. data]);
                }
            case 0x05:
                if (q != 0xFF00 && q != 0) return Error(fc, 3);
                if (a >= Coils.Length) return Error(fc, 2);
                Coils[a] = q == 0xFF00;
                return Frame(f.ToArray());
            case 0x06:
                if (a >= HoldingRegisters.Length) return Error(fc, 2);
                HoldingRegisters[a] = (ushort)q;
                return Frame(f.ToArray());
            case 0x0F:
                if (q < 1 || q > 1968 || f[6] != (q + 7) / 8) return Error(fc, 3);
                if (a + q > Coils.Length) return Error(fc, 2);
                for (var i = 0; i < q; i++) Coils[a + i] = (f[7 + i / 8] & (1 << (i % 8))) != 0;
                return Frame(f[..6].ToArray());
            case 0x10:
                if (q < 1 || q > 123 || f[6] != q * 2) return Error(fc, 3);
                if (a + q > HoldingRegisters.Length) return Error(fc, 2);
                for (var i = 0; i < q; i++) HoldingRegisters[a + i] = (ushort)Word(f, 7 + i * 2);
                return Frame(f[..6].ToArray());
            case 0xE3:
                {
                    // Record info: count, record size and page size, big-endian at 3, 5 and 7.
                    var count = ReportedRecordCount ?? (Records.TryGetValue(f[3], out var list) ? list.Count : 0);
                    var r = new byte[9];
                    (r[0], r[1], r[2]) = (UnitId, fc, 6);
                    BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(3), (ushort)count);
                    BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(5), (ushort)RecordSize);
                    BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(7), (ushort)RecordPageSize);
                    return Frame(r);
                }
            case 0xF3:
                {
                    // Record page: records [start, start+count) after a big-endian payload length.
                    var list = Records.GetValueOrDefault(f[3]) ?? [];
                    var start = Math.Min(Word(f, 4), list.Count);
                    var payload = list.Skip(start).Take(Word(f, 6)).SelectMany(x => x).ToArray();
                    var r = new byte[4 + payload.Length];
                    (r[0], r[1]) = (UnitId, fc);
                    BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), (ushort)payload.Length);
                    payload.CopyTo(r, 4);
                    return Frame(r);
                }
            default:
                return Error(fc, 1);
        }
    }

    private static int Word(ReadOnlySpan<byte> f, int i) => BinaryPrimitives.ReadUInt16BigEndian(f[i..]);

    private byte[] Error(byte fc, byte code) => Frame(UnitId, (byte)(fc | 0x80), code);

    private static byte[] Frame(params byte[] body)
    {
        var frame = new byte[body.Length + 2];
        body.CopyTo(frame, 0);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(^2), CRC.Calculate16Modbus(body));
        return frame;
    }

    /// <summary>Reads requests from the stream (in any chunking) and writes the replies, until it ends.</summary>
    public async Task ServeAsync(Stream stream, CancellationToken token)
    {
        var buf = new byte[1024];
        var n = 0;
        while (!token.IsCancellationRequested)
        {
            var read = await stream.ReadAsync(buf.AsMemory(n), token);
            if (read <= 0) return;
            n += read;
            while (n > 0)
            {
                var need = RequestLength(buf.AsSpan(0, n));
                if (need == 0 || n < need) break;
                if (need < 0) need = n; // unknown function: take what has arrived as the frame
                var reply = Handle(buf.AsSpan(0, need));
                buf.AsSpan(need, n - need).CopyTo(buf);
                n -= need;
                if (reply != null) await stream.WriteAsync(reply, token);
            }
            if (n == buf.Length) n = 0;
        }
    }

    /// <summary>Listens on 127.0.0.1:port (0 = any free port) for RTU-over-TCP masters; the listener is bound on return.</summary>
    public TcpListener ListenTcp(int port, CancellationToken token)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(token); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                        try { await ServeAsync(client.GetStream(), token); } catch (Exception) { }
                });
            }
        });
        return listener;
    }

    /// <summary>Connects out to the program's listening port and answers requests on that socket, redialling after a drop.</summary>
    public async Task DialTcpAsync(string host, int port, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port, token);
                await ServeAsync(client.GetStream(), token);
            }
            catch (Exception) when (!token.IsCancellationRequested) { }
            catch (OperationCanceledException) { return; }
            try { await Task.Delay(1000, token); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Creates a pseudo-terminal pair in raw mode, serves its master side and returns the slave
    /// path (/dev/pts/N) for a SerialPort to open. Linux only.
    /// </summary>
    public string OpenPty(CancellationToken token)
    {
        int master, slave;
        try { if (Native.openpty(out master, out slave, 0, 0, 0) != 0) throw new IOException("openpty failed."); }
        catch (EntryPointNotFoundException) { if (Native.openpty_util(out master, out slave, 0, 0, 0) != 0) throw new IOException("openpty failed."); }
        // No echo or line editing, or replies written to the master would come back as input.
        var termios = new byte[256];
        Native.tcgetattr(slave, termios);
        Native.cfmakeraw(termios);
        Native.tcsetattr(slave, 0, termios);
        var path = Marshal.PtrToStringAnsi(Native.ptsname(master))!;
        // The slave fd stays open here so the master keeps working while the program closes and
        // reopens the port; both fds close when the token fires.
        var stream = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        token.Register(() => { stream.Dispose(); Native.close(slave); });
        _ = Task.Run(async () => { try { await ServeAsync(stream, token); } catch (Exception) { } });
        return path;
    }

    private static class Native
    {
        [DllImport("libc.so.6")] public static extern int openpty(out int master, out int slave, nint name, nint termp, nint winp);
        [DllImport("libutil.so.1", EntryPoint = "openpty")] public static extern int openpty_util(out int master, out int slave, nint name, nint termp, nint winp);
        [DllImport("libc.so.6")] public static extern nint ptsname(int fd);
        [DllImport("libc.so.6")] public static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc.so.6")] public static extern void cfmakeraw(byte[] termios);
        [DllImport("libc.so.6")] public static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc.so.6")] public static extern int close(int fd);
    }
}
