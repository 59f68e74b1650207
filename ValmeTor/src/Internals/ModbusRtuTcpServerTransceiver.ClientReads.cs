/*
 * Reads coils, discrete inputs and registers from devices behind the clients of a Modbus
 * RTU-over-TCP server, and sends writes to those clients. Each read helper wraps a PollHelper call
 * in a per-attempt timeout linked to the poll token. It retries through DoTimes with a warning
 * log, then hands its result to a TaskCompletionSource that several client tasks may share, so the
 * first answer wins. RecvAllClientAsync and WriteAllClientAsync fan one call out to every client,
 * then cancel and drain the rest. WaitPollPauseSubmitState holds polling while a pause is
 * submitted and updates pollState.
 */
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using LiteDB;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValmeTor.Internals;



partial class ModbusRtuTcpServerTransceiver : DataTransceiver
{
    /// <summary>
    /// Per-attempt limit: a device that never answers is dropped after 1000 ms per attempt, unless
    /// the poll token fires sooner.
    /// </summary>
    private const int ReadTimeoutMs = 1000;
    private const int ReadRetryTimes = 3;

    /// <summary>
    /// Each call makes a fresh 1000 ms timer linked with pollToken, so every retry gets its own
    /// full second. Either source cancels the token passed to read.
    /// </summary>
    private static async Task<T> ReadWithTimeoutAsync<T>(Func<CancellationToken, Task<T>> read, CancellationToken pollToken)
    {
        using var readTimeoutCts = new CancellationTokenSource(ReadTimeoutMs);
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(readTimeoutCts.Token, pollToken);
        return await read(readCts.Token);
    }

    /// <summary>
    /// Sets the exception only if none of the tasks completed successfully. TrySetException leaves
    /// pollTCS alone when it already holds a result.
    /// </summary>
    private static void CheckAnyClientSucceeded<T>(List<Task> tasks, TaskCompletionSource<T> pollTCS)
    {
        if (!tasks.Any(i => i.IsCompletedSuccessfully))
        {
            pollTCS.TrySetException(new Exception("Poll all clients failed!"));
        }
    }

    /// <summary>
    /// Reads all status coils in pm from one client and publishes them as one RawDataPack under
    /// sid. The last DoTimes argument makes the retries depend on whether a poll pause has been
    /// submitted.
    /// </summary>
    private async Task PollStatusFromClientAsync(ModbusRtuOverTcpClient client, Guid sid, int commId, RegisterType reg,
        List<(ushort, List<CollectionPoint>)> pm, ConcurrentBag<int> onlineIds,
        CancellationTokenSource pollCts, TaskCompletionSource<RawDataPack> pollTCS)
    {
        var rtDataPack = new RawDataPack(sid);
        var data = await MethodExtensions.DoTimes<(string, RawPointData)[]>(
            () => ReadWithTimeoutAsync(token => PollHelper.ReadCoils(commId, pm, client, token), pollCts.Token),
            ReadRetryTimes,
            (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver polling status Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                host, commId, reg, pm.First().Item1, times, ex.Message),
            () => pollPauseSubmitState != PollPauseSubmitState.None);
        // commId is added once per online point, so the bag may hold it several times. Duplicate
        // point keys keep the latest value.
        foreach (var value in data)
        {
            if (RawPointDataExtension.CheckStatusPointIsOnline(value.Item2))
            {
                onlineIds.Add(commId);
            }
            rtDataPack.AddOrUpdate(value.Item1, value.Item2, (k, v) => value.Item2);
        }
        // When several clients share pollTCS, only the first completed pack is kept and later ones
        // are ignored.
        pollTCS.TrySetResult(rtDataPack);
    }

    /// <summary>
    /// Checks every 100 ms while a pause is submitted, holding pollState at 0, and sets it to 1
    /// once resumed. Completes waiter with true if cts is cancelled during the wait, otherwise with
    /// false.
    /// </summary>
    private async Task WaitPollResumeAsync(TaskCompletionSource<bool> waiter, CancellationTokenSource cts)
    {
        while (pollPauseSubmitState != PollPauseSubmitState.None)
        {
            if (cts.Token.IsCancellationRequested)
            {
                waiter.TrySetResult(true);
                return;
            }
            pollState = 0;
            await Task.Delay(100);
        }
        pollState = 1;
        waiter.TrySetResult(false);
    }

    private async Task<bool> WaitPollPauseSubmitState()
    {
        // With no pause submitted this returns false at once; otherwise the poll waits in
        // WaitPollResumeAsync until ResumePool, and true means the transceiver stopped meanwhile.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(Token);
        var waiter = new TaskCompletionSource<bool>();
        if (this.pollPauseSubmitState != PollPauseSubmitState.None)
        {
            // Runs the wait loop on the thread pool. The caller awaits waiter, which is set just
            // before the loop returns.
            var pauseTask = Task.Run(() => WaitPollResumeAsync(waiter, cts));
            var stopped = await waiter.Task;
            // Waits for the loop to exit before the using block disposes cts, which the loop still
            // reads.
            await pauseTask;
            return stopped;
        }
        waiter.TrySetResult(false);
        return await waiter.Task;
    }

    /// <summary>
    /// Shared body of the single-point read wrappers below: read picks the PollHelper function, and
    /// this method adds the timeout, retries and logging. Passing null as the last DoTimes argument
    /// gives no pause-based condition here.
    /// </summary>
    private async Task ReadPointFromClientAsync(ModbusRtuOverTcpClient client, int commId, CollectionPoint point,
        Func<int, CollectionPoint, ModbusClient, CancellationToken, Task<RawPointData>> read,
        CancellationTokenSource pollCts, TaskCompletionSource<RawPointData> pollTCS)
    {
        var data = await MethodExtensions.DoTimes<RawPointData>(
            () => ReadWithTimeoutAsync(token => read(commId, point, client, token), pollCts.Token),
            ReadRetryTimes,
            (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                host, commId, point.RegisterType, point.Address, times, ex.Message),
            null);
        // Only the first client to finish sets pollTCS.
        pollTCS.TrySetResult(data);
    }

    private Task ReadCoilFromClientAsync(ModbusRtuOverTcpClient client, int commId, CollectionPoint point,
        CancellationTokenSource pollCts, TaskCompletionSource<RawPointData> pollTCS)
        => ReadPointFromClientAsync(client, commId, point, (id, p, c, t) => PollHelper.ReadCoil(id, p, c, t), pollCts, pollTCS);

    private Task ReadDiscreteInputFromClientAsync(ModbusRtuOverTcpClient client, int commId, CollectionPoint point,
        CancellationTokenSource pollCts, TaskCompletionSource<RawPointData> pollTCS)
        => ReadPointFromClientAsync(client, commId, point, (id, p, c, t) => PollHelper.ReadDiscreteInput(id, p, c, t), pollCts, pollTCS);

    private Task ReadHoldingRegisterFromClientAsync(ModbusRtuOverTcpClient client, int commId, CollectionPoint point,
        CancellationTokenSource pollCts, TaskCompletionSource<RawPointData> pollTCS)
        => ReadPointFromClientAsync(client, commId, point, (id, p, c, t) => PollHelper.ReadHoldingRegister(id, p, c, t), pollCts, pollTCS);

    private Task ReadInputRegisterFromClientAsync(ModbusRtuOverTcpClient client, int commId, CollectionPoint point,
        CancellationTokenSource pollCts, TaskCompletionSource<RawPointData> pollTCS)
        => ReadPointFromClientAsync(client, commId, point, (id, p, c, t) => PollHelper.ReadInputRegister(id, p, c, t), pollCts, pollTCS);

    /// <summary>
    /// Shared body of the multi-point read wrappers. points must be non-empty because the failure
    /// log reads points.First().
    /// </summary>
    private async Task ReadSomeFromClientAsync(ModbusRtuOverTcpClient client, int commId, RegisterType registerType, CollectionPoint[] points,
        Func<int, CollectionPoint[], ModbusClient, CancellationToken, Task<(string, RawPointData)[]>> read,
        CancellationTokenSource pollCts, TaskCompletionSource<Dictionary<string, RawPointData>> pollTCS)
    {
        var data = await MethodExtensions.DoTimes<(string, RawPointData)[]>(
            () => ReadWithTimeoutAsync(token => read(commId, points, client, token), pollCts.Token),
            ReadRetryTimes,
            (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                host, commId, registerType, points.First().Address, points.Length, times, ex.Message),
            null);
        // ToDictionary throws on duplicate point keys. The task then faults and pollTCS is left
        // unset.
        pollTCS.TrySetResult(data.ToDictionary(i => i.Item1, i => i.Item2));
    }

    private Task ReadCoilsFromClientAsync(ModbusRtuOverTcpClient client, int commId, RegisterType registerType, CollectionPoint[] points,
        CancellationTokenSource pollCts, TaskCompletionSource<Dictionary<string, RawPointData>> pollTCS)
        => ReadSomeFromClientAsync(client, commId, registerType, points, (id, p, c, t) => PollHelper.ReadCoils(id, p, c, t), pollCts, pollTCS);

    private Task ReadDiscreteInputsFromClientAsync(ModbusRtuOverTcpClient client, int commId, RegisterType registerType, CollectionPoint[] points,
        CancellationTokenSource pollCts, TaskCompletionSource<Dictionary<string, RawPointData>> pollTCS)
        => ReadSomeFromClientAsync(client, commId, registerType, points, (id, p, c, t) => PollHelper.ReadDiscreteInputs(id, p, c, t), pollCts, pollTCS);

    /// <summary>
    /// Sends the request through every client of _server and returns the first frame that comes
    /// back. If the timeout or the owner token fires first, awaiting the result throws
    /// TaskCanceledException.
    /// </summary>
    private async Task<T> RecvAllClientAsync<T>(InternalServer _server,
        Func<ModbusRtuOverTcpClient, CancellationToken, Task<T>> clientRecvFunc, int timeout)
    {
        var pollTCS = new TaskCompletionSource<T>();
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(timeoutCts.Token, this.Token);
        // Cancels the result once the timeout or the owner Token fires, so the await below cannot
        // hang after that.
        using var ctsRegistry = pollCts.Token.Register(() =>
        {
            pollTCS.TrySetCanceled();
        });
        // Starts one task per client. A task whose token is already cancelled never runs its body.
        var tasks = _server.Clients.Values.Select(client => Task.Run(async () =>
        {
            var frame = await clientRecvFunc(client, pollCts.Token);
            pollTCS.TrySetResult(frame);
        }, pollCts.Token)).ToList();
        // This continuation always succeeds, so client faults are not rethrown from it.
        var finishTask = Task.WhenAll(tasks).ContinueWith(t => { });
        var frame = await pollTCS.Task;
        // A frame has arrived, so this stops the clients that are still receiving.
        pollCts.Cancel();
        // wait all task and end.
        await Task.WhenAll(tasks.Concat<Task>(new[] { finishTask })).ContinueWith(t => { });
        foreach (var taskItem in tasks) { taskItem.Dispose(); }
        return frame;
    }

    /// <summary>
    /// Unlike RecvAllClientAsync, this returns normally on timeout. It finishes when all sends end,
    /// when SUSPENDPOOL_CHECK_INTERVAL elapses, or when Token fires.
    /// </summary>
    private async Task WriteAllClientAsync(
        InternalServer _server,
        Func<ModbusRtuOverTcpClient, CancellationToken, Task> clientSendFunc
    )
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
            // Completing instead of cancelling makes the timeout end the wait quietly rather than
            // throw.
            pollTCS.TrySetResult();
        });

        // Each send starts directly on the caller's thread, not through Task.Run.
        var tasks = _server.Clients.Values.Select(client => clientSendFunc(client, pollCts.Token)).ToList();

        // Completes pollTCS once every send has ended, whether it succeeded or failed.
        var finsishedTask = Task.WhenAll(tasks)
                                .ContinueWith(_ => { pollTCS.TrySetResult(); });

        await pollTCS.Task;
        // Cancels sends that are still running after the timeout.
        pollCts.Cancel();

        // The empty continuation absorbs send faults and cancellations, so none reach the caller.
        await Task.WhenAll(tasks.Concat([finsishedTask]))
                  .ContinueWith(_ => { });

        foreach (var task in tasks)
            task.Dispose();
    }
}
