// Stand-in for the customised FluentModbus library the program was built against (not served here).
// Only the members the program calls: Modbus RTU masters (function codes 01-06, 0x0F, 0x10) over a
// pluggable serial transport (IModbusRtuSerialPort) and over a TCP stream (RTU frames, no MBAP
// header, through CustomTcpClient), stale input dropped before each request, the ModbusStatus gate
// on the transports, the CRC helper, and the small in-memory ModbusServer that PollHelper's cache
// helpers touch. Written from the callers.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CoreLib.IO.Checks;
using CoreLib.Utils;

namespace FluentModbus;

/// <summary>Kept for the Initialize signatures. Register data is handed over as wire bytes either way.</summary>
public enum ModbusEndianness { LittleEndian, BigEndian }

/// <summary>
/// Values of a transport's ModbusStatus gate. Normal (0) lets Modbus-client traffic through; a
/// pause with io true (ClosingPort, ReadOnly, Stopping = 2) holds it, as the program's serial
/// wrapper does at 2; a pause with io false (OpeningPort, Idle, Stopped = 1) lets the program's
/// own reads and writes through.
/// </summary>
public static class ModbusStatus
{
    public const int Normal = 0;
    public const int OpeningPort = 1, Idle = OpeningPort, Stopped = OpeningPort;
    public const int ClosingPort = 2, ReadOnly = ClosingPort, Stopping = ClosingPort;
}

/// <summary>The device answered with an exception frame (function code | 0x80).</summary>
public class ModbusException : Exception
{
    public ModbusException(byte exceptionCode, string message) : base(message) => ExceptionCode = exceptionCode;
    public byte ExceptionCode { get; }
}

public static class ModbusUtils
{
    /// <summary>CRC-16/MODBUS of the buffer; it goes on the wire low byte first.</summary>
    public static ushort CalculateCRC(Memory<byte> buffer) => CRC.Calculate16Modbus(buffer.Span);
}

/// <summary>Transport of an RTU client. The client does all its I/O through these members.</summary>
public interface IModbusRtuSerialPort
{
    string PortName { get; }
    bool IsOpen { get; }
    void Open();
    void Close();
    int Read(byte[] buffer, int offset, int count);
    Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token);
    void Write(byte[] buffer, int offset, int count);
    Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token);
}

/// <summary>
/// Modbus RTU master over an <see cref="IModbusRtuSerialPort"/>. Read data comes back as the bytes
/// on the wire (registers big-endian); write data goes out as the bytes lie in memory.
/// </summary>
public abstract class ModbusClient : IDisposable
{
    private IModbusRtuSerialPort? transport;
    private bool disposed;

    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;
    public ModbusEndianness Endianness { get; private set; }
    public abstract bool IsConnected { get; }

    private protected IModbusRtuSerialPort? Transport => transport;

    private protected void Attach(IModbusRtuSerialPort port, ModbusEndianness endianness)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        (transport, Endianness) = (port, endianness);
    }

    public Task<Memory<byte>> ReadCoilsAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => ReadAsync(0x01, unitIdentifier, startingAddress, quantity, (quantity + 7) / 8, cancellationToken);

    public Task<Memory<byte>> ReadDiscreteInputsAsync(int unitIdentifier, int startingAddress, int quantity, CancellationToken cancellationToken = default)
        => ReadAsync(0x02, unitIdentifier, startingAddress, quantity, (quantity + 7) / 8, cancellationToken);

    public Task<Memory<byte>> ReadHoldingRegistersAsync(byte unitIdentifier, ushort startingAddress, ushort quantity, CancellationToken cancellationToken = default)
        => ReadAsync(0x03, unitIdentifier, startingAddress, quantity, quantity * 2, cancellationToken);

    public Task<Memory<byte>> ReadInputRegistersAsync(byte unitIdentifier, ushort startingAddress, ushort quantity, CancellationToken cancellationToken = default)
        => ReadAsync(0x04, unitIdentifier, startingAddress, quantity, quantity * 2, cancellationToken);

    /// <summary>Reads enough registers for count values of T (count bytes when T is byte).</summary>
    public async Task<Memory<T>> ReadHoldingRegistersAsync<T>(int unitIdentifier, int startingAddress, int count, CancellationToken cancellationToken = default) where T : unmanaged
        => Cast<T>(await ReadAsync(0x03, unitIdentifier, startingAddress, Quantity<T>(count), Quantity<T>(count) * 2, cancellationToken), count);

    public async Task<Memory<T>> ReadInputRegistersAsync<T>(int unitIdentifier, int startingAddress, int count, CancellationToken cancellationToken = default) where T : unmanaged
        => Cast<T>(await ReadAsync(0x04, unitIdentifier, startingAddress, Quantity<T>(count), Quantity<T>(count) * 2, cancellationToken), count);

    public Task WriteSingleCoilAsync(int unitIdentifier, int registerAddress, bool value, CancellationToken cancellationToken = default)
        => WriteAsync(unitIdentifier, Pdu(0x05, registerAddress, value ? 0xFF00 : 0x0000, 0), cancellationToken);

    /// <summary>The value's two bytes go out in memory order, so a short built from two raw register bytes with BitConverter is written unchanged.</summary>
    public Task WriteSingleRegisterAsync(int unitIdentifier, int registerAddress, short value, CancellationToken cancellationToken = default)
    {
        var pdu = Pdu(0x06, registerAddress, 0, 0);
        MemoryMarshal.Write(pdu.AsSpan(3), in value);
        return WriteAsync(unitIdentifier, pdu, cancellationToken);
    }

    public Task WriteMultipleCoilsAsync(int unitIdentifier, int startingAddress, bool[] values, CancellationToken cancellationToken = default)
    {
        var pdu = Pdu(0x0F, startingAddress, values.Length, (values.Length + 7) / 8);
        for (var i = 0; i < values.Length; i++)
            if (values[i]) pdu[6 + i / 8] |= (byte)(1 << (i % 8));
        return WriteAsync(unitIdentifier, pdu, cancellationToken);
    }

    public Task WriteMultipleRegistersAsync<T>(int unitIdentifier, int startingAddress, T[] dataset, CancellationToken cancellationToken = default) where T : unmanaged
    {
        var data = MemoryMarshal.AsBytes(dataset.AsSpan());
        if (data.Length % 2 != 0) throw new ArgumentException("The dataset must fill whole registers.", nameof(dataset));
        var pdu = Pdu(0x10, startingAddress, data.Length / 2, data.Length);
        data.CopyTo(pdu.AsSpan(6));
        return WriteAsync(unitIdentifier, pdu, cancellationToken);
    }

    public virtual void Dispose()
    {
        if (disposed) return;
        disposed = true;
        transport?.Close();
    }

    private static ushort Quantity<T>(int count) where T : unmanaged => (ushort)((count * Unsafe.SizeOf<T>() + 1) / 2);

    private static Memory<T> Cast<T>(Memory<byte> raw, int count) where T : unmanaged => MemoryMarshal.Cast<byte, T>(raw.Span)[..count].ToArray();

    /// <summary>Function code, two big-endian words, then room for a byte count and that many data bytes (when byteCount > 0).</summary>
    private static byte[] Pdu(byte functionCode, int word1, int word2, int byteCount)
    {
        var pdu = new byte[byteCount > 0 || functionCode >= 0x0F ? 6 + byteCount : 5];
        pdu[0] = functionCode;
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(1), (ushort)word1);
        BinaryPrimitives.WriteUInt16BigEndian(pdu.AsSpan(3), (ushort)word2);
        if (pdu.Length > 5) pdu[5] = (byte)byteCount;
        return pdu;
    }

    private async Task<Memory<byte>> ReadAsync(byte functionCode, int unit, int start, int quantity, int byteCount, CancellationToken token)
    {
        var response = await TransceiveAsync(unit, Pdu(functionCode, start, quantity, 0), token);
        if (response[2] != byteCount) throw new IOException($"Expected {byteCount} data bytes, got {response[2]}.");
        return response.AsMemory(3, byteCount);
    }

    private async Task WriteAsync(int unit, byte[] pdu, CancellationToken token)
    {
        // Write replies echo the address and the value or quantity.
        var response = await TransceiveAsync(unit, pdu, token);
        if (!response.AsSpan(2, 4).SequenceEqual(pdu.AsSpan(1, 4))) throw new IOException("The write reply does not match the request.");
    }

    /// <summary>Sends one request frame and reads its whole reply, however it is split in chunks.</summary>
    private async Task<byte[]> TransceiveAsync(int unit, byte[] pdu, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var port = transport ?? throw new InvalidOperationException("The client has not been initialized.");
        var functionCode = pdu[0];
        var request = new byte[pdu.Length + 3];
        request[0] = (byte)unit;
        pdu.CopyTo(request, 1);
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(^2), CRC.Calculate16Modbus(request.AsSpan(..^2)));

        await DiscardStaleInputAsync(port);
        await WithTimeout(async t => { await port.WriteAsync(request, 0, request.Length, t); return 0; }, WriteTimeout, token);
        var response = await WithTimeout(async t =>
        {
            var buffer = new byte[260];
            int length = 0, expected = 5; // an exception reply, the shortest frame
            while (length < expected)
            {
                var read = await port.ReadAsync(buffer, length, expected - length, t);
                if (read <= 0) throw new IOException("The connection closed before the reply was complete.");
                length += read;
                if (length >= 3)
                    expected = (buffer[1] & 0x80) != 0 ? 5 : functionCode <= 0x04 ? 5 + buffer[2] : 8;
            }
            return buffer[..length];
        }, ReadTimeout, token);

        if (!CRC.Check16Modbus(response.AsSpan(..^2), BinaryPrimitives.ReadUInt16LittleEndian(response.AsSpan(^2))))
            throw new IOException("The reply failed the CRC check.");
        if (response[0] != (byte)unit) throw new IOException($"The reply came from unit {response[0]} instead of {unit}.");
        if (response[1] == (functionCode | 0x80))
            throw new ModbusException(response[2], $"The device answered function 0x{functionCode:X2} with exception code 0x{response[2]:X2}.");
        if (response[1] != functionCode) throw new IOException($"The reply has function code 0x{response[1]:X2} instead of 0x{functionCode:X2}.");
        return response;
    }

    /// <summary>
    /// Drops input already waiting, as an RTU master does before each request: a reply that came
    /// after its request timed out would otherwise be taken for the reply to this one. A TCP stream
    /// is read empty; a serial port gets a read under a cancelled token, on which it discards its
    /// input buffer (as the program's serial port does).
    /// </summary>
    private static async Task DiscardStaleInputAsync(IModbusRtuSerialPort port)
    {
        if (port is CustomTcpClient tcp)
        {
            tcp.DiscardInBuffer();
            return;
        }
        try { await port.ReadAsync(new byte[1], 0, 1, new CancellationToken(true)); }
        catch (OperationCanceledException) { }
    }

    /// <summary>Runs op under a token that also fires after timeout ms; that firing surfaces as TimeoutException.</summary>
    private static async Task<T> WithTimeout<T>(Func<CancellationToken, Task<T>> op, int timeout, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (timeout > 0) cts.CancelAfter(timeout);
        try
        {
            return await op(cts.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The Modbus operation timed out.");
        }
    }
}

/// <summary>RTU master over a serial transport supplied by the caller.</summary>
public class ModbusRtuClient : ModbusClient
{
    public int BaudRate { get; set; } = 9600;
    public Handshake Handshake { get; set; } = Handshake.None;
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;

    public override bool IsConnected => Transport?.IsOpen == true;

    /// <summary>Opens the port if needed; all traffic then goes through it.</summary>
    public void Initialize(IModbusRtuSerialPort serialPort, ModbusEndianness endianness)
    {
        if (!serialPort.IsOpen) serialPort.Open();
        Attach(serialPort, endianness);
    }
}

/// <summary>RTU frames (no MBAP header) over a connected <see cref="CustomTcpClient"/>.</summary>
public class ModbusRtuOverTcpClient : ModbusClient
{
    public CustomTcpClient TcpClient { get; private set; } = null!;

    public Socket? Socket => TcpClient?.Client;

    public override bool IsConnected
    {
        get
        {
            try { return TcpClient?.Client?.IsConnected() == true; }
            catch (ObjectDisposedException) { return false; }
        }
    }

    public void Initialize(CustomTcpClient tcpClient, ModbusEndianness endianness = ModbusEndianness.LittleEndian)
    {
        if (!tcpClient.Connected) throw new InvalidOperationException("The TCP client is not connected.");
        TcpClient = tcpClient;
        Attach(tcpClient, endianness);
    }
}

/// <summary>
/// TCP transport of the customised library. Traffic of a Modbus client (through the
/// IModbusRtuSerialPort members) fails fast with InvalidOperationException while ModbusStatus is
/// ClosingPort (2); the public ReadAsync/WriteAsync the program uses for its own frames always work.
/// </summary>
public class CustomTcpClient : TcpClient, IModbusRtuSerialPort
{
    private int readTimeout = Timeout.Infinite;

    public CustomTcpClient() { }

    public CustomTcpClient(string hostname, int port) : base(hostname, port) { }

    public int ModbusStatus { get; set; }

    /// <summary>Limit for each direct ReadAsync (ms, Infinite by default); a read that runs over throws TimeoutException.</summary>
    public void SetReadTimeout(int timeout) => readTimeout = timeout;

    public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (readTimeout > 0) cts.CancelAfter(readTimeout);
        try
        {
            return await GetStream().ReadAsync(buffer.AsMemory(offset, count), cts.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException("The read operation timed out.");
        }
    }

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        => GetStream().WriteAsync(buffer.AsMemory(offset, count), token).AsTask();

    /// <summary>Reads away the bytes already received (Modbus-client traffic, so gated like it).</summary>
    internal void DiscardInBuffer()
    {
        Gate();
        var buffer = new byte[256];
        while (Available > 0) GetStream().ReadExactly(buffer, 0, Math.Min(buffer.Length, Available));
    }

    private void Gate()
    {
        // 2 is ModbusStatus.ClosingPort (the property hides the class name here).
        if (ModbusStatus == 2) throw new InvalidOperationException($"Modbus traffic is held (status {ModbusStatus}).");
    }

    string IModbusRtuSerialPort.PortName => Client?.RemoteEndPoint?.ToString() ?? string.Empty;

    bool IModbusRtuSerialPort.IsOpen => Connected;

    void IModbusRtuSerialPort.Open()
    {
        if (!Connected) throw new InvalidOperationException("The TCP client is not connected.");
    }

    void IModbusRtuSerialPort.Close() => Close();

    int IModbusRtuSerialPort.Read(byte[] buffer, int offset, int count)
    {
        Gate();
        return GetStream().Read(buffer, offset, count);
    }

    Task<int> IModbusRtuSerialPort.ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        Gate();
        return ReadAsync(buffer, offset, count, token);
    }

    void IModbusRtuSerialPort.Write(byte[] buffer, int offset, int count)
    {
        Gate();
        GetStream().Write(buffer, offset, count);
    }

    Task IModbusRtuSerialPort.WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        Gate();
        return WriteAsync(buffer, offset, count, token);
    }
}

/// <summary>
/// In-memory register banks per unit, as read and written by PollHelper's cache helpers
/// (registers as stored bytes, bits packed eight to a byte, first bit lowest).
/// </summary>
public class ModbusServer
{
    private readonly Dictionary<byte, (short[] Holding, short[] Input, byte[] Coils, byte[] Discrete)> units = new();

    private (short[] Holding, short[] Input, byte[] Coils, byte[] Discrete) Unit(int unitIdentifier)
    {
        lock (units)
        {
            if (!units.TryGetValue((byte)unitIdentifier, out var u))
                units[(byte)unitIdentifier] = u = (new short[65536], new short[65536], new byte[8192], new byte[8192]);
            return u;
        }
    }

    public Span<short> GetHoldingRegisterBuffer(int unitIdentifier) => Unit(unitIdentifier).Holding;
    public Span<short> GetInputRegisterBuffer(int unitIdentifier) => Unit(unitIdentifier).Input;
    public Span<byte> GetCoilBuffer(int unitIdentifier) => Unit(unitIdentifier).Coils;
    public Span<byte> GetDiscreteInputBuffer(int unitIdentifier) => Unit(unitIdentifier).Discrete;
    public ModbusBits GetCoils(int unitIdentifier) => new(Unit(unitIdentifier).Coils);
    public ModbusBits GetDiscreteInputs(int unitIdentifier) => new(Unit(unitIdentifier).Discrete);
    public ModbusRegisters GetInputRegisters(int unitIdentifier) => new(Unit(unitIdentifier).Input);
    public ModbusRegisters GetHoldingRegisters(int unitIdentifier) => new(Unit(unitIdentifier).Holding);
}

public sealed class ModbusBits(byte[] buffer)
{
    public bool Get(int address) => (buffer[address / 8] & (1 << (address % 8))) != 0;

    public void Set(int address, bool value)
    {
        if (value) buffer[address / 8] |= (byte)(1 << (address % 8));
        else buffer[address / 8] &= (byte)~(1 << (address % 8));
    }
}

public sealed class ModbusRegisters(short[] buffer)
{
    /// <summary>The value of type T stored big-endian from register address on.</summary>
    public T GetBigEndian<T>(int address) where T : unmanaged
    {
        Span<byte> bytes = stackalloc byte[Unsafe.SizeOf<T>()];
        MemoryMarshal.AsBytes(buffer.AsSpan(address)).Slice(0, bytes.Length).CopyTo(bytes);
        if (BitConverter.IsLittleEndian) bytes.Reverse();
        return MemoryMarshal.Read<T>(bytes);
    }
}
