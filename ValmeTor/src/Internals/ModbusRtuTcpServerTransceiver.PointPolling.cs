/*
 * Reads Modbus point values through the clients held by the server, either one point at a time
 * (PollAsync) or all points of one register type (PollAllAsync). Both methods claim the shared
 * pollState flag with Interlocked.Exchange so that only one poll of either kind runs at once, and
 * both release it in a finally block. Each poll starts one background task per client in
 * server.Clients, and all of these tasks race to settle a single TaskCompletionSource: the first
 * value, error or cancellation wins, and later attempts are ignored. A linked token fires after
 * SUSPENDPOOL_CHECK_INTERVAL or when the instance Token is cancelled, and it ends the poll as
 * cancelled. When the awaited outcome is a value, the method cancels the client loops and waits
 * for every task before it returns.
 */
using FluentModbus;
using ValmeTor.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ValmeTor.Internals.ModbusRtuTcpClientTransceiver;

namespace ValmeTor.Internals
{
    /// <summary>
    /// ModbusRtuOverTcp服务端数据收发器
    /// </summary>
    internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
    {
        /// <summary>
        /// Reads one point through whichever client answers first. It returns the value from the
        /// first successful read. It throws InvalidOperationException if another poll holds
        /// pollState, and NotSupportedException for an unhandled RegisterType. Otherwise it
        /// rethrows the first read error, or a cancellation, if either reaches the shared
        /// completion source before a value does.
        /// </summary>
        public async Task<RawPointData> PollAsync(int commId, CollectionPoint point)
        {
            // Exchange writes 1 and returns the old value in one atomic step, so only a caller
            // that saw 0 gets in. A concurrent PollAsync or PollAllAsync sees 1 and takes the else
            // branch.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                try
                {
                    // Reads the field once so that every task below works on the same server
                    // object, even if the field is replaced while the poll runs.
                    var server = this.server;
                    if (point.RegisterType == RegisterType.Coil)
                    {
                        // Shared by all client tasks. Its Try* methods let only the first outcome
                        // stick, so a late reply, error or cancellation from another client is
                        // dropped without notice.
                        var pollTCS = new TaskCompletionSource<RawPointData>();
                        // Its timer starts at construction and cancels after
                        // SUSPENDPOOL_CHECK_INTERVAL, which caps how long the poll can wait for an
                        // outcome.
                        using var suspendPoolCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                        // Fires when either the timeout above or the transceiver-wide Token is
                        // cancelled. The client loops test this token to know when to stop.
                        using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(suspendPoolCts.Token, Token);
                        // On cancellation, settles the poll as cancelled. The warning is traced
                        // only when this call won, that is, when no value or error had arrived
                        // first. Disposing the registration at the end of the scope stops it from
                        // firing afterwards.
                        using var tmePollCtsRegister = pollCts.Token.Register(() => { if (pollTCS.TrySetCanceled()) Trace.TraceWarning($"[Cancel Warning] {point.Tag}"); });
                        // ToList starts one task per entry in server.Clients right away, rather
                        // than lazily when the sequence is enumerated later.
                        var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                        {
                            try
                            {
                                // Waits up to 3000 ms for the client to be connected with a
                                // readable stream. If that never happens, the task ends without
                                // reading and adds no outcome.
                                if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                {
                                    // The loop goes on reading even after the completion source is
                                    // settled. Only the cancel issued after the await below ends
                                    // it.
                                    while (!pollCts.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            // Reads the coil at the point's start address from the
                                            // point's slave, in big-endian order.
                                            switch (c.ReadCoil(point.SlaveAdress, (ushort)point.StartAddress, ByteOrder.BigEndian))
                                            {
                                                // A reply with at least one element settles the poll
                                                // with element 0. RawPointData receives the current
                                                // value of pollState, which is 1 while this poll
                                                // holds the flag.
                                                case var coils when coils.Length >= 1: pollTCS.TrySetResult(new RawPointData(commId, pollState, point.Tag, coils[0])); break;
                                                // An empty reply fails the poll with
                                                // EXCEPTION_EMPTYRESPONSE, unless another client
                                                // already settled it.
                                                default: pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE); break;
                                            }
                                            // After a successful read, a client waits
                                            // POLL_INTERVAL plus the commSpan delay below before
                                            // reading again. After a failed read it waits only
                                            // commSpan, because the catch skips this line.
                                            await Task.Delay(POLL_INTERVAL);
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed read from any single client fails the whole
                                            // poll if nothing settled it first. The loop continues
                                            // afterwards.
                                            pollTCS.TrySetException(ex);
                                        }
                                        // commSpan is taken as a number of milliseconds.
                                        await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                    }
                                }
                            }
                            catch (Exception ex) { pollTCS.TrySetException(ex); }
                        })).ToList();
                        // Runs once every client task has ended and cancels the poll if it is
                        // still open. With an empty server.Clients, WhenAll over no tasks is
                        // already complete, so the poll ends as cancelled at once. The same
                        // happens when no client became ready within 3000 ms.
                        var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetCanceled(); });
                        RawPointData result;
                        try
                        {
                            // Throws TaskCanceledException, or the first read error, when one of
                            // those settled the source first. The finally still cancels the loops
                            // and waits for them.
                            result = await pollTCS.Task;
                        }
                        finally
                        {
                            // Stops the remaining client loops once the poll has an outcome. This must
                            // happen before the wait below, or that wait would last until the timeout.
                            pollCts.Cancel();
                            // ContinueWith with an empty body turns a faulted or cancelled wait
                            // into a plain completion, so task errors are not rethrown here. The
                            // wait only ensures that no loop is still using a client when the
                            // method returns.
                            await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                        }
                        // Disposing the tasks is valid only because each of them has finished by
                        // this point.
                        foreach (var task in tasks) task.Dispose();
                        return result;
                    }
                    else if (point.RegisterType == RegisterType.Input)
                    {
                        // Same race as the coil branch, but it reads discrete inputs.
                        var pollTCS = new TaskCompletionSource<RawPointData>();
                        using var suspendPoolCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                        using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(suspendPoolCts.Token, Token);
                        // Settles the poll as cancelled when the timeout or Token fires, tracing
                        // the point's tag only if no other outcome came first.
                        using var tmePollCtsRegister = pollCts.Token.Register(() => { if (pollTCS.TrySetCanceled()) Trace.TraceWarning($"[Cancel Warning] {point.Tag}"); });
                        var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                        {
                            try
                            {
                                // Clients that are not ready within 3000 ms leave the race without
                                // reading.
                                if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                {
                                    while (!pollCts.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            // Reads the discrete input at the point's address.
                                            // Element 0 becomes the value, and an empty reply
                                            // becomes EXCEPTION_EMPTYRESPONSE.
                                            switch (c.ReadDiscreteInputs(point.SlaveAdress, (ushort)point.StartAddress, ByteOrder.BigEndian))
                                            {
                                                case var input when input.Length >= 1: pollTCS.TrySetResult(new RawPointData(commId, pollState, point.Tag, input[0])); break;
                                                default: pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE); break;
                                            }
                                            await Task.Delay(POLL_INTERVAL);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any read exception fails the poll if it is still
                                            // open, and the loop keeps running.
                                            pollTCS.TrySetException(ex);
                                        }
                                        await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                    }
                                }
                            }
                            catch (Exception ex) { pollTCS.TrySetException(ex); }
                        })).ToList();
                        // Once every task ends with the poll still open, the poll is cancelled.
                        // This also covers having no clients at all.
                        var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetCanceled(); });
                        // There is no try/finally around this await. If it throws, the next three
                        // lines are skipped and control goes straight to the outer finally.
                        var result = await pollTCS.Task;
                        // Cancel must come before the wait below, because the client loops stop
                        // only on this token.
                        pollCts.Cancel();
                        // The empty continuation swallows task faults, so this wait never throws.
                        await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                        foreach (var task in tasks) task.Dispose();
                        return result;
                    }
                    else if (point.RegisterType == RegisterType.HoldingRegister)
                    {
                        // Register branch. Unlike the two bit branches, the value is an array of
                        // registers rather than a single element.
                        var pollTCS = new TaskCompletionSource<RawPointData>();
                        using var suspendPoolCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                        using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(suspendPoolCts.Token, Token);
                        using var tmePollCtsRegister = pollCts.Token.Register(() => { if (pollTCS.TrySetCanceled()) Trace.TraceWarning($"[Cancel Warning] {point.Tag}"); });
                        // One reading task per client, all racing on pollTCS.
                        var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                        {
                            try
                            {
                                if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                {
                                    while (!pollCts.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            // Requests RegisterLength / 2 registers. Integer
                                            // division means RegisterLength 4 and RegisterLength 5
                                            // both request 2.
                                            switch (c.ReadHoldingRegisters(point.SlaveAdress, (ushort)point.StartAddress, (ushort)(point.RegisterLength / 2), ByteOrder.BigEndian))
                                            {
                                                // Requires at least that many elements and keeps
                                                // exactly the first ones, so for RegisterLength 4 a
                                                // reply of 3 elements yields the first 2. When
                                                // RegisterLength is below 2 the count is 0, the
                                                // check always passes and the value is an empty
                                                // array.
                                                case var holding when holding.Length >= point.RegisterLength / 2: pollTCS.TrySetResult(new RawPointData(commId, pollState, point.Tag, holding.Take(point.RegisterLength / 2).ToArray())); break;
                                                // A reply shorter than the requested count fails the
                                                // poll with EXCEPTION_EMPTYRESPONSE.
                                                default: pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE); break;
                                            }
                                            await Task.Delay(POLL_INTERVAL);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Read errors fail the poll if it is still open, and
                                            // the loop keeps running.
                                            pollTCS.TrySetException(ex);
                                        }
                                        await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                    }
                                }
                            }
                            catch (Exception ex) { pollTCS.TrySetException(ex); }
                        })).ToList();
                        // Cancels the poll once no client task is left and no outcome was set.
                        var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetCanceled(); });
                        // Rethrows the first error or cancellation, which skips the cleanup lines
                        // below.
                        var result = await pollTCS.Task;
                        // Stops the client loops, which would otherwise keep reading.
                        pollCts.Cancel();
                        await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                        // All tasks have finished after the wait above, so they can be disposed.
                        foreach (var task in tasks) task.Dispose();
                        return result;
                    }
                    else if (point.RegisterType == RegisterType.InputRegister)
                    {
                        // Input-register branch. It has the same structure as the holding-register
                        // branch but uses a different read call.
                        var pollTCS = new TaskCompletionSource<RawPointData>();
                        using var suspendPoolCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                        using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(suspendPoolCts.Token, Token);
                        using var tmePollCtsRegister = pollCts.Token.Register(() => { if (pollTCS.TrySetCanceled()) Trace.TraceWarning($"[Cancel Warning] {point.Tag}"); });
                        var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                        {
                            try
                            {
                                if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                {
                                    while (!pollCts.IsCancellationRequested)
                                    {
                                        try
                                        {
                                            // Requests RegisterLength / 2 input registers from the
                                            // point's slave and address.
                                            switch (c.ReadInputRegisters(point.SlaveAdress, (ushort)point.StartAddress, (ushort)(point.RegisterLength / 2), ByteOrder.BigEndian))
                                            {
                                                // Keeps the first RegisterLength / 2 elements when
                                                // the reply is long enough. For RegisterLength 6, 3
                                                // registers are requested and kept.
                                                case var input when input.Length >= point.RegisterLength / 2: pollTCS.TrySetResult(new RawPointData(commId, pollState, point.Tag, input.Take(point.RegisterLength / 2).ToArray())); break;
                                                // A short reply fails the poll.
                                                default: pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE); break;
                                            }
                                            await Task.Delay(POLL_INTERVAL);
                                        }
                                        catch (Exception ex)
                                        {
                                            pollTCS.TrySetException(ex);
                                        }
                                        await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                    }
                                }
                            }
                            catch (Exception ex) { pollTCS.TrySetException(ex); }
                        })).ToList();
                        // Cancels the poll when every task has ended without a value.
                        var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetCanceled(); });
                        // Waits for the first outcome from any client.
                        var result = await pollTCS.Task;
                        // Ends the client loops after a value has arrived.
                        pollCts.Cancel();
                        // Waits for the loops and the merge task to end, and swallows their
                        // faults.
                        await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                        foreach (var task in tasks) task.Dispose();
                        return result;
                    }
                    else
                        throw new NotSupportedException();
                }
                finally
                {
                    // Releases the flag on every exit path, including exceptions and
                    // cancellations, so the next poll can claim it.
                    pollState = 0;
                }
            }
            else
                throw new InvalidOperationException("Data acquisition cannot pause.");
        }

        /// <summary>
        /// Reads all given points of one register type and returns a map from tag to value. Unlike
        /// PollAsync, a busy pollState yields an empty dictionary instead of an exception. A value
        /// result is produced only after every client task has ended, which for a ready client
        /// happens once CheckPointsComplention returns false. An error from any client, or a
        /// cancellation, settles the poll first, and the await rethrows it.
        /// </summary>
        public async Task<Dictionary<string, RawPointData>> PollAllAsync(int commId, RegisterType registerType, IEnumerable<CollectionPoint> points)
        {
            // Filled concurrently by all client tasks. AddOrUpdate stores the same value whether
            // the tag is new or not, so each tag keeps the latest read from whichever client wrote
            // last.
            var pollResult = new ConcurrentDictionary<string, RawPointData>();
            // Atomic claim of the shared flag. On failure the still-empty pollResult is copied and
            // returned.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                try
                {
                    // A single read of the field, so every task uses the same server object.
                    var server = this.server;
                    // One source serves the whole batch. It holds either the final snapshot, the
                    // first error, or a cancellation.
                    var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
                    // Bounds the whole batch poll to SUSPENDPOOL_CHECK_INTERVAL.
                    using var suspendPoolCts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                    // Cancelled by the timeout or by the transceiver-wide Token.
                    using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(suspendPoolCts.Token, Token);
                    // Settles the batch as cancelled. The warning carries no tag because the poll
                    // covers many points.
                    using var pollCtsRegister = pollCts.Token.Register(() => { if (pollTCS.TrySetCanceled()) Trace.TraceWarning($"[Cancel Warning]"); });
                    // Each case starts its own set of client tasks. Every case ends in a return,
                    // and the default throws.
                    switch (registerType)
                    {
                        case RegisterType.Coil:
                            {
                                // One task per client. ToList starts them all now.
                                var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Clients not ready within 3000 ms skip reading and finish
                                        // at once.
                                        if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                        {
                                            // The loop condition is CheckPointsComplention alone,
                                            // not the token. A cancellation stops only the reads
                                            // inside the group loop, while this outer loop keeps
                                            // running with its delays until CheckPointsComplention
                                            // returns false.
                                            while (CheckPointsComplention())
                                            {
                                                try
                                                {
                                                    // Reads the points group by group, as
                                                    // PollingTagGroup splits them with
                                                    // POLL_BATCH_MAXMUN. Every group is handled before
                                                    // the pauses below.
                                                    foreach (var points in PollingTagGroup(points, POLL_BATCH_MAXMUN))
                                                    {
                                                        // Materialised so the group can be indexed and
                                                        // counted.
                                                        var pointList = points.ToList();
                                                        // Once cancelled, no read is issued, and each
                                                        // remaining group only repeats the cancellation.
                                                        if (!pollCts.IsCancellationRequested)
                                                        {
                                                            // CheckContinuity decides whether one request can
                                                            // cover the whole group or whether each point must
                                                            // be read on its own.
                                                            bool coilsContinues = pointList.CheckContinuity();
                                                            if (coilsContinues)
                                                            {
                                                                // One request for pointList.Count coils, starting at
                                                                // the first point's address. The slave number is
                                                                // taken from the first point only.
                                                                var coils = c.ReadCoils(pointList[0].SlaveAdress, (ushort)pointList[0].StartAddress, (ushort)pointList.Count, ByteOrder.BigEndian);
                                                                foreach (var point in pointList)
                                                                {
                                                                    // The offset from the first address picks each
                                                                    // point's bit: in a group starting at 10, the point
                                                                    // at 13 uses index 3.
                                                                    var coil = coils[point.StartAddress - pointList[0].StartAddress];
                                                                    // For boolean points the raw bit is XORed with
                                                                    // NormalityValue, so a true NormalityValue inverts
                                                                    // the stored reading. Other point types keep the raw
                                                                    // value.
                                                                    if (point is CollectionPoint_Boolean cpb)
                                                                        pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, coil ^ (cpb.NormalityValue)), (k, v) => new RawPointData(commId, pollState, point.Tag, coil ^ (cpb.NormalityValue)));
                                                                    else
                                                                        pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, coil), (k, v) => new RawPointData(commId, pollState, point.Tag, coil));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Fallback for a non-continuous group: one request
                                                                // per point.
                                                                foreach (var item in pointList)
                                                                {
                                                                    // Reads a single coil, using that point's own slave
                                                                    // and address.
                                                                    var coils = c.ReadCoils(item.SlaveAdress, (ushort)item.StartAddress, 1, ByteOrder.BigEndian);
                                                                    // An empty reply fails the whole poll, but the
                                                                    // remaining points of the group are still read.
                                                                    if (coils.Length >= 1)
                                                                    {
                                                                        if (item is CollectionPoint_Boolean cpb)
                                                                            pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, coils[0] ^ (cpb.NormalityValue)), (k, v) => new RawPointData(commId, pollState, item.Tag, coils[0] ^ (cpb.NormalityValue)));
                                                                        else
                                                                            pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, coils[0]), (k, v) => new RawPointData(commId, pollState, item.Tag, coils[0]));
                                                                    }
                                                                    else
                                                                        pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE);
                                                                }
                                                            }
                                                        }
                                                        else
                                                            pollTCS.TrySetCanceled();
                                                    }
                                                    // Pauses after a full pass over all groups, not
                                                    // after each group.
                                                    await Task.Delay(POLL_INTERVAL);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Any exception during a pass fails the poll if
                                                    // nothing else settled it first. The outer loop then
                                                    // starts the next pass.
                                                    pollTCS.TrySetException(ex);
                                                }
                                                // Additional pause of commSpan milliseconds between
                                                // passes, also taken after a failed pass.
                                                await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                            }
                                        }
                                    }
                                    catch (Exception ex) { pollTCS.TrySetException(ex); }
                                })).ToList();
                                // Once every client task has ended with nothing else settled, the
                                // result is a copy of pollResult at that moment. With no clients,
                                // or none ready within 3000 ms, this happens at once and gives an
                                // empty dictionary.
                                var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetResult(pollResult.ToDictionary()); });
                                // Throws when the poll was cancelled or failed. The outer finally
                                // still releases the flag.
                                var result = await pollTCS.Task;
                                // Ends the group reads of any task still running.
                                pollCts.Cancel();
                                // The empty continuation makes this wait complete without
                                // rethrowing task faults.
                                await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                                // All tasks are complete here, so disposing them is allowed.
                                foreach (var task in tasks) task.Dispose();
                                return result;
                            }
                        // Discrete-input case. It is laid out like the coil case, with the same
                        // single-request and per-point paths.
                        case RegisterType.Input:
                            {
                                var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Waits up to 3000 ms for a usable client connection.
                                        if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                        {
                                            // Repeats full passes until CheckPointsComplention
                                            // returns false.
                                            while (CheckPointsComplention())
                                            {
                                                try
                                                {
                                                    // Iterates the groups produced by PollingTagGroup.
                                                    foreach (var points in PollingTagGroup(points, POLL_BATCH_MAXMUN))
                                                    {
                                                        var pointList = points.ToList();
                                                        if (!pollCts.IsCancellationRequested)
                                                        {
                                                            // Chooses between one range request and per-point
                                                            // requests.
                                                            bool inputsContinues = pointList.CheckContinuity();
                                                            if (inputsContinues)
                                                            {
                                                                // One discrete-input request covering
                                                                // pointList.Count addresses from the first point.
                                                                var coils = c.ReadDiscreteInputs(pointList[0].SlaveAdress, (ushort)pointList[0].StartAddress, (ushort)pointList.Count, ByteOrder.BigEndian);
                                                                foreach (var point in pointList)
                                                                {
                                                                    // Index by address offset: a group starting at 20
                                                                    // maps the point at 21 to index 1.
                                                                    var coil = coils[point.StartAddress - pointList[0].StartAddress];
                                                                    // Boolean points are XORed with NormalityValue
                                                                    // before they are stored.
                                                                    if (point is CollectionPoint_Boolean cpb)
                                                                        pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, coil ^ (cpb.NormalityValue)), (k, v) => new RawPointData(commId, pollState, point.Tag, coil ^ (cpb.NormalityValue)));
                                                                    else
                                                                        pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, coil), (k, v) => new RawPointData(commId, pollState, point.Tag, coil));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                foreach (var item in pointList)
                                                                {
                                                                    // Per-point discrete-input read of one element.
                                                                    var coils = c.ReadDiscreteInputs(item.SlaveAdress, (ushort)item.StartAddress, 1, ByteOrder.BigEndian);
                                                                    // An empty reply fails the poll, and reading
                                                                    // continues with the next point.
                                                                    if (coils.Length >= 1)
                                                                    {
                                                                        if (item is CollectionPoint_Boolean cpb)
                                                                            pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, coils[0] ^ (cpb.NormalityValue)), (k, v) => new RawPointData(commId, pollState, item.Tag, coils[0] ^ (cpb.NormalityValue)));
                                                                        else
                                                                            pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, coils[0]), (k, v) => new RawPointData(commId, pollState, item.Tag, coils[0]));
                                                                    }
                                                                    else
                                                                        pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE);
                                                                }
                                                            }
                                                        }
                                                        else
                                                            pollTCS.TrySetCanceled();
                                                    }
                                                    // Pause after each full pass.
                                                    await Task.Delay(POLL_INTERVAL);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The first exception settles the poll as failed.
                                                    pollTCS.TrySetException(ex);
                                                }
                                                await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                            }
                                        }
                                    }
                                    catch (Exception ex) { pollTCS.TrySetException(ex); }
                                })).ToList();
                                // Settles the poll with a snapshot of pollResult once no task is
                                // left.
                                var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetResult(pollResult.ToDictionary()); });
                                // Waits for the snapshot, the first error, or a cancellation.
                                var result = await pollTCS.Task;
                                // Stops further reads by the remaining tasks.
                                pollCts.Cancel();
                                // Waits for all tasks and swallows their faults.
                                await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                                foreach (var task in tasks) task.Dispose();
                                return result;
                            }
                        // Holding-register case. Each point spans RegisterLength / 2 registers.
                        case RegisterType.HoldingRegister:
                            {
                                var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                                {
                                    try
                                    {
                                        // Clients not ready within 3000 ms contribute nothing.
                                        if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                        {
                                            while (CheckPointsComplention())
                                            {
                                                try
                                                {
                                                    // Reads each group from PollingTagGroup in turn.
                                                    foreach (var points in PollingTagGroup(points, POLL_BATCH_MAXMUN))
                                                    {
                                                        var pointList = points.ToList();
                                                        if (!pollCts.IsCancellationRequested)
                                                        {
                                                            // A continuous group is fetched with a single
                                                            // request.
                                                            bool holdingsContinues = pointList.CheckContinuity();
                                                            if (holdingsContinues)
                                                            {
                                                                // The register count is the sum of every point's
                                                                // RegisterLength / 2. Points at 100 with
                                                                // RegisterLength 4 and at 102 with RegisterLength 2
                                                                // give 2 + 1 = 3 registers, read from address 100.
                                                                var holdings = c.ReadHoldingRegisters(pointList[0].SlaveAdress, (ushort)pointList[0].StartAddress, (ushort)pointList.Sum(p => p.RegisterLength / 2), ByteOrder.BigEndian);
                                                                foreach (var point in pointList)
                                                                {
                                                                    // Skips by the address offset, then takes the
                                                                    // point's own register count. In the example above,
                                                                    // the second point skips 2 and takes 1. Take returns
                                                                    // fewer elements, without error, if the reply is
                                                                    // short.
                                                                    var holding = holdings.Skip((int)(point.StartAddress - pointList[0].StartAddress)).Take(point.RegisterLength / 2).ToArray();
                                                                    pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, holding), (k, v) => new RawPointData(commId, pollState, point.Tag, holding));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                foreach (var item in pointList)
                                                                {
                                                                    // Per-point request for RegisterLength / 2 registers
                                                                    // at that point's own slave and address.
                                                                    var holdings = c.ReadHoldingRegisters(item.SlaveAdress, (ushort)item.StartAddress, (ushort)(item.RegisterLength / 2), ByteOrder.BigEndian);
                                                                    // A reply shorter than the requested count fails the
                                                                    // poll. Other points are still read.
                                                                    if (holdings.Length >= item.RegisterLength / 2)
                                                                    {
                                                                        // Keeps exactly the point's register count.
                                                                        var holding = holdings.Take(item.RegisterLength / 2).ToArray();
                                                                        pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, holding), (k, v) => new RawPointData(commId, pollState, item.Tag, holding));
                                                                    }
                                                                    else
                                                                        pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE);
                                                                }
                                                            }
                                                        }
                                                        else
                                                            pollTCS.TrySetCanceled();
                                                    }
                                                    // Pause after a full pass over all groups.
                                                    await Task.Delay(POLL_INTERVAL);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The first exception fails the poll if it is still
                                                    // open.
                                                    pollTCS.TrySetException(ex);
                                                }
                                                await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                            }
                                        }
                                    }
                                    catch (Exception ex) { pollTCS.TrySetException(ex); }
                                })).ToList();
                                // When every task has ended, the snapshot of pollResult becomes
                                // the result.
                                var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetResult(pollResult.ToDictionary()); });
                                // Rethrows a failure or a cancellation and skips the lines below.
                                var result = await pollTCS.Task;
                                // Cancels the remaining reads after a result.
                                pollCts.Cancel();
                                // Waits for every task without rethrowing their faults.
                                await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                                foreach (var task in tasks) task.Dispose();
                                return result;
                            }
                        // Input-register case. It uses the same batched layout as the
                        // holding-register case, read with input-register requests.
                        case RegisterType.InputRegister:
                            {
                                var tasks = server.Clients.Values.Select(c => Task.Run(async () =>
                                {
                                    try
                                    {
                                        // A 3000 ms readiness wait per client.
                                        if (SpinWait.SpinUntil(() => c.IsConnected && c.Stream.CanRead, 3000))
                                        {
                                            while (CheckPointsComplention())
                                            {
                                                try
                                                {
                                                    // Group-by-group reading, as in the other cases.
                                                    foreach (var points in PollingTagGroup(points, POLL_BATCH_MAXMUN))
                                                    {
                                                        var pointList = points.ToList();
                                                        if (!pollCts.IsCancellationRequested)
                                                        {
                                                            // Continuity check for the group.
                                                            bool holdingsContinues = pointList.CheckContinuity();
                                                            if (holdingsContinues)
                                                            {
                                                                // One request for the summed register count of the
                                                                // group, starting at the first point's address.
                                                                var holdings = c.ReadInputRegisters(pointList[0].SlaveAdress, (ushort)pointList[0].StartAddress, (ushort)pointList.Sum(p => p.RegisterLength / 2), ByteOrder.BigEndian);
                                                                foreach (var point in pointList)
                                                                {
                                                                    // Slices each point's registers out of the combined
                                                                    // reply by its address offset.
                                                                    var holding = holdings.Skip((int)(point.StartAddress - pointList[0].StartAddress)).Take(point.RegisterLength / 2).ToArray();
                                                                    pollResult.AddOrUpdate(point.Tag, new RawPointData(commId, pollState, point.Tag, holding), (k, v) => new RawPointData(commId, pollState, point.Tag, holding));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                foreach (var item in pointList)
                                                                {
                                                                    // Per-point input-register request of RegisterLength
                                                                    // / 2 registers.
                                                                    var holdings = c.ReadInputRegisters(item.SlaveAdress, (ushort)item.StartAddress, (ushort)(item.RegisterLength / 2), ByteOrder.BigEndian);
                                                                    // A short reply fails the poll.
                                                                    if (holdings.Length >= item.RegisterLength / 2)
                                                                    {
                                                                        var holding = holdings.Take(item.RegisterLength / 2).ToArray();
                                                                        pollResult.AddOrUpdate(item.Tag, new RawPointData(commId, pollState, item.Tag, holding), (k, v) => new RawPointData(commId, pollState, item.Tag, holding));
                                                                    }
                                                                    else
                                                                        pollTCS.TrySetException(EXCEPTION_EMPTYRESPONSE);
                                                                }
                                                            }
                                                        }
                                                        else
                                                            pollTCS.TrySetCanceled();
                                                    }
                                                    // Pause after each pass.
                                                    await Task.Delay(POLL_INTERVAL);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The first exception settles the poll as failed.
                                                    pollTCS.TrySetException(ex);
                                                }
                                                await Task.Delay(TimeSpan.FromMilliseconds(commSpan));
                                            }
                                        }
                                    }
                                    catch (Exception ex) { pollTCS.TrySetException(ex); }
                                })).ToList();
                                // Completes the poll with the collected values once all tasks end.
                                var tmergedTask = Task.WhenAll(tasks).ContinueWith(t => { if (!pollTCS.Task.IsCompleted) pollTCS.TrySetResult(pollResult.ToDictionary()); });
                                // Waits for the final outcome.
                                var result = await pollTCS.Task;
                                // Stops the group reads of any task still running.
                                pollCts.Cancel();
                                // Waits for every task and ignores their faults.
                                await Task.WhenAll(tasks.Concat(new[] { tmergedTask })).ContinueWith(t => { });
                                foreach (var task in tasks) task.Dispose();
                                return result;
                            }
                        default:
                            // Thrown inside the try for any other register type, so the finally
                            // below still resets the flag.
                            throw new NotSupportedException();
                    }
                }
                finally
                {
                    // Releases the flag whether the poll returned, failed or was cancelled.
                    pollState = 0;
                }
            }
            else return pollResult.ToDictionary();
        }
    }
}
