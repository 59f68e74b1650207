/*
 * Runs Modbus reads and writes against every client currently connected to the server at once, and
 * completes with whichever client answers first. Each operation builds one shared
 * TaskCompletionSource and a CancellationTokenSource whose cancellation also cancels that source.
 * It starts one task per entry in server.Clients and lets the first successful task set the
 * result. A continuation over all the tasks turns the case where no client succeeded into an
 * exception. Reads and writes retry each client through MethodExtensions.DoTimes with a fresh
 * timeout per attempt, while Send and Recv run a caller-supplied function once per client with no
 * retry or timeout of their own.
 */
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

namespace ValmeTor.Internals;
internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
{
    /// <summary>
    /// The returned registration is disposed by each caller's using declaration when the method
    /// exits, which removes the callback that cancels the shared TaskCompletionSource.
    /// </summary>
    private static CancellationTokenRegistration CancellationHandle(CancellationTokenSource cts, Action action) => cts.Token.Register(action);

    internal override async Task<RawPointData> Read(int commId, CollectionPoint point)
    {
        // Every connected client reads in parallel and the first result wins, as in ReadSome.
        var pollTCS = new TaskCompletionSource<RawPointData>();
        using var pollCts = new CancellationTokenSource();
        using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());
        // Register types other than Coil, Input and InputRegister fall to the holding-register
        // read. The helpers are handed both pollCts and pollTCS, and this method only awaits
        // pollTCS, so the result reaches it through the helpers, through cancellation, or through
        // CheckAnyClientSucceeded.
        var tasks = server.Clients.Values.Select(_client => point.RegisterType switch
        {
            RegisterType.Coil => ReadCoilFromClientAsync(_client, commId, point, pollCts, pollTCS),
            RegisterType.Input => ReadDiscreteInputFromClientAsync(_client, commId, point, pollCts, pollTCS),
            RegisterType.InputRegister => ReadInputRegisterFromClientAsync(_client, commId, point, pollCts, pollTCS),
            _ => ReadHoldingRegisterFromClientAsync(_client, commId, point, pollCts, pollTCS),
        }).ToList();
        // The continuation is discarded rather than awaited: the method returns as soon as pollTCS
        // completes, and the continuation runs later, once every client task has finished, even
        // when some of them faulted.
        _ = Task.WhenAll(tasks).ContinueWith(t => CheckAnyClientSucceeded(tasks, pollTCS));
        return await pollTCS.Task;
    }

    internal override async Task<Dictionary<string, RawPointData>> ReadSome(int commId, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points)
    {
        // Copied once; the logged address comes from the first point.
        var _points = points.ToArray();
        // Coils and discrete inputs use per-client helpers as Read does, with the whole copied
        // point array sent to each client.
        if (registerType is RegisterType.Coil or RegisterType.Input)
        {
            var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());
            var tasks = server.Clients.Values.Select(_client => registerType == RegisterType.Coil
                ? ReadCoilsFromClientAsync(_client, commId, registerType, _points, pollCts, pollTCS)
                : ReadDiscreteInputsFromClientAsync(_client, commId, registerType, _points, pollCts, pollTCS)).ToList();
            _ = Task.WhenAll(tasks).ContinueWith(t => CheckAnyClientSucceeded(tasks, pollTCS));
            return await pollTCS.Task;
        }
        // Input registers are read as input registers; holding registers go to the
        // holding-register read below.
        if (registerType == RegisterType.InputRegister)
        {
            var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            // One Task.Run per client; because pollCts.Token is passed, a task that has not
            // started by the time that token is cancelled never runs.
            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                // DoTimes gets ReadRetryTimes as its count and a callback that logs each failure
                // with the exception and the attempt number it is passed; if DoTimes throws, this
                // client's task faults and does not count as a success.
                var raws = await MethodExtensions.DoTimes(async () =>
                {
                    // A new timeout source per attempt gives every retry its own READ_TIMEOUT
                    // window, and linking it with pollCts lets a cancelled poll abort the attempt
                    // in progress.
                    using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                    using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, pollCts.Token);
                    return await PollHelper.ReadInputRegisters(commId, _points, _client, _readCts.Token);
                }, ReadRetryTimes, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message), null);
                // TrySetResult lets only the first client to get here set the result; later calls
                // return false and their data is dropped. ToDictionary throws on a duplicate key,
                // which faults this client's task instead.
                pollTCS.TrySetResult(raws.ToDictionary(i => i.Item1, i => i.Item2));
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                // Worked case with three clients: if one times out, one succeeds and one faults,
                // the succeeding client has already set the result and Any is true, so nothing
                // happens. If all three fail, the caller gets this generic exception, and the
                // per-client errors appear only in the retry logs. With no connected clients the
                // task list is empty, Task.WhenAll completes at once and the exception is set
                // immediately.
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            return await pollTCS.Task;
        }
        else
        {
            // Every register type other than Coil, Input and InputRegister reaches this branch,
            // which mirrors the input-register branch apart from the PollHelper call.
            var pollTCS = new TaskCompletionSource<Dictionary<string, RawPointData>>();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                var raws = await MethodExtensions.DoTimes(async () =>
                {
                    using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                    using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, pollCts.Token);
                    return await PollHelper.ReadHoldingRegister(commId, _points, _client, _readCts.Token);
                }, ReadRetryTimes, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message), null);
                pollTCS.TrySetResult(raws.ToDictionary(i => i.Item1, i => i.Item2));
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            return await pollTCS.Task;
        }
    }

    internal override async Task Write(int commId, CollectionPoint point, byte[] bytes)
    {
        // Only HoldingRegister uses the register write; any other register type, including Input
        // and InputRegister, is written as a coil below.
        if (point.RegisterType == RegisterType.HoldingRegister)
        {
            var pollTCS = new TaskCompletionSource();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                // Writes pass a fixed count of 3 to DoTimes rather than ReadRetryTimes, and give
                // each attempt its own WRITE_TIMEOUT.
                await MethodExtensions.DoTimes(async () =>
                {
                    using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                    using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollCts.Token);
                    // The single point is wrapped in a one-element array so the multi-register
                    // helper can write it starting at point.Address; the raw bytes are passed as
                    // RawPointData tagged DT_EXT_Byte_Bit_0.
                    await PollHelper.WriteHoldingRegisters(commId, point.Address, new[] { (point, new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null, false)) }, _client, _writeCts.Token);
                }, 3, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}", host, commId, point.RegisterType, point.Address, times, ex.Message), null);
                // The write goes to every connected client, and the caller resumes after the first
                // client finishes; the remaining clients' tasks are not awaited.
                pollTCS.TrySetResult();
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            await pollTCS.Task;
        }
        else
        {
            var pollTCS = new TaskCompletionSource();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                await MethodExtensions.DoTimes(async () =>
                {
                    using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                    using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollCts.Token);
                    // The coil path passes the same RawPointData wrapping to WriteCoil, giving it
                    // the point itself rather than an address.
                    await PollHelper.WriteCoil(commId, point, new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null, false), _client, _writeCts.Token);
                }, 3, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}", host, commId, point.RegisterType, point.Address, times, ex.Message), null);
                pollTCS.TrySetResult();
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            await pollTCS.Task;
        }
    }
    internal override async Task WriteSome(int commId, RegisterType registerType, ushort address, IEnumerable<(CollectionPoint point, RawPointData data)> datas)
    {
        // The sequence is materialized once, so every client task shares the same array and the
        // log count reads its Length.
        var _datas = datas.ToArray();
        if (registerType == RegisterType.HoldingRegister)
        {
            var pollTCS = new TaskCompletionSource();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                await MethodExtensions.DoTimes(async () =>
                {
                    using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                    using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollCts.Token);
                    // All pairs are written starting at the address argument, not at any point's
                    // own address.
                    await PollHelper.WriteHoldingRegisters(commId, address, _datas, _client, _writeCts.Token);
                }, 3, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", host, commId, registerType, address, _datas.Length, times, ex.Message), null);
                pollTCS.TrySetResult();
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            await pollTCS.Task;
        }
        else
        {
            var pollTCS = new TaskCompletionSource();
            using var pollCts = new CancellationTokenSource();
            using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

            var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                await MethodExtensions.DoTimes(async () =>
                {
                    using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                    using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollCts.Token);
                    // Any register type other than HoldingRegister is written as a block of coils
                    // starting at address.
                    await PollHelper.WriteCoils(commId, address, _datas, _client, _writeCts.Token);
                }, 3, (ex, times) => logger.LogWarning(ex, "{host}: ModbusRtuTcpServerTransceiver write Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}", host, commId, registerType, address, _datas.Length, times, ex.Message), null);
                pollTCS.TrySetResult();
            }, pollCts.Token)).ToList();

            _ = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            await pollTCS.Task;
        }
    }

    /// <summary>
    /// Send runs clientSendFunc once on every client with only pollCts.Token, so there is no retry
    /// or timeout here. An exception from the function faults that client's task, and the first
    /// function to return completes the send.
    /// </summary>
    public virtual async Task Send(Guid key, Func<ModbusRtuOverTcpClient, CancellationToken, Task> clientSendFunc)
    {
        var pollTCS = new TaskCompletionSource();
        using var pollCts = new CancellationTokenSource();
        using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

        var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
        {
            await clientSendFunc(_client, pollCts.Token);
            pollTCS.TrySetResult();
        }, pollCts.Token)).ToList();

        _ = Task.WhenAll(tasks).ContinueWith(t =>
        {
            if (!tasks.Any(i => i.IsCompletedSuccessfully))
            {
                pollTCS.TrySetException(new Exception("Poll all clients failed!"));
            }
        });

        await pollTCS.Task;
    }
    /// <summary>
    /// Recv works like Send but returns the value from the first client whose function returns;
    /// TrySetResult discards the results of the other clients.
    /// </summary>
    public virtual async Task<T> Recv<T>(Guid key, Func<ModbusRtuOverTcpClient, CancellationToken, Task<T>> clientRecvFunc)
    {
        var pollTCS = new TaskCompletionSource<T>();
        using var pollCts = new CancellationTokenSource();
        using var __ = CancellationHandle(pollCts, () => pollTCS.TrySetCanceled());

        var tasks = server.Clients.Values.Select(_client => Task.Run(async () =>
        {
            var result = await clientRecvFunc(_client, pollCts.Token);
            pollTCS.TrySetResult(result);
        }, pollCts.Token)).ToList();

        _ = Task.WhenAll(tasks).ContinueWith(t =>
        {
            // Recv throws this exception only when every client call faulted or was cancelled;
            // with no connected clients that happens at once.
            if (!tasks.Any(i => i.IsCompletedSuccessfully))
            {
                pollTCS.TrySetException(new Exception("Poll all clients failed!"));
            }
        });

        return await pollTCS.Task;
    }
}
