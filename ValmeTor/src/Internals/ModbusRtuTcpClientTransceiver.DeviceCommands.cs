/*
 * Implements device commands for a Modbus RTU-over-TCP transceiver: coil and holding-register
 * writes through the Modbus client, plus raw framed exchanges that read history record info, read
 * a record page, and read or change the communication id. WriteSome runs only while it holds the
 * shared pollState flag, and releases the flag when it finishes. Each raw command sends a
 * PollHelper-built frame over mbTcpClient with a 1 s write timeout. It then appends reads into a
 * 4096-byte buffer until the CRC check passes, plus a length rule for the record commands, and
 * hands the bytes to the matching PollHelper decoder. Every wait is linked to the instance Token,
 * and to the caller's token where one is given.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using CoreLib.IO.Buffers;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.Internals;

using System.Runtime.CompilerServices;
using CoreLib;
using CoreLib.Utils;
using FluentModbus;

partial class ModbusRtuTcpClientTransceiver : DataTransceiver
{
    /// <summary>
    /// pollState works as a lock: Interlocked.Exchange sets it to 1 and returns the previous value,
    /// so only a caller that saw 0 proceeds, and any other caller gets InvalidOperationException;
    /// the finally puts it back to 0.
    /// </summary>
    internal override async Task WriteSome(int commId, RegisterType registerType,
        ushort address, IEnumerable<(CollectionPoint point, RawPointData data)> datas)
    {
        if (Interlocked.Exchange(ref this.pollState, 1) == 0)
            try
            {
                (CollectionPoint point, RawPointData data)[] _datas;
                ModbusRtuOverTcpClient _client;

                _client = this.client!;
                // The input is copied once so that every attempt writes the same items and the log
                // message can report the item count.
                _datas = datas.ToArray();

                switch (registerType)
                {
                    case RegisterType.Coil:
                        // DoTimes is given a count of 3 and a callback that logs each failure with
                        // its attempt number; each attempt makes its own 1000 ms timeout source,
                        // so a later attempt does not start with an already expired token.
                        await MethodExtensions.DoTimes(async () =>
                            {
                                using var _writeTimeoutCts = new CancellationTokenSource(1000);
                                using var _writeCts =
                                    CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token,
                                        this.Token);
                                await PollHelper.WriteCoils(commId, address, _datas, _client, _writeCts.Token);
                            },
                            3, (ex, times) => logger.LogWarning(ex,
                                "{host}: ModbusRtuTcpClientTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                host,
                                commId, registerType, address, _datas.Length, times, ex.Message), null);

                        break;
                    case RegisterType.HoldingRegister:
                        await MethodExtensions.DoTimes(async () =>
                            {
                                using var _writeTimeoutCts = new CancellationTokenSource(1000);
                                using var _writeCts =
                                    CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token,
                                        this.Token);
                                await PollHelper.WriteHoldingRegisters(commId, address, _datas, _client, _writeCts.Token);
                            },
                            3, (ex, times) => logger.LogWarning(ex,
                                "{host}: ModbusRtuTcpClientTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                host,
                                commId, registerType, address, _datas.Length, times, ex.Message), null);

                        break;

                    // Only coils and holding registers are handled; any other type throws here,
                    // and the finally still clears pollState.
                    default:
                        throw new NotSupportedException();
                }
            }
            finally
            {
                this.pollState = 0;
            }
        else
            throw new InvalidOperationException("Data acquisition cannot pause.");
    }

    internal override async Task<(int rid, int size, int readstatus)> ReadRecordInfo(int commId, HistoryHeaderType historyHeaderType, CancellationToken cancellationToken)
    {
        CustomTcpClient _mbPort = this.mbTcpClient!;

        using (var send = PollHelper.CreateReadRecordInfoFrame(commId, historyHeaderType))
        {
            using var _writeTimeoutCts = new CancellationTokenSource(1000);
            using var _writeCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token, cancellationToken);
            // The frame's span is copied to an array because WriteAsync takes a byte array with
            // offset and count.
            await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
        }

        var recv = new byte[4096];
        var length = 0;
        while (true)
        {
            // The 30000 ms source limits each single read, not the whole loop, so a device that
            // keeps sending bytes without forming a valid frame keeps the loop going.
            using var _writeCts = new CancellationTokenSource(30000);
            using var _writeTimeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token, cancellationToken);
            var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
            if (d == 0)
                throw new System.IO.EndOfStreamException();
            length += d;

            // The reply is taken as complete only when exactly 11 bytes have been collected and
            // their CRC checks out; for example, chunks of 5 and 6 bytes pass on the second read.
            if (PollHelper.CheckCRC(recv.AsMemory()[..length]) && length == 11)
            {
                break;
            }

            // When the buffer fills without a valid frame, length returns to 0 and new bytes
            // overwrite the buffer from the start, dropping what was collected.
            if (length == recv.Length)
                length = 0;
        }
       
        // The full buffer is passed here; the accepted reply occupies its first 11 bytes.
        return PollHelper.DetectReadRecordInfoFrame(recv.AsMemory());
    }

    internal override async Task<byte[]> ReadRecordPage(int commId, HistoryHeaderType historyHeaderType, int rid,
        int pageSize, CancellationToken cancellationToken)
    {
        try
        {
            // The socket read timeout is raised to 30 s for the page transfer, and the finally
            // restores READ_TIMEOUT whether the read succeeds or throws.
            this.mbTcpClient?.SetReadTimeout(30000);
            CustomTcpClient _mbPort = this.mbTcpClient!;

            using (var send = PollHelper.CreateReadRecordFrame(commId, historyHeaderType, rid, pageSize))
            {
                using var _writeTimeoutCts = new CancellationTokenSource(1000);
                using var _writeCts =
                    CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token,
                        cancellationToken);
                await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            }

            var recv = new byte[4096];
            var length = 0;
            while (true)
            {
                using var _writeCts = new CancellationTokenSource(30000);
                using var _writeTimeoutCts =
                    CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token, cancellationToken);
                var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
                if (d == 0)
                    throw new System.IO.EndOfStreamException();
                length += d;

                this.logger.LogTrace("{host}: ReadRecordPage read {l} {length}", this.host, d, length);
                var s = recv.AsMemory()[..length];
                // A page is complete when the CRC passes and the big-endian 16-bit count at offset
                // 2 equals the number of bytes between offset 4 and the two trailing CRC bytes;
                // for a 14-byte frame that is 14 - 4 - 2 = 8. The CRC test runs first and
                // short-circuits the slice.
                if (PollHelper.CheckCRC(s)
                    && BinaryPrimitives.ReadUInt16BigEndian(s.Slice(2, 2).Span) == s.Slice(4, s.Length - 2 - 4).Length
                   )
                {
                    break;
                }

                if (length == recv.Length)
                    length = 0;
            }

            // Only the bytes received so far are passed to the decoder.
            return PollHelper.DetectReadRecordFrame(recv[..length]);
        }
        finally
        {
            this.mbTcpClient?.SetReadTimeout(READ_TIMEOUT);
        }
    }

    /// <summary>
    /// Both the request write and each read use a 1 s timeout, and the first CRC-valid prefix is
    /// accepted with no length check.
    /// </summary>
    internal override async Task<int> GetCommIdCommand()
    {
        CustomTcpClient _mbPort = this.mbTcpClient!;

        using (var send = PollHelper.CreateReadOldDeviceIdFrame())
        {
            using var _writeTimeoutCts = new CancellationTokenSource(1000);
            using var _writeCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);

            await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
        }

        var recv = new byte[4096];
        var length = 0;
        while (true)
        {
            using var _writeCts = new CancellationTokenSource(1000);
            using var _writeTimeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token);
            var d = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
            if (d == 0)
                throw new System.IO.EndOfStreamException();
            length += d;

            if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
            {
                break;
            }

            if (length == recv.Length)
                length = 0;
        }

        return PollHelper.DetectReadOldDeviceIdFrame(recv[..length]);
    }

    /// <summary>
    /// The new id is sent, and the device's reply is decoded and compared with it to confirm the
    /// change.
    /// </summary>
    internal override async Task ChangeCommIdCommand(int newId)
    {
        CustomTcpClient _mbPort = this.mbTcpClient!;

        using (var send = PollHelper.CreateWriteOldDeviceIdFrame(newId))
        {
            using var _writeTimeoutCts = new CancellationTokenSource(1000);
            using var _writeCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, this.Token);

            await _mbPort.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
        }

        var recv = new byte[4096];
        var length = 0;
        while (true)
        {
            using var _writeCts = new CancellationTokenSource(1000);
            using var _writeTimeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(_writeCts.Token, this.Token);
            var c = await _mbPort.ReadAsync(recv, length, recv.Length - length, _writeTimeoutCts.Token);
            if (c == 0)
                throw new System.IO.EndOfStreamException();
            length += c;

            if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
            {
                break;
            }

            if (length == recv.Length)
                length = 0;
        }

        // A reply that decodes to any other id counts as a failed change and throws.
        if (PollHelper.DetectWriteOldDeviceIdFrame(recv[..length]) != newId)
        {
            throw new Exception("change device id failed!");
        }
    }
}
