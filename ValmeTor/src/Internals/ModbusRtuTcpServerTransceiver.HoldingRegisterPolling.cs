/*
 * Polls Modbus input or holding registers from every client connected to the TCP server, and
 * writes register data back to those clients, sending each request to all clients at once. Both
 * methods claim one shared pollState flag with Interlocked.Exchange, so an overlapping poll or
 * send throws instead of waiting. Each run ends when every client has finished or when the
 * SUSPENDPOOL_CHECK_INTERVAL timeout or the transceiver's Token cancels. Requests still running
 * are then cancelled and their exceptions discarded. Each accepted poll answer is queued as a
 * RawPointData in rawCaching under commId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper.Internal;
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.Internals;

internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
{
    /// <summary>
    /// Reads point.WordCount registers at point.Address from point.SlaveID on each connected
    /// client. bytes is only a template: it is cloned for each accepted answer and is itself never
    /// written.
    /// </summary>
    public override async Task PollHoldingRegisterAsync(
        int commId, CollectionPoint point, byte[] bytes
    )
    {
        // Exchange stores 1 and returns the old value, so only a caller that saw 0 enters, and the
        // finally below puts 0 back. A caller that saw 1 goes straight to the
        // InvalidOperationException and leaves the flag as it is.
        if (Interlocked.Exchange(ref pollState, 1) == 0)
        {
            try
            {
                // Reads the field once, so every request in this run goes to the same server
                // instance.
                var _server = server;

                switch (point.RegisterType)
                {
                    case RegisterType.InputRegister:

                        {
                            // Completed by whichever comes first: all client tasks ending, or the
                            // linked token cancelling. Awaiting it bounds the poll without waiting
                            // on slow clients.
                            var pollTCS = new TaskCompletionSource();

                            using var pollHintTimeoutCts = new CancellationTokenSource(
                                SUSPENDPOOL_CHECK_INTERVAL
                            );

                            // Cancels when either the interval elapses or Token is cancelled. It
                            // is passed to every read, so either one aborts requests in flight.
                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(
                                pollHintTimeoutCts.Token, Token
                            );

                            // If pollCts is already cancelled here, the callback runs at once and
                            // the poll ends immediately. The using removes the registration when
                            // the scope ends.
                            using var _ = pollCts.Token.Register(() =>
                            {
                                pollTCS.TrySetResult();
                            });

                            // ToList starts one read per client right away. A lazy Select would
                            // start the reads again each time it is enumerated below.
                            var tasks = _server.Clients.Values.Select(async client =>
                            {
                                var result = await client.ReadInputRegistersAsync(
                                point.SlaveID,
                                point.Address,
                                point.WordCount,
                                pollCts.Token
                                );

                                // Drops answers that arrive after cancellation, null answers, and
                                // answers whose doubled length exceeds bytes.Length. For example,
                                // 4 words need 8 bytes, so a 6-byte template rejects them. The
                                // long cast keeps the doubling from overflowing int.
                                if (!pollCts.IsCancellationRequested && result != null
                                    && (long)result.Span.Length * 2 <= bytes.Length)
                                {
                                    // A separate copy for each client keeps concurrent writers
                                    // apart. Bytes past the received words keep the template's
                                    // values.
                                    var buffer = (byte[])bytes.Clone();
                                    var rawPointData = new RawPointData(commId, buffer)
                                    {
                                        PollingDT = DateTime.Now.ToString(PUBLIC_DT_FORMAT),
                                        PollingType = "TCP",
                                        KeyValues = new()
                                        {
                                            { "peer", $"{client.RemoteEndpoint.Address}:{client.RemoteEndpoint.Port}" }
                                        }
                                    };

                                    // Writes each word big-endian from the start of the buffer, so
                                    // 0x1234 becomes 0x12 then 0x34. The length check above keeps
                                    // the pointer inside the buffer.
                                    unsafe
                                    {
                                        fixed (byte* ptr = buffer)
                                        {
                                            var p = ptr;

                                            foreach (var word in result.Span)
                                            {
                                                p[0] = (byte)(word >> 8);
                                                p[1] = (byte)(word & 0xFF);

                                                p += 2;
                                            }
                                        }
                                    }

                                    // Lowercase two-digit hex of the whole buffer, trailing
                                    // template bytes included; the bytes 0x12, 0x34 give "1234".
                                    rawPointData.HexString = string.Concat(
                                        buffer.Select(b => $"{b:x2}")
                                    );

                                    rawPointData.LastBytes = buffer;

                                    // Each accepted client answer adds its own entry, so one poll
                                    // can queue several entries under the same commId.
                                    rawCaching[commId].Enqueue(rawPointData);
                                }
                            }).ToList();

                            // ContinueWith runs whatever the outcome of WhenAll, so pollTCS
                            // completes after success, failure or cancellation alike.
                            var finsishedTask = Task.WhenAll(tasks)
                                                    .ContinueWith(_ => { pollTCS.TrySetResult(); });

                            await pollTCS.Task;
                            // Aborts reads still running after a timeout. After a normal finish,
                            // no requests are left to stop.
                            pollCts.Cancel();

                            // The empty continuation succeeds even when reads faulted or were
                            // cancelled, so a failing client never throws out of the poll.
                            await Task.WhenAll(tasks.Concat([finsishedTask]))
                                      .ContinueWith(_ => { });

                            // Every task has completed by now, which Task.Dispose requires.
                            foreach (var task in tasks)
                                task.Dispose();
                        }

                        break;
                    // Follows the input register sequence step by step, but issues a holding
                    // register read.
                    case RegisterType.HoldingRegister:

                        {
                            var pollTCS = new TaskCompletionSource();

                            using var pollHintTimeoutCts = new CancellationTokenSource(
                                SUSPENDPOOL_CHECK_INTERVAL
                            );

                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(
                                pollHintTimeoutCts.Token, Token
                            );

                            using var _ = pollCts.Token.Register(() =>
                            {
                                pollTCS.TrySetResult();
                            });

                            var tasks = _server.Clients.Values.Select(async client =>
                            {
                                var result = await client.ReadHoldingRegistersAsync(
                                point.SlaveID,
                                point.Address,
                                point.WordCount,
                                pollCts.Token
                                );

                                if (!pollCts.IsCancellationRequested && result != null
                                    && (long)result.Span.Length * 2 <= bytes.Length)
                                {
                                    var buffer = (byte[])bytes.Clone();
                                    var rawPointData = new RawPointData(commId, buffer)
                                    {
                                        PollingDT = DateTime.Now.ToString(PUBLIC_DT_FORMAT),
                                        PollingType = "TCP",
                                        KeyValues = new()
                                        {
                                            { "peer", $"{client.RemoteEndpoint.Address}:{client.RemoteEndpoint.Port}" }
                                        }
                                    };

                                    unsafe
                                    {
                                        fixed (byte* ptr = buffer)
                                        {
                                            var p = ptr;

                                            foreach (var word in result.Span)
                                            {
                                                p[0] = (byte)(word >> 8);
                                                p[1] = (byte)(word & 0xFF);

                                                p += 2;
                                            }
                                        }
                                    }

                                    rawPointData.HexString = string.Concat(
                                        buffer.Select(b => $"{b:x2}")
                                    );

                                    rawPointData.LastBytes = buffer;

                                    rawCaching[commId].Enqueue(rawPointData);
                                }
                            }).ToList();

                            var finsishedTask = Task.WhenAll(tasks)
                                                    .ContinueWith(_ => { pollTCS.TrySetResult(); });

                            await pollTCS.Task;
                            pollCts.Cancel();

                            await Task.WhenAll(tasks.Concat([finsishedTask]))
                                      .ContinueWith(_ => { });

                            foreach (var task in tasks)
                                task.Dispose();
                        }

                        break;
                    default:

                        // Thrown inside the try, so the finally still releases pollState.
                        throw new NotSupportedException();
                }
            }
            finally
            {
                // Runs after success, exception or cancellation, so the next poll or send can
                // enter.
                pollState = 0;
            }

            return;
        }

        // Reached only while another poll or send holds pollState; nothing is read or written.
        throw new InvalidOperationException(
            "Data acquisition cannot pause."
        );
    }

    /// <summary>
    /// Concatenates LastBytes from every data pair and writes them as one register block starting
    /// at address on each client. Each write goes to that client's own SlaveId.Identifier, not to
    /// the points' slave IDs. Locking, timeout and cancellation work as in polling.
    /// </summary>
    public override async Task SendHoldingRegisterAsync(
        int commId, ushort address, RegisterType registerType,
        IEnumerable<(CollectionPoint, RawPointData)> datas
    )
    {
        if (Interlocked.Exchange(ref pollState, 1) == 0)
        {
            try
            {
                var _server = server;

                // Materialised once because each client's lambda walks the sequence again.
                var _datas = datas.ToArray();

                switch (registerType)
                {
                    case RegisterType.InputRegister:
                        {
                            var pollTCS = new TaskCompletionSource();

                            using var pollHintTimeoutCts = new CancellationTokenSource(
                                SUSPENDPOOL_CHECK_INTERVAL
                            );

                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(
                                pollHintTimeoutCts.Token, Token
                            );

                            using var _ = pollCts.Token.Register(() =>
                            {
                                pollTCS.TrySetResult();
                            });

                            // Pairs bytes into big-endian 16-bit values: 0x12, 0x34, 0xAB, 0xCD
                            // give 0x1234 and 0xABCD, and the latter casts to short -21555. Each
                            // client builds its own array from _datas.
                            var tasks = _server.Clients.Values.Select(
                                async client => await client.WriteMultipleRegistersAsync(
                                    client.SlaveId.Identifier,
                                    address,
                                    _datas.SelectMany(
                                        point => point.Item2.LastBytes
                                    )
                                    .Chunk(2)
                                    .Select(b => (short)((b[0] << 8) | b[1]))
                                    .ToArray(),
                                    pollCts.Token
                            )).ToList();

                            // As in polling, the wait ends when every write has finished or when
                            // the interval or Token cancels.
                            var finsishedTask = Task.WhenAll(tasks)
                                                    .ContinueWith(_ => { pollTCS.TrySetResult(); });

                            await pollTCS.Task;
                            pollCts.Cancel();

                            // Write failures are discarded here, so the caller learns nothing
                            // about individual clients.
                            await Task.WhenAll(tasks.Concat([finsishedTask]))
                                      .ContinueWith(_ => { });

                            foreach (var task in tasks)
                                task.Dispose();
                        }

                        break;
                    // Both register types are written with WriteMultipleRegistersAsync in the same
                    // way.
                    case RegisterType.HoldingRegister:
                        {
                            var pollTCS = new TaskCompletionSource();

                            using var pollHintTimeoutCts = new CancellationTokenSource(
                                SUSPENDPOOL_CHECK_INTERVAL
                            );

                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(
                                pollHintTimeoutCts.Token, Token
                            );

                            using var _ = pollCts.Token.Register(() =>
                            {
                                pollTCS.TrySetResult();
                            });

                            var tasks = _server.Clients.Values.Select(
                                async client => await client.WriteMultipleRegistersAsync(
                                    client.SlaveId.Identifier,
                                    address,
                                    _datas.SelectMany(
                                        point => point.Item2.LastBytes
                                    )
                                    .Chunk(2)
                                    .Select(b => (short)((b[0] << 8) | b[1]))
                                    .ToArray(),
                                    pollCts.Token
                            )).ToList();

                            var finsishedTask = Task.WhenAll(tasks)
                                                    .ContinueWith(_ => { pollTCS.TrySetResult(); });

                            await pollTCS.Task;
                            pollCts.Cancel();

                            await Task.WhenAll(tasks.Concat([finsishedTask]))
                                      .ContinueWith(_ => { });

                            foreach (var task in tasks)
                                task.Dispose();
                        }

                        break;
                    default:

                        throw new NotSupportedException();
                }
            }
            finally
            {
                pollState = 0;
            }

            return;
        }

        // Thrown when a poll or another send already holds pollState.
        throw new InvalidOperationException(
            "Data acquisition cannot pause."
        );
    }
}
