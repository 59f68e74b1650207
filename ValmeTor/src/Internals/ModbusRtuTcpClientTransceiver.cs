/*
 * Keeps a Modbus RTU-over-TCP link to one device alive and serves device reads and writes over it.
 * OnStart launches a monitor loop that rebuilds the client about once a second whenever the socket
 * is down and the transceiver is running. The first successful connect also starts a polling loop
 * that runs PollingCore repeatedly. Read, ReadSome and Write share the pollState flag, so only one
 * of these calls uses the link at a time. Raw data packs are published through two ActionBlocks:
 * one under the poll key and one under the real-time key. clientLocker serialises every swap or
 * teardown of the client pair.
 */
using CoreLib.Utils;

using FluentModbus;

using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Models;

using MessagePipe;

using Microsoft.Extensions.Logging;

using Quartz.Util;

using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Threading.Tasks.Dataflow;

using static System.Collections.Specialized.BitVector32;

namespace ValmeTor.Internals
{
    /// <summary>
    /// modbusb通讯方式的控制器
    /// </summary>
    internal partial class ModbusRtuTcpClientTransceiver : DataTransceiver
    {
        #region 字段
        /// <summary>
        /// Milliseconds between connection checks in CheckClientStatus, and also the pause after
        /// each poll cycle in Polling.
        /// </summary>
        private const int CHECK_INTERVAL = 1000;
        private const int SUSPENDPOOL_CHECK_INTERVAL = 3000;
        /// <summary>
        /// Per-attempt limit, in milliseconds, for a read. Each attempt creates its own
        /// CancellationTokenSource with this value, so the limit does not carry over between
        /// attempts.
        /// </summary>
        private const int READ_TIMEOUT = 1000;
        /// <summary>
        /// Per-attempt limit, in milliseconds, for a write. It is also set on the FluentModbus
        /// client as WriteTimeout when the client is built.
        /// </summary>
        private const int WRITE_TIMEOUT = 1000;

        private readonly Guid id;
        private Uri host;
        /// <summary>
        /// Set by the constructor and ChangeRunningStatus; ReConnected and CheckAvailable refuse to
        /// use the link while it is false.
        /// </summary>
        private bool isRunning;

        private readonly ILogger logger;

        /// <summary>
        /// Receives every RawDataPack, keyed by Guid; the two handlers below choose the key.
        /// </summary>
        private readonly IAsyncPublisher<Guid, RawDataPack> rowDataPublisher;
        private readonly IDTSettingManager dTSettingManager;
        private readonly PointManager pointManager;
        private readonly RealTimeDataCenter realTimeDataCenter;

        /// <summary>
        /// The FluentModbus client in use, or null once ClearClient has run; it is replaced only
        /// inside clientLocker.
        /// </summary>
        private ModbusRtuOverTcpClient? client;
        /// <summary>
        /// TCP connection that client was initialised on; ReConnected disposes the old one before
        /// opening a new one.
        /// </summary>
        private CustomTcpClient? mbTcpClient;
        /// <summary>
        /// Assigned once through ??=, so repeated reconnects reuse the same polling loop.
        /// </summary>
        private Task? pollTask;
        /// <summary>
        /// Guards the replace-or-clear of client and mbTcpClient so ReConnected and ClearClient
        /// never interleave.
        /// </summary>
        private object clientLocker = new object();

        /// <summary>
        /// Both blocks are built with default options, which the Dataflow library runs one message
        /// at a time in arrival order.
        /// </summary>
        private ActionBlock<RawDataPack> dbDataFlow;
        private ActionBlock<RawDataPack> rtDataFlow;
        private int readWritePasueTimes = 300;
        /// <summary>
        /// 0 when the link is free and 1 while a Read, ReadSome or Write holds it; it is taken with
        /// Interlocked.Exchange.
        /// </summary>
        private int pollState;
        private int pollPauseSubmitState;

        #endregion

        #region 构造函数
        /// <summary>
        /// Rejects null for the logger, publisher, settings manager, point manager and data centre,
        /// but accepts host and dtStatusPublisher as given; ChangeStatus null-checks the publisher.
        /// </summary>
        public ModbusRtuTcpClientTransceiver(Guid id, Uri host, bool isRunning, ILogger<ModbusRtuTcpClientTransceiver> logger
          , IAsyncPublisher<DTStatusChangedEventArgs> dtStatusPublisher, IAsyncPublisher<Guid, RawDataPack> rowDataPublisher
          , IDTSettingManager dTSettingManager, PointManager pointManager, RealTimeDataCenter realTimeDataCenter) : base(dtStatusPublisher)
        {
            this.id = id;
            this.host = host;
            this.isRunning = isRunning;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.rowDataPublisher = rowDataPublisher ?? throw new ArgumentNullException(nameof(rowDataPublisher));
            this.dTSettingManager = dTSettingManager ?? throw new ArgumentNullException(nameof(dTSettingManager));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));
            this.dbDataFlow = new ActionBlock<RawDataPack>(HandleRawDataDB);
            this.rtDataFlow = new ActionBlock<RawDataPack>(HandleRawDataRt);
        }
        #endregion

        #region 属性

        public override bool IsRunning => this.isRunning;
        #endregion

        #region 方法
        /// <summary>
        /// Turning running off tears the link down at once. Turning it on only flips the flag, and
        /// the next monitor tick (within about 1000 ms) reconnects.
        /// </summary>
        public override void ChangeRunningStatus(bool running)
        {
            isRunning = running;

            if (!isRunning)
            {
                ClearClient();
            }
        }

        /// <summary>
        /// Fire-and-forget: the monitor loop runs in the background and only the base Token stops
        /// it.
        /// </summary>
        protected override void OnStart()
        {
            _ = Task.Run(CheckClientStatus);
        }

        protected override Task OnStop()
        {
            // Complete stops both blocks from taking new packs, while packs already queued still
            // get published.
            this.dbDataFlow.Complete();
            this.rtDataFlow.Complete();
            // Client teardown comes after the blocks are completed.
            this.ClearClient();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Roughly once per CHECK_INTERVAL, lets ReConnected decide whether a new connection is
        /// needed, so a dropped socket is replaced within about a second.
        /// </summary>
        private async Task CheckClientStatus()
        {
            while (!Token.IsCancellationRequested)
            {
                ReConnected();
                await Task.Delay(CHECK_INTERVAL, Token);
            }
            ClearClient();
        }

        /// <summary>
        /// Does nothing if the current socket still reports connected or the transceiver is not
        /// running. Otherwise it builds a fresh client pair under clientLocker, which makes it safe
        /// to call every tick.
        /// </summary>
        private void ReConnected()
        {
            lock (this.clientLocker)
            {
                if (this.client?.Socket?.IsConnected() ?? false) { return; }
                if (!isRunning) { return; }
                try
                {
                    // The timeouts are set before Initialize so they apply from the first request.
                    var newClient = new ModbusRtuOverTcpClient
                    {
                        ReadTimeout = READ_TIMEOUT,
                        WriteTimeout = WRITE_TIMEOUT,
                    };
                    if (this.mbTcpClient != null)
                    {
                        MethodExtensions.TryDo(() => this.mbTcpClient?.Dispose());
                    }

                    var mbTcpClient = new CustomTcpClient(host.Host, host.Port);
                    // Enables TCP keep-alive on the new socket with the given tuning values.
                    mbTcpClient.Client.SetKeepAlive(true, 10, 2, 9);

                    // Binds the FluentModbus RTU framing to the custom TCP connection. Both fields
                    // are assigned only after this succeeds, so a failure leaves the previous
                    // client field untouched.
                    newClient.Initialize(mbTcpClient);
                    this.mbTcpClient = mbTcpClient;

                    this.client = newClient;
                    // Connected is published before the polling loop is first started.
                    ChangeStatus(DTStatus.Connected);
                    this.pollTask ??= Task.Run(Polling, Token);
                }
                catch (Exception ex)
                {
                    // Logged and reported as Disconnected; the monitor loop will try again on its
                    // next tick.
                    logger.LogError(ex, "{host}: ReConnected failed!", host);
                    ChangeStatus(DTStatus.Disconnected);
                    MethodExtensions.TryDo(() => (this.mbTcpClient as IModbusRtuSerialPort)?.Close());
                }
            }
        }

        /// <summary>
        /// Disposes the client pair and publishes Disconnected. The early return on a null client
        /// means repeated calls publish Disconnected only once per connection.
        /// </summary>
        private void ClearClient()
        {
            lock (this.clientLocker)
            {
                if (this.client == null) { return; }

                // Exceptions from Dispose are swallowed so the finally block still clears the
                // field and the status change below still runs.
                try
                {
                    this.client?.Dispose();
                    this.mbTcpClient?.Dispose();
                }
                catch (Exception)
                {
                }
                finally
                {
                    this.client = null;
                }
            }
            // Published outside the lock, after the field is already null.
            ChangeStatus(DTStatus.Disconnected);
        }

        /// <summary>
        /// Only TcpClient parameter changes are handled. Storing the new host and dropping the
        /// current link makes the next ReConnected dial the new address.
        /// </summary>
        public override void ChangedParams(DTParamsChangedEventArgs dtParams)
        {
            if (dtParams.Type == DTAccessorTypes.TcpClient)
            {
                host = dtParams.Host;
                ClearClient();
            }
        }

        /// <summary>
        /// Stores the status and publishes it without awaiting, so callers inside clientLocker do
        /// not wait on subscribers.
        /// </summary>
        private void ChangeStatus(DTStatus dTStatus)
        {
            status = dTStatus;
            dtStatusPublisher?.PublishAsync(new DTStatusChangedEventArgs(id, status), Token);
        }

        /// <summary>
        /// Hands back a snapshot of the client field. It returns false when the field is null, when
        /// the connection checks report it is down, or when the transceiver is not running. A true
        /// result guarantees a non-null out value.
        /// </summary>
        private bool CheckAvailable([NotNullWhen(true)] out ModbusRtuOverTcpClient? _client)
        {
            _client = client;
            if (_client == null) { return false; }
            if (!client?.IsConnected ?? false || !client?.Socket?.IsConnected() is false) { return false; }
            if (!isRunning) { return false; }
            return true;
        }

        /// <summary>
        /// Runs until Token is cancelled. Each cycle times one PollingCore call and logs the
        /// elapsed time.
        /// </summary>
        private async Task Polling()
        {
            while (!Token.IsCancellationRequested)
            {
                var sp = new Stopwatch();
                try
                {
                    sp.Restart();
                    await PollingCore();
                }
                catch (TimeoutException tex)
                {
                    logger.LogWarning(tex, "{host}: ModbusRtuTcpClientTransceiver polling timeout!", host);
                    // The continue still passes through the finally block, so failed cycles also
                    // wait CHECK_INTERVAL instead of spinning.
                    continue;
                }
                catch (ModbusException mex)
                {
                    logger.LogError(mex, "{host}: ModbusRtuTcpClientTransceiver polling failed!", host);
                    continue;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "{host}: ModbusRtuTcpClientTransceiver polling failed!", host);
                    continue;
                }
                finally
                {
                    sp.Stop();
                    logger.LogInformation("{host}: PollCore take time {sp}", host, sp.Elapsed);
                    // With CHECK_INTERVAL at 1000 ms, a cycle that takes 250 ms starts the next
                    // one about 1250 ms after it began.
                    await Task.Delay(CHECK_INTERVAL, Token);
                }
            }
        }

        /// <summary>
        /// Publishes the pack under RawDataEventIds.Poll_ID.
        /// </summary>
        private async Task HandleRawDataDB(RawDataPack pack)
        {
            await rowDataPublisher.PublishAsync(RawDataEventIds.Poll_ID, pack, Token);
        }

        /// <summary>
        /// Publishes the pack under RawDataEventIds.RT_ID.
        /// </summary>
        private async Task HandleRawDataRt(RawDataPack pack)
        {
            await rowDataPublisher.PublishAsync(RawDataEventIds.RT_ID, pack, Token);
        }
        #endregion
        #region 控制命令专用读写方法

        /// <summary>
        /// Resets the pause-submit state to None and zeroes the ModbusStatus counter on the TCP
        /// client, if one exists.
        /// </summary>
        internal override void ResumePool()
        {
            this.pollPauseSubmitState = PollPauseSubmitState.None;

            if (this.mbTcpClient != null)
            {
                this.mbTcpClient.ModbusStatus = 0;
            }
        }

        /// <summary>
        /// Reads one point. If another Read, ReadSome or Write already holds pollState, it throws
        /// InvalidOperationException at once instead of waiting.
        /// </summary>
        internal override async Task<RawPointData> Read(int commId, CollectionPoint point)
        {
            if (Interlocked.Exchange(ref this.pollState, 1) == 0)
            {
                try
                {
                    // Reads the field once, so every attempt uses the same client even if
                    // ReConnected or ClearClient swaps it meanwhile.
                    var client = this.client;

                    if (point.RegisterType == RegisterType.Coil)
                    {

                        // Passes the attempt to DoTimes with a count of 3 and a callback that logs
                        // each failure with the times value it receives.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            // Each attempt ends at READ_TIMEOUT or when the transceiver Token is
                            // cancelled, whichever comes first; both sources are disposed when the
                            // attempt finishes.
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadCoil(commId, point, client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                , host, commId, point.RegisterType, point.Address, times, ex.Message));
                    }
                    else if (point.RegisterType == RegisterType.Input)
                    {
                        // Input means discrete inputs here, read through ReadDiscreteInput.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadDiscreteInput(commId, point, client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                , host, commId, point.RegisterType, point.Address, times, ex.Message));
                    }
                    else if (point.RegisterType == RegisterType.HoldingRegister)
                    {
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadHoldingRegister(commId, point, client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                , host, commId, point.RegisterType, point.Address, times, ex.Message));
                    }
                    else if (point.RegisterType == RegisterType.InputRegister)
                    {
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadInputRegister(commId, point, client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                , host, commId, point.RegisterType, point.Address, times, ex.Message));
                    }
                    else
                    {
                        // Any other register type is rejected before anything is sent to the
                        // device.
                        throw new NotSupportedException();
                    }
                }
                finally
                {
                    // Releases the link even if the read threw, so the next caller can take it.
                    this.pollState = 0;
                }
            }

            throw new InvalidOperationException($"{host}: Data acquisition cannot pause.");
        }

        /// <summary>
        /// Reads a block of points of one register type. It uses the same pollState gate and
        /// per-attempt timeout as Read, and returns the helper's pairs as a dictionary keyed by the
        /// first tuple item.
        /// </summary>
        internal override async Task<Dictionary<string, RawPointData>> ReadSome(int commId, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points)
        {
            if (Interlocked.Exchange(ref this.pollState, 1) == 0)
            {
                // Snapshotted before the try, for the same reason as in Read.
                var _client = this.client;
                try
                {
                    // Materialised once, so the helper and the failure log see the same points,
                    // count and first address.
                    var _points = points.ToArray();
                    if (registerType == RegisterType.Coil)
                    {

                        // ToDictionary throws ArgumentException if the helper returns the same key
                        // twice.
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadCoils(commId, _points, _client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}"
                                , host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message))).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.Input)
                    {
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadDiscreteInputs(commId, _points, _client, _readCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}"
                                , host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message))).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.HoldingRegister)
                    {
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadHoldingRegister(commId, _points, _client, _readCts.Token);
                        }, 3, (ex, times) =>
                         logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}"
                             , host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message))).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.InputRegister)
                    {
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadInputRegisters(commId, _points, _client, _readCts.Token);
                        }, 3, (ex, times) =>
                           logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}"
                               , host, commId, registerType, _points.First().Address, _points.Length, times, ex.Message))).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                }
                finally
                {
                    // Releases the gate whether the block read succeeded or threw.
                    this.pollState = 0;
                }
            }

            throw new InvalidOperationException($"{host}: Data acquisition cannot pause.");
        }

        /// <summary>
        /// Writes raw bytes to one point. Only coils and holding registers are accepted, since
        /// Modbus discrete inputs and input registers are read-only.
        /// </summary>
        internal override async Task Write(int commId, CollectionPoint point, byte[] bytes)
        {
            if (Interlocked.Exchange(ref this.pollState, 1) == 0)
            {
                try
                {
                    var client = this.client;

                    if (point.RegisterType == RegisterType.Coil)
                    {
                        await MethodExtensions.DoTimes(async () =>
                        {
                            using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, Token);
                            // The bytes are wrapped as a RawPointData of type DT_EXT_Byte_Bit_0
                            // before WriteCoil is called.
                            await PollHelper.WriteCoil(commId, point, new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null), client, _writeCts.Token);
                        }, 3, (ex, times) =>
                            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                , host, commId, point.RegisterType, point.Address, times, ex.Message));
                        return;
                    }
                    else if (point.RegisterType == RegisterType.HoldingRegister)
                    {
                        await MethodExtensions.DoTimes(async () =>
                        {
                            using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, Token);
                            // A single point is written as a one-element batch starting at that
                            // point's own address.
                            await PollHelper.WriteHoldingRegisters(commId, point.Address, new[] { (point, new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null)) }, client, _writeCts.Token);

                        }, 3, (ex, times) =>
                         logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                             , host, commId, point.RegisterType, point.Address, times, ex.Message));
                        return;
                    }
                    else
                    {
                        // Input and input-register points reach here and are rejected before any
                        // request is sent.
                        throw new NotSupportedException("point not writable");
                    }
                }
                finally
                {
                    this.pollState = 0;
                }
            }

            // Reached only when pollState was already 1, meaning another read or write holds the
            // link.
            throw new InvalidOperationException($"{host}: Data acquisition cannot pause.");
        }
        #endregion
    }
}
