/*
 * Runs a TCP listener that remote devices connect to as clients, and exchanges CRC-checked frames
 * with them. OnStart starts a loop that, every five seconds while the running flag is set and no
 * server exists, creates and binds one, publishes the connection status and starts a single
 * polling loop the first time. The server field is created and cleared under serverLocker; the
 * other methods copy it to a local before use. SuspendPool and ResumePool claim and release a
 * pause of the server. The record and device-id methods send one request frame to every connected
 * client and return the first reply that passes the checks.
 */
using CoreLib.Exceptions;
using CoreLib.IO.Buffers;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using MessagePipe;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace ValmeTor.Internals;

internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
{
    /// <summary>
    /// Milliseconds. The polling loop waits this long between rounds, and the server check loop
    /// waits five times this, 5000 ms.
    /// </summary>
    private const int CHECK_INTERVAL = 1000;
    private const int SUSPENDPOOL_CHECK_INTERVAL = 3000;
    /// <summary>
    /// Per-read and per-write limits in milliseconds for the device-id commands. Record writes also
    /// use WRITE_TIMEOUT, but record reads use their own 30 s and 35 s limits.
    /// </summary>
    private const int READ_TIMEOUT = 1000;
    private const int WRITE_TIMEOUT = 1000;
    private readonly Guid id;
    /// <summary>
    /// Guards the creation and clearing of server, so ReStarted, ClearServer and
    /// ChangeRunningStatus cannot create and dispose it at the same moment.
    /// </summary>
    private readonly object serverLocker = new();
    /// <summary>
    /// The Host part must be a literal IP address: ReStarted passes it to IPAddress.Parse, which
    /// throws on a name. That exception lands in the bind catch and the status becomes
    /// Disconnected.
    /// </summary>
    private Uri host;
    private bool isRunning;
    private readonly IDTSettingManager dTSettingManager;
    private readonly PointManager pointManager;
    private readonly IStationManager stationManager;
    private readonly RealTimeDataCenter realTimeDataCenter;
    private readonly ILogger logger;
    private readonly IAsyncPublisher<Guid, RawDataPack> rowDataPublisher;

    private InternalServer server;
    private Task pollTask;
    private ActionBlock<RawDataPack> dbDataFlow;
    private ActionBlock<RawDataPack> rtDataFlow;

    /// <summary>
    /// SuspendPool sets this to 1 while it waits to pause and puts it back to 0 before suspending
    /// the server.
    /// </summary>
    private int pollState;
    /// <summary>
    /// Holds PollPauseSubmitState.None when no pause is claimed. SuspendPool swaps in Request to
    /// claim the pause, and ResumePool writes None back.
    /// </summary>
    private int pollPauseSubmitState;
    /// <summary>
    /// The number of extra 10 ms retries SuspendPool makes before reporting busy. With 300, it
    /// makes 301 attempts, about three seconds.
    /// </summary>
    private int readWritePasueTimes = 300;
    private int ticks;

    public ModbusRtuTcpServerTransceiver(
        Guid id,
        Uri host,
        bool isRunning,
        ILogger<ModbusRtuTcpServerTransceiver> logger,
        IAsyncPublisher<DTStatusChangedEventArgs> dtStatusPublisher,
        IAsyncPublisher<Guid, RawDataPack> rowDataPublisher,
        IDTSettingManager dTSettingManager,
        PointManager pointManager,
        IStationManager stationManager,
        RealTimeDataCenter realTimeDataCenter) : base(dtStatusPublisher)
    {
        this.isRunning = isRunning;
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.rowDataPublisher = rowDataPublisher ?? throw new ArgumentNullException(nameof(rowDataPublisher));
        this.id = id;
        this.host = host ?? throw new ArgumentNullException(nameof(host));
        this.dTSettingManager = dTSettingManager ?? throw new ArgumentNullException(nameof(dTSettingManager));
        this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
        this.stationManager = stationManager ?? throw new ArgumentNullException(nameof(stationManager));
        this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));

        // Each block publishes every pack it is handed to rowDataPublisher under its own key:
        // Poll_ID for dbDataFlow and RT_ID for rtDataFlow. With default options an ActionBlock
        // handles one pack at a time, in arrival order.
        this.dbDataFlow = new ActionBlock<RawDataPack>(HandleRawDataDB);
        this.rtDataFlow = new ActionBlock<RawDataPack>(HandleRawDataRt);
    }

    public override bool IsRunning => isRunning;

    /// <summary>
    /// Stopping clears the server at once. Starting only sets the flag, so the server is created on
    /// the next check cycle, up to five seconds later.
    /// </summary>
    public override void ChangeRunningStatus(bool running)
    {
        isRunning = running;
        if (!isRunning)
        {
            ClearServer();
        }
    }

    /// <summary>
    /// The check loop is not awaited. Its first ReStarted call runs at once, and the loop ends only
    /// when Token is cancelled, because the Delay then throws.
    /// </summary>
    protected override void OnStart()
    {
        Task.Run(CheckServerStatus);
    }

    /// <summary>
    /// Disposes the listener and publishes Disconnected. The check loop is not cancelled here, so
    /// it keeps running until Token is cancelled.
    /// </summary>
    protected override Task OnStop()
    {
        ClearServer();
        return Task.CompletedTask;
    }

    private async Task CheckServerStatus()
    {
        while (!Token.IsCancellationRequested)
        {
            ReStarted();
            await Task.Delay(CHECK_INTERVAL*5, Token);
        }
    }

    private void ReStarted()
    {
        // Only the call that creates the server binds it. A call that finds a server already in
        // place returns without touching it.
        bool created = false;
        lock (serverLocker)
        {
            if (!isRunning)
            {
                return;
            }

            if (server is null)
            {
                server = new(Token);
                // Keep-alive probes are set so that a silently dropped client connection is
                // eventually detected.
                server.Socket.SetKeepAlive(true, 10, 2, 9);
                created = true;
            }
        }

        if (!created)
        {
            return;
        }

        try
        {
            // The bind runs outside the lock. A concurrent ClearServer can dispose the new server
            // here, and the exception is then handled by the catch below.
            server.Bind(new IPEndPoint(IPAddress.Parse(host.Host), host.Port));
            logger.LogInformation("ModbusRtuTcpServerTransceiver started.");
            ChangeStatus(DTStatus.Connected);

            // The polling loop is started only once in the object's life and is reused across
            // rebinds. It reads server again on every round.
            if (pollTask is null)
            {
                pollTask = Task.Run(Polling, Token);
            }
        }
        catch (Exception e)
        {
            logger.LogError(e, "Bind port failed!");
            ChangeStatus(DTStatus.Disconnected);
            // Drops the failed server so that the next check cycle, five seconds later, tries a
            // fresh bind.
            ClearServer();
        }
    }

    private void ClearServer()
    {
        lock (serverLocker)
        {
            // Close or Dispose errors are swallowed so that server is always nulled and
            // Disconnected is always published.
            try
            {
                server?.Close();
                server?.Dispose();
            }
            catch
            {
            }
            finally
            {
                server = null;
            }
        }
        ChangeStatus(DTStatus.Disconnected);
    }

    public override void ChangedParams(DTParamsChangedEventArgs dtParams)
    {
        // Only TcpServer parameter changes apply. The old listener is dropped and the next check
        // cycle binds to the new host.
        if (dtParams.Type == DTAccessorTypes.TcpServer)
        {
            host = dtParams.Host;
            ClearServer();
        }
    }

    private void ChangeStatus(DTStatus dTStatus)
    {
        status = dTStatus;
        // The publish is not awaited, so status listeners are notified in the background.
        dtStatusPublisher?.PublishAsync(new(id, status), Token);
    }

    private async Task Polling()
    {
        while (!Token.IsCancellationRequested)
        {
            // A local copy of server, so a concurrent ClearServer cannot null it between the
            // client check and PollingCore.
            var _server = server;
            var sp = new Stopwatch();
            try
            {
                // PollingCore runs only when at least one client is connected. Otherwise the round
                // only logs a zero elapsed time and waits.
                if (_server is not null && _server.Clients.Any())
                {
                    sp.Restart();
                    await PollingCore(_server);
                }
            }
            catch (TimeoutException)
            {
                logger.LogWarning("ModbusRtuSerialClientTransceiver polling timeout!");
            }
            catch (ModbusException e)
            {
                logger.LogError(e, "ModbusRtuSerialClientTransceiver polling failed!");
            }
            catch (Exception e)
            {
                logger.LogError(e, "ModbusRtuSerialClientTransceiver polling failed!");
            }
            finally
            {
                sp.Stop();
                logger.LogInformation("{local}: PollCore take time {sp}", host, sp.Elapsed);
                await Task.Delay(CHECK_INTERVAL, Token);
            }
        }
    }

    private async Task HandleRawDataDB(RawDataPack pack)
    {
        await rowDataPublisher.PublishAsync(RawDataEventIds.Poll_ID, pack, Token);
    }

    private async Task HandleRawDataRt(RawDataPack pack)
    {
        await rowDataPublisher.PublishAsync(RawDataEventIds.RT_ID, pack, Token);
    }

    internal override async Task SuspendPool(bool io, CancellationToken cancellationToken)
    {
        // Refuses to pause when no listener exists.
        if (server is null)
        {
            throw new VerifyException(Resources.Language.Resources.Err_Tcp_Server_Not_Started);
        }

        int times = 0;
        while (true)
        {
            if (times > readWritePasueTimes)
            {
                throw new InvalidOperationException("Data acquisition is busy.");
            }

            // Swapping in Request claims the pause only if the previous value was None. If another
            // caller already holds it, this one retries every 10 ms until it gets the claim or
            // runs out of retries.
            if (Interlocked.Exchange(ref pollPauseSubmitState, PollPauseSubmitState.Request) == PollPauseSubmitState.None)
            {
                // Waits in 10 ms steps until pollState was not 1 at the moment of the swap.
                while (Interlocked.Exchange(ref pollState, 1) == 1)
                {
                    await Task.Delay(10, cancellationToken);
                }

                pollState = 0;
                await server.Suspend(io, cancellationToken);
                return;
            }
            times++;
            await Task.Delay(10, cancellationToken);
        }
    }

    internal override void ResumePool()
    {
        // Releases the pause claim first, so a waiting SuspendPool can take it.
        pollPauseSubmitState = PollPauseSubmitState.None;
        server?.Resume();
    }

    internal override async Task<(int rid, int size, int readstatus)> ReadRecordInfo(int commId, HistoryHeaderType historyHeaderType, CancellationToken cancellationToken)
    {
        // A local copy of server is used for both the broadcast and the reads, even if server is
        // cleared in between.
        var _server = server;
        {
            using var send = PollHelper.CreateReadRecordInfoFrame(commId, historyHeaderType);
            await WriteAllClientAsync(_server, async (_client, pollToken) =>
            {
                // Each client write gets 1 s and also stops on the caller's token or the pollToken
                // supplied by WriteAllClientAsync.
                using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollToken, cancellationToken);
                await _client.TcpClient.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            });
        }

        {
            // The reply phase has 35 s in total. It ends early on Token, on the caller's token, or
            // when one client answers.
            using var pollTimeoutCts = new CancellationTokenSource(35000);
            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(pollTimeoutCts.Token, Token, cancellationToken);
            var pollTCS = new TaskCompletionSource<(int rid, int size, int readstatus)>();
            // If pollCts cancels before any reply, the awaiting caller gets a
            // TaskCanceledException. The registration is disposed at the end of the method.
            using var r = pollCts.Token.Register(() => pollTCS.TrySetCanceled());
            // One read task runs per connected client. The first valid reply wins, and ToList
            // starts them all at once.
            var tasks = _server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                byte[] recv = new byte[4096];
                int length = 0;
                while (true)
                {
                    using var _readTimeoutCts = new CancellationTokenSource(30_000);
                    using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, pollCts.Token, cancellationToken);

                    var read = await _client.TcpClient.ReadAsync(recv, length, recv.Length - length, _readCts.Token);
                    if (read == 0)
                        throw new System.IO.EndOfStreamException();
                    length += read;

                    // A reply is complete only when the bytes so far pass the CRC check and total
                    // exactly 11. Example: a CRC-valid 7-byte prefix keeps reading; an 11-byte
                    // valid frame stops.
                    if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
                    {
                        if (length == 11)
                        {
                            break;
                        }
                    }

                    // When the 4096-byte buffer fills without a complete reply, everything read so
                    // far is thrown away and reading starts again from offset 0.
                    if (length == recv.Length)
                    {
                        length = 0;
                    }
                }
                // The whole 4096-byte buffer is passed to the parser, not only the bytes read.
                var ret = PollHelper.DetectReadRecordInfoFrame(recv.AsMemory());
                // Only the first client to finish sets the result. Replies from the other clients
                // are ignored.
                pollTCS.TrySetResult(ret);
            }, pollCts.Token)).ToList();

            // This turns "no client succeeded" into an exception. With zero clients, WhenAll of an
            // empty list completes at once, so the caller fails immediately instead of waiting 35
            // s.
            var errorTask = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            var result = await pollTCS.Task;
            // Stops the remaining client reads. The empty continuation then waits for them to end
            // without rethrowing their errors, so the tasks can be disposed.
            pollCts.Cancel();
            await Task.WhenAll([.. tasks, errorTask]).ContinueWith(t => { });
            foreach (var t in tasks)
            {
                t.Dispose();
            }

            return result;
        }
    }

    internal override async Task<byte[]> ReadRecordPage(int commId, HistoryHeaderType historyHeaderType, int rid, int pageSize, CancellationToken cancellationToken)
    {
        var _server = server;
        {
            using var send = PollHelper.CreateReadRecordFrame(commId, historyHeaderType, rid, pageSize);
            await WriteAllClientAsync(_server, async (_client, pollToken) =>
            {
                using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollToken, cancellationToken);
                await _client.TcpClient.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            });
        }

        {
            using var pollTimeoutCts = new CancellationTokenSource(35_000);
            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(pollTimeoutCts.Token, Token, cancellationToken);
            var pollTCS = new TaskCompletionSource<byte[]>();
            using var r = pollCts.Token.Register(() => pollTCS.TrySetCanceled());
            var tasks = _server.Clients.Values.Select(_client => Task.Run(async () =>
            {
                byte[] recv = new byte[4096];
                int length = 0;
                while (true)
                {
                    using var _readTimeoutCts = new CancellationTokenSource(30_000);
                    using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, pollCts.Token, cancellationToken);

                    var read = await _client.TcpClient.ReadAsync(recv, length, recv.Length - length, _readCts.Token);
                    if (read == 0)
                        throw new System.IO.EndOfStreamException();
                    length += read;
                    logger.LogTrace("{host}: ReadRecordPage read {l} {length}", host, read, length);
                    var pack = recv.AsMemory()[..length];
                    // A page is complete when the CRC passes and the big-endian count at bytes 2
                    // and 3 equals the bytes between the 4-byte head and the 2-byte CRC. Example:
                    // 106 bytes with a count of 100, since 106 - 4 - 2 = 100.
                    if (PollHelper.CheckCRC(pack))
                    {
                        var size = BinaryPrimitives.ReadUInt16BigEndian(pack.Slice(2, 2).Span);
                        if (size == pack[4..^2].Length)
                        {
                            break;
                        }
                    }

                    if (length == recv.Length)
                    {
                        length = 0;
                    }
                }
                // Unlike ReadRecordInfo, only the bytes read are copied and parsed.
                var ret = PollHelper.DetectReadRecordFrame(recv[..length]);
                pollTCS.TrySetResult(ret);
            }, pollCts.Token)).ToList();

            var errorTask = Task.WhenAll(tasks).ContinueWith(t =>
            {
                if (!tasks.Any(i => i.IsCompletedSuccessfully))
                {
                    pollTCS.TrySetException(new Exception("Poll all clients failed!"));
                }
            });

            var result = await pollTCS.Task;
            pollCts.Cancel();
            await Task.WhenAll([.. tasks, errorTask]).ContinueWith(t => { });
            foreach (var t in tasks)
            {
                t.Dispose();
            }

            return result;
        }
    }

    internal override async Task<int> GetCommIdCommand()
    {
        var _server = server;
        {
            // Unlike the record methods, these device-id commands take no caller token: the writes
            // are bounded only by WRITE_TIMEOUT and the pollToken supplied by WriteAllClientAsync.
            using var send = PollHelper.CreateReadOldDeviceIdFrame();
            await WriteAllClientAsync(_server, async (_client, pollToken) =>
            {
                using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollToken);
                await _client.TcpClient.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            });
        }
        // RecvAllClientAsync receives READ_TIMEOUT as its limit. Each read is also capped at 1 s
        // and is linked to Token, not to the pollToken passed in.
        return await this.RecvAllClientAsync(_server, async (_client, pollToken) =>
        {
            byte[] recv = new byte[4096];
            int length = 0;
            while (true)
            {
                using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);

                var read = await _client.TcpClient.ReadAsync(recv, length, recv.Length - length, _readCts.Token);
                if (read == 0)
                    throw new System.IO.EndOfStreamException();
                length += read;

                // Reading stops at the first prefix that passes the CRC check, whatever its
                // length. The buffer is reset only when it is full and the check still fails.
                if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
                {
                    break;
                }
                else if (length == recv.Length)
                {
                    length = 0;
                }
            }

            return PollHelper.DetectReadOldDeviceIdFrame(recv[..length]);
        }, READ_TIMEOUT);
    }

    internal override async Task ChangeCommIdCommand(int newId)
    {
        var _server = server;
        {
            using var send = PollHelper.CreateWriteOldDeviceIdFrame(newId);
            await WriteAllClientAsync(_server, async (_client, pollToken) =>
            {
                using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, pollToken);
                await _client.TcpClient.WriteAsync(send.Span.ToArray(), 0, send.Length, _writeCts.Token);
            });
        }
        // The same exchange as GetCommIdCommand, with the write-id request frame and WRITE_TIMEOUT
        // passed as the receive limit.
        var write_returnId = await this.RecvAllClientAsync(_server, async (_client, pollToken) =>
        {
            byte[] recv = new byte[4096];
            int length = 0;
            while (true)
            {
                using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);

                var read = await _client.TcpClient.ReadAsync(recv, length, recv.Length - length, _readCts.Token);
                if (read == 0)
                    throw new System.IO.EndOfStreamException();
                length += read;

                if (PollHelper.CheckCRC(recv.AsMemory()[..length]))
                {
                    break;
                }
                else if (length == recv.Length)
                {
                    length = 0;
                }
            }

            // The parsed reply comes back from RecvAllClientAsync as write_returnId, and a thrown
            // exception there fails the command.
            return PollHelper.DetectWriteOldDeviceIdFrame(recv[..length]);
        }, WRITE_TIMEOUT);
    }
}
