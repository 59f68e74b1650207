using AutoMapper.Internal;
using FluentModbus;
using ValmeTor.Commons;
using ValmeTor.Exceptions;
using ValmeTor.Models;
using ValmeTor.Utilities;
using MessagePipe;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ValmeTor.Internals.ModbusRtuTcpServerTransceiver;

namespace ValmeTor.Internals
{
    internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
    {
        public async Task<Dictionary<string, RawPointData>> SendPollMesage(int commId, RegisterType registerType, IEnumerable<CollectionPoint> points)
        {
            // Only one poll may run at a time. A second caller that arrives while pollState is 1
            // gets an exception, and the finally block sets it back to 0 whatever way the method
            // exits.
            if (Interlocked.Exchange(ref pollState, 1) != 0) { throw new InvalidOperationException("Data acquisition cannot pause."); }
            // Copies the server into a local so that every client task in this poll uses the same
            // client set, even if the field is replaced.
            var server = this.server;
            try
            {
                // Reads the points into an array once, so each client task works from the same
                // snapshot and does not enumerate the source sequence again.
                var _points = points.ToArray();
                // poll
                if (registerType == RegisterType.Coil)
                {
                    var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
                    // The poll ends when SUSPENDPOOL_CHECK_INTERVAL runs out or when the owner's
                    // Token is cancelled, whichever comes first.
                    using var timeoutCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                    using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.Token);
                    // When the poll is cancelled before any client has produced a result, the
                    // caller receives null instead of a dictionary. Each completion uses TrySet,
                    // so only the first one counts and any later one does nothing.
                    using var ctsRegistry = pollCts.Token.Register(() =>
                    {
                        pollTCS.TrySetResult(null);
                    });
                    // Each connected client is polled on its own task. With no clients connected,
                    // only the timeout or the owner token can complete pollTCS.
                    var tasks = server.Clients.Values.Select(client => Task.Run(async () =>
                    {
                        // Each client fills its own dictionary keyed by point Address, so tasks
                        // never share RawPointData objects. Two points with the same Address make
                        // ToDictionary throw inside the task.
                        var cloneDatas = _points.ToDictionary(x => x.Address, x => new RawPointData() { PointId = x.PointId, DataType = PointDataType.Boolean, Address = x.Address, CommunicationId = commId, });
                        do
                        {
                            var batchDelsy = this.GetPollDelayTime();
                            // Waits before every request, including the first, to pace the
                            // requests sent to each device.
                            if (batchDelsy > 0) { await Task.Delay(batchDelsy); }
                            var rspFrame = await SendReceiveAsync(client, client => this.RtuOverTcpHander.ReadCoils(client, 1, 0, 1, pollCts.Token));
                            // A null frame skips the parse. In a do-while loop, continue jumps to
                            // the loop condition, so a null frame is retried until cancellation.
                            if (rspFrame is null)
                            {
                                continue;
                            }
                            var walker = new ModbusReadOnlyBitCollectionFrameWalker(rspFrame, 0, 0, 1);
                            for (int j = 0; j < walker.Count; j++)
                            {
                                // Turns the PDU address into a lookup key by taking one off it and
                                // adding the offset. For example, PduAddress 1 with j 0 gives key
                                // "0", and PduAddress 1 with j 2 gives key "2". Bits whose key has
                                // no matching point are dropped.
                                if (cloneDatas.TryGetValue((walker.PduAddress - 1 + j).ToString(), out var data)) { data.BooleanValue = walker.ReadBoolean(j); }
                            }
                            break;
                        }
                        while (!pollCts.IsCancellationRequested);

                        pollTCS.TrySetResult(cloneDatas);
                    }, pollCts.Token)).ToList();
                    // The empty continuation absorbs faults and cancellations from the client
                    // tasks, so the final wait cannot rethrow them.
                    var finishTask = Task.WhenAll(tasks).ContinueWith(t => { });
                    var result = await pollTCS.Task;
                    // Stops every client loop that is still running once a result or null has been
                    // taken.
                    pollCts.Cancel();
                    // wait all task and end.
                    await Task.WhenAll(tasks.Concat<Task>(new[] { finishTask })).ContinueWith(t => { });
                    // Disposes the tasks only after the wait above. Task.Dispose throws on a task
                    // that has not yet finished.
                    foreach (var item in tasks) { item.Dispose(); }
                    return result;
                }
                if (registerType == RegisterType.Input)
                {
                    var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
                    using var timeoutCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                    using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.Token);
                    using var ctsRegistry = pollCts.Token.Register(() =>
                    {
                        pollTCS.TrySetResult(null);
                    });
                    var tasks = server.Clients.Values.Select(client => Task.Run(async () =>
                    {
                        // Discrete inputs are read as booleans, the same way as coils.
                        var cloneDatas = _points.ToDictionary(x => x.Address, x => new RawPointData() { PointId = x.PointId, DataType = PointDataType.Boolean, Address = x.Address, CommunicationId = commId, });
                        do
                        {
                            var batchDelsy = this.GetPollDelayTime();
                            if (batchDelsy > 0) { await Task.Delay(batchDelsy); }
                            var rspFrame = await SendReceiveAsync(client, client => this.RtuOverTcpHander.ReadDiscreteInputs(client, 1, 0, 1, pollCts.Token));
                            if (rspFrame is null)
                            {
                                continue;
                            }
                            var walker = new ModbusReadOnlyBitCollectionFrameWalker(rspFrame, 0, 0, 1);
                            for (int j = 0; j < walker.Count; j++)
                            {
                                if (cloneDatas.TryGetValue((walker.PduAddress - 1 + j).ToString(), out var data)) { data.BooleanValue = walker.ReadBoolean(j); }
                            }
                            break;
                        }
                        while (!pollCts.IsCancellationRequested);

                        pollTCS.TrySetResult(cloneDatas);
                    }, pollCts.Token)).ToList();
                    var finishTask = Task.WhenAll(tasks).ContinueWith(t => { });
                    var result = await pollTCS.Task;
                    pollCts.Cancel();
                    // wait all task and end.
                    await Task.WhenAll(tasks.Concat<Task>(new[] { finishTask })).ContinueWith(t => { });
                    foreach (var item in tasks) { item.Dispose(); }
                    return result;
                }
                if (registerType == RegisterType.HoldingRegister)
                {
                    var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
                    using var timeoutCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                    using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.Token);
                    using var ctsRegistry = pollCts.Token.Register(() =>
                    {
                        pollTCS.TrySetResult(null);
                    });
                    var tasks = server.Clients.Values.Select(client => Task.Run(async () =>
                    {
                        // Holding registers are read as 16-bit words, so WordValue is set instead
                        // of BooleanValue.
                        var cloneDatas = _points.ToDictionary(x => x.Address, x => new RawPointData() { PointId = x.PointId, DataType = PointDataType.Word, Address = x.Address, CommunicationId = commId, });
                        do
                        {
                            var batchDelsy = this.GetPollDelayTime();
                            if (batchDelsy > 0) { await Task.Delay(batchDelsy); }
                            var rspFrame = await SendReceiveAsync(client, client => this.RtuOverTcpHander.ReadHoldingRegisters(client, 1, 0, 1, pollCts.Token));
                            if (rspFrame is null)
                            {
                                continue;
                            }
                            var walker = new ModbusReadOnlyWordCollectionFrameWalker(rspFrame, 0, 0, 1);
                            for (int j = 0; j < walker.Count; j++)
                            {
                                if (cloneDatas.TryGetValue((walker.PduAddress - 1 + j).ToString(), out var data)) { data.WordValue = walker.ReadUInt16(j); }
                            }
                            break;
                        }
                        while (!pollCts.IsCancellationRequested);

                        pollTCS.TrySetResult(cloneDatas);
                    }, pollCts.Token)).ToList();
                    var finishTask = Task.WhenAll(tasks).ContinueWith(t => { });
                    var result = await pollTCS.Task;
                    pollCts.Cancel();
                    // wait all task and end.
                    await Task.WhenAll(tasks.Concat<Task>(new[] { finishTask })).ContinueWith(t => { });

                    foreach (var item in tasks) { item.Dispose(); }
                    return result;
                }
                if (registerType == RegisterType.InputRegister)
                {
                    var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
                    using var timeoutCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                    using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.Token);
                    using var ctsRegistry = pollCts.Token.Register(() =>
                    {
                        pollTCS.TrySetResult(null);
                    });
                    var tasks = server.Clients.Values.Select(client => Task.Run(async () =>
                    {
                        var cloneDatas = _points.ToDictionary(x => x.Address, x => new RawPointData() { PointId = x.PointId, DataType = PointDataType.Word, Address = x.Address, CommunicationId = commId, });
                        do
                        {
                            var batchDelsy = this.GetPollDelayTime();
                            if (batchDelsy > 0) { await Task.Delay(batchDelsy); }
                            var rspFrame = await SendReceiveAsync(client, client => this.RtuOverTcpHander.ReadInputRegisters(client, 1, 0, 1, pollCts.Token));
                            if (rspFrame is null)
                            {
                                continue;
                            }
                            var walker = new ModbusReadOnlyWordCollectionFrameWalker(rspFrame, 0, 0, 1);
                            for (int j = 0; j < walker.Count; j++)
                            {
                                if (cloneDatas.TryGetValue((walker.PduAddress - 1 + j).ToString(), out var data)) { data.WordValue = walker.ReadUInt16(j); }
                            }
                            break;
                        }
                        while (!pollCts.IsCancellationRequested);

                        pollTCS.TrySetResult(cloneDatas);
                    }, pollCts.Token)).ToList();
                    var finishTask = Task.WhenAll(tasks).ContinueWith(t => { });
                    var result = await pollTCS.Task;
                    pollCts.Cancel();
                    // wait all task and end.
                    await Task.WhenAll(tasks.Concat<Task>(new[] { finishTask })).ContinueWith(t => { });

                    foreach (var item in tasks) { item.Dispose(); }
                    return result;
                }
                // Any other register type is rejected, and the finally block still resets
                // pollState.
                throw new NotSupportedException();
            }
            finally { pollState = 0; }
        }

        /// <summary>
        /// Returns false at once when no pause has been submitted. Otherwise it releases every
        /// pending pause waiter. If the 5000 ms timer fires first, awaiting the waiter throws
        /// TaskCanceledException.
        /// </summary>
        private async Task<bool> WaitPollExit()
        {
            using var cts = new CancellationTokenSource(5000);
            var waiter = new TaskCompletionSource<bool>();
            using var registry = cts.Token.Register(() => { waiter.TrySetCanceled(); });
            if (this.pollPauseSubmitState == PollPauseSubmitState.None)
            {
                waiter.TrySetResult(false);
                return await waiter.Task;
            }
            var runTask = Task.Run(async () =>
            {
                for (int i = 0; i < this.waiters.Length; i++)
                {
                    var waiter = Volatile.Read(ref this.waiters[i]);
                    // The CompareExchange clears a slot only if it still holds the waiter that was
                    // read. This way each waiter is completed once, even if another thread changes
                    // the slot at the same moment.
                    if (waiter != null && Interlocked.CompareExchange(ref this.waiters[i], null, waiter) == waiter) { waiter.TrySetResult(true); }
                }
                // The short delay gives released waiters time to resume before runTask completes.
                await Task.Delay(50);
            });
            await runTask;
            waiter.TrySetResult(true);
            var result = await waiter.Task;
            return result;
        }
    }
}
