/*
 * Sends device commands over a Modbus RTU serial link: writes to coils or holding registers, reads
 * history record info and record pages, and reads or changes the device's communication id. Each
 * command writes a frame built by PollHelper. It then adds response bytes to a 4096-byte buffer
 * until a CRC check passes, with extra length checks for record reads, and starts over at offset
 * zero if the buffer fills. The record reads raise the port's read timeout to 30000 ms and restore
 * READ_TIMEOUT in finally. The nested CustomModbusRtuSerialPort wraps a SerialPort for
 * FluentModbus, refuses interface I/O while ModbusStatus is 2 and turns its own timeouts into
 * TimeoutException.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Ports;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.Internals;

internal partial class ModbusRtuSerialClientTransceiver : DataTransceiver
{
    internal override async Task WriteSome(int commId, RegisterType registerType, ushort address, IEnumerable<(CollectionPoint, RawPointData)> datas)
    {
        // Atomically sets pollState to 1 and looks at its old value. If another operation already
        // holds it, the write fails at once with InvalidOperationException instead of waiting.
        if (Interlocked.Exchange(ref this.pollState, 1) == 0)
        {
            try
            {
                // The client is read into a local once, so every attempt in the lambdas below uses
                // the same instance.
                var _client = this.client;
                // The input is materialized once, so each attempt sends the same items and the
                // logged count matches what was sent.
                var _datas = datas.ToArray();

                if (registerType == RegisterType.Coil)
                {
                    // The lambda goes to DoTimes with a count of 3 and a handler that logs each
                    // exception with the value passed as times.
                    await MethodExtensions.DoTimes(async () =>
                    {
                        // Each attempt gets its own 1000 ms limit, linked with the transceiver's
                        // Token so shutdown also cancels it. Both sources are disposed when the
                        // attempt ends.
                        using var _writeTimeoutCts = new CancellationTokenSource(1000);

                        using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);
                        await PollHelper.WriteCoils(commId, address, _datas, _client, _writeCts.Token);
                    }, 3,
                    (ex, times) =>
                    {
                        this.logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", this.port, commId, registerType, address, _datas.Length, times, ex.Message);
                    }, null);
                }
                else if (registerType == RegisterType.HoldingRegister)
                {
                    await MethodExtensions.DoTimes(async () =>
                    {
                        using var _writeTimeoutCts = new CancellationTokenSource(1000);

                        using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);
                        await PollHelper.WriteHoldingRegisters(commId, address, _datas, _client, _writeCts.Token);
                    }, 3,
                    (ex, times) =>
                    {
                        this.logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", this.port, commId, registerType, address, _datas.Length, times, ex.Message);
                    }, null);
                }
                else
                {
                    // Only Coil and HoldingRegister can be written here; any other type still goes
                    // through finally and releases pollState.
                    throw new NotSupportedException();
                }
            }
            finally
            {
                // Releases the claim even when the write or the unsupported-type path throws, so
                // later operations can take it.
                this.pollState = 0;
            }
        }
        else
        {
            throw new InvalidOperationException("Data acquisition cannot pause.");
        }
    }
    internal override async Task<(int, int, int)> ReadRecordInfo(int commId, HistoryHeaderType historyHeaderType, CancellationToken cancellationToken)
    {
        try
        {
            // The port's own read limit comes from ReadTimeout, so raising it lets a slow device
            // reply before the read is aborted.
            this.mbPort?.SetReadTimeout(30000);
            var _mbPort = this.mbPort;

            using (var send = PollHelper.CreateReadRecordInfoFrame(commId, historyHeaderType))
            {
                using var _writeTimeoutCts = new CancellationTokenSource(1000);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token, cancellationToken);
                // The frame is copied to an array because the port API takes byte[]. The using
                // block disposes send once the write finishes.
                await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            }

            var recv = new byte[4096];
            var length = 0;

            while (true)
            {
                // Each read gets its own 30000 ms limit, linked with the transceiver's Token and
                // the caller's token.
                using var _writeCts = new CancellationTokenSource(30000);
                using var _writeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token, cancellationToken);
                // Reads append at offset length, so a reply split across several reads builds up
                // in one buffer.
                var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
                length += d;
                // A reply counts only when it is exactly 11 bytes and passes CRC. For example, if
                // the first read returns 6 bytes, the check fails and the loop reads again until
                // 11 bytes are there.
                if (PollHelper.CheckCRC(recv.AsMemory()[..length]) && length == 11)
                {
                    break;
                }
                else
                {
                    // If 4096 bytes pile up without a match, the offset goes back to 0 and new
                    // bytes overwrite the buffer from the start.
                    if (length == recv.Length)
                    {
                        length = 0;
                    }
                }
            }


            // The whole buffer is passed on; the accepted frame fills its first 11 bytes.
            return PollHelper.DetectReadRecordInfoFrame(recv.AsMemory());
        }
        finally
        {
            // Restores the normal read timeout after success, failure or cancellation.
            this.mbPort?.SetReadTimeout(READ_TIMEOUT);
        }
    }
    internal override async Task<byte[]> ReadRecordPage(int commId, HistoryHeaderType historyHeaderType, int rid, int pageSize, CancellationToken cancellationToken)
    {
        try
        {
            this.mbPort?.SetReadTimeout(30000);
            var _mbPort = this.mbPort;

            using (var send = PollHelper.CreateReadRecordFrame(commId, historyHeaderType, rid, pageSize))
            {
                using var _writeTimeoutCts = new CancellationTokenSource(1000);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token, cancellationToken);
                await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            }

            var recv = new byte[4096];
            var length = 0;

            while (true)
            {
                using var _writeCts = new CancellationTokenSource(30000);
                using var _writeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token, cancellationToken);
                var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
                length += d;
                this.logger.LogTrace("{port}: ReadRecordPage read {l} {length}", this.port, d, length);
                var rtRecv = recv.AsMemory()[..length];

                // A valid CRC is not enough on its own; the length field must also agree.
                if (PollHelper.CheckCRC(rtRecv))
                {
                    // Bytes 2–3 hold the big-endian payload length, and it must equal the bytes
                    // between the 4-byte header and the 2-byte CRC. For example, a 108-byte reply
                    // needs a field value of 102.
                    var dataLength = BinaryPrimitives.ReadUInt16BigEndian(rtRecv.Slice(2, 2).Span);
                    if (dataLength == rtRecv[4..^2].Length)
                    {
                        break;
                    }
                }

                if (length == recv.Length)
                {
                    length = 0;
                }
            }


            // Only the filled part of the buffer is copied and parsed.
            return PollHelper.DetectReadRecordFrame(recv[0..length]);
        }
        finally
        {
            this.mbPort?.SetReadTimeout(READ_TIMEOUT);
        }
    }
    /// <summary>
    /// Unlike the record reads, this neither changes the read timeout nor claims pollState. Each
    /// read is limited to 1000 ms, and the first reply that passes CRC is accepted without a length
    /// check.
    /// </summary>
    internal override async Task<int> GetCommIdCommand()
    {
        var _mbPort = this.mbPort;

        using (var send = PollHelper.CreateReadOldDeviceIdFrame())
        {
            using var _writeTimeoutCts = new CancellationTokenSource(1000);
            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);
            await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
        }

        var recv = new byte[4096];
        var length = 0;

        while (true)
        {
            using var _writeCts = new CancellationTokenSource(1000);
            using var _writeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token);
            var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
            length += d;
            if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
            {
                break;
            }
            else
            {
                if (length == recv.Length)
                {
                    length = 0;
                }
            }
        }

        return PollHelper.DetectReadOldDeviceIdFrame(recv[0..length]);
    }
    /// <summary>
    /// Sends the new id, waits for a reply that passes CRC, and checks that the id decoded from the
    /// reply matches the one requested.
    /// </summary>
    internal override async Task ChangeCommIdCommand(int newId)
    {
        var _mbPort = this.mbPort;

        using (var send = PollHelper.CreateWriteOldDeviceIdFrame(newId))
        {
            using var _writeTimeoutCts = new CancellationTokenSource(1000);
            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);
            await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
        }

        var recv = new byte[4096];
        var length = 0;

        while (true)
        {
            using var _writeCts = new CancellationTokenSource(1000);
            using var _writeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token);
            var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
            length += d;
            if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
            {
                break;
            }
            else
            {
                if (length == recv.Length)
                {
                    length = 0;
                }
            }
        }

        var data = PollHelper.DetectWriteOldDeviceIdFrame(recv[0..length]);
        // For example, if newId is 5 and the reply decodes to 5, the call returns; any other value
        // throws.
        if (data != newId)
        {
            throw new Exception("change device id failed!");
        }
    }

    /// <summary>
    /// Adapts a SerialPort to FluentModbus's IModbusRtuSerialPort. Its async reads and writes use
    /// the port's ReadTimeout and WriteTimeout as cancellation timers.
    /// </summary>
    private class CustomModbusRtuSerialPort : IModbusRtuSerialPort, IDisposable
    {
        private SerialPort _serialPort;
        public CustomModbusRtuSerialPort(SerialPort serialPort)
        {
            this._serialPort = serialPort;
        }

        /// <summary>
        /// While this is 2, every read or write through the interface throws
        /// InvalidOperationException; the internal Read, ReadAsync, Write and WriteAsync methods
        /// skip this check.
        /// </summary>
        internal int ModbusStatus { get; set; }
        internal bool IsOpen { get => this._serialPort.IsOpen; }
        internal void SetReadTimeout(int timeout)
        {
            this._serialPort.ReadTimeout = timeout;
        }

        string IModbusRtuSerialPort.PortName => this._serialPort.PortName;

        bool IModbusRtuSerialPort.IsOpen => this._serialPort.IsOpen;

        void IModbusRtuSerialPort.Open()
        {
            this._serialPort.Open();
        }

        void IModbusRtuSerialPort.Close()
        {
            this._serialPort.Close();
        }

        int IModbusRtuSerialPort.Read(byte[] buffer, int offset, int count)
        {
            if (this.ModbusStatus == 2)
            {
                throw new InvalidOperationException();
            }
            return this.Read(buffer, offset, count);
        }

        async Task<int> IModbusRtuSerialPort.ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            if (this.ModbusStatus == 2)
            {
                throw new InvalidOperationException();
            }
            return await this.ReadAsync(buffer, offset, count, token);
        }

        void IModbusRtuSerialPort.Write(byte[] buffer, int offset, int count)
        {
            if (this.ModbusStatus == 2)
            {
                throw new InvalidOperationException();
            }
            this.Write(buffer, offset, count);
        }

        async Task IModbusRtuSerialPort.WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            if (this.ModbusStatus == 2)
            {
                throw new InvalidOperationException();
            }
            await this.WriteAsync(buffer, offset, count, token);
        }

        internal int Read(byte[] buffer, int offset, int count)
        {
            return this._serialPort.Read(buffer, offset, count);
        }
        internal async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            // The timer comes from ReadTimeout, for example 30000 ms during record reads. A value
            // of -1 (SerialPort.InfiniteTimeout) makes the source never fire on its own.
            using var timeoutCts = new CancellationTokenSource(this._serialPort.ReadTimeout);
            // When the timer fires, pending input is discarded so late bytes are not read as part
            // of the next reply. The IsOpen check avoids calling DiscardInBuffer on a closed port,
            // which throws.
            using var _ = timeoutCts.Token.Register(() =>
            {
                if (((IModbusRtuSerialPort)this).IsOpen)
                {
                    this._serialPort.DiscardInBuffer();
                }
            });
            // Caller cancellation is forwarded into timeoutCts, so one token drives the stream
            // read and the catch filters can tell which source fired.
            using var __ = token.Register(() => timeoutCts.Cancel());

            try
            {
                return await this._serialPort.BaseStream.ReadAsync(buffer, offset, count, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Caller cancellation is rethrown unchanged. This filter must come first because
                // forwarding also marks timeoutCts as cancelled.
                throw;
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                // Reaching here means only the timer fired, so the result is reported as a
                // timeout.
                throw new TimeoutException("The asynchronous read operation timed out.");
            }
            catch (IOException) when (timeoutCts.IsCancellationRequested && !token.IsCancellationRequested)
            {
                // An IOException raised while only the timer has fired is also reported as a
                // timeout.
                throw new TimeoutException("The asynchronous read operation timed out.");
            }
        }

        internal void Write(byte[] buffer, int offset, int count)
        {
            this._serialPort.Write(buffer, offset, count);
        }
        internal async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
        {
            // Writes work like reads: WriteTimeout sets the timer, and when it fires, unsent
            // output is discarded.
            using var timeoutCts = new CancellationTokenSource(this._serialPort.WriteTimeout);
            using var _ = timeoutCts.Token.Register(() =>
            {
                this._serialPort.DiscardOutBuffer();
            });
            using var __ = token.Register(() => timeoutCts.Cancel());

            try
            {
                await this._serialPort.BaseStream.WriteAsync(buffer, offset, count, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                throw new TimeoutException("The asynchronous write operation timed out.");
            }
            catch (IOException) when (timeoutCts.IsCancellationRequested && !token.IsCancellationRequested)
            {
                throw new TimeoutException("The asynchronous write operation timed out.");
            }
        }

        public void Dispose()
        {
            ((IModbusRtuSerialPort)this).Close();
        }
    }
}
