/*
 * Keeps one Modbus RTU client on a serial port connected and makes the bus operations and pause
 * requests take turns. After OnStart, a check loop runs once a second. Whenever the client is not
 * connected and the transceiver is running, it rebuilds the client and its custom serial port,
 * publishes Connected or Disconnected, and starts the poll loop the first time a connection
 * succeeds. Read, ReadSome and Write claim the shared pollState flag with an atomic exchange and
 * release it in finally, so they exclude each other, and a second caller fails at once instead of
 * waiting. SuspendPool waits for that flag to be free, marks a pause request and switches the
 * port's ModbusStatus; ResumePool clears both. Raw data packs pass through two action blocks that
 * republish them under separate event ids.
 */
using CoreLib.Exceptions;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Abstractions;
using ValmeTor.Events;
using ValmeTor.Models;
using MessagePipe;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace ValmeTor.Internals
{
    /// <summary>
    /// Modbus RTU客户端 串口收发器
    /// </summary>
    partial class ModbusRtuSerialClientTransceiver : DataTransceiver
    {
        /// <summary>
        /// 检测间隔
        /// </summary>
        const int CHECK_INTERVAL = 1000;
        /// <summary>
        /// 暂停后恢复连接的检测间隔
        /// </summary>
        const int SUSPENDPOOL_CHECK_INTERVAL = 3000;
        /// <summary>
        /// 读取超时(毫秒)
        /// </summary>
        const int READ_TIMEOUT = 1000;
        /// <summary>
        /// 写入超时(毫秒)
        /// </summary>
        const int WRITE_TIMEOUT = 1000;
        /// <summary>
        /// 标识
        /// </summary>
        readonly Guid id;
        /// <summary>
        /// 串口号
        /// </summary>
        string port;
        /// <summary>
        /// 波特率
        /// </summary>
        int baudRate;
        /// <summary>
        /// 奇偶校验
        /// </summary>
        Parity parity;
        /// <summary>
        /// 停止位
        /// </summary>
        StopBits stopBits;
        /// <summary>
        /// 是否运行中
        /// </summary>
        bool isRunning;
        /// <summary>
        /// 日志
        /// </summary>
        readonly ILogger logger;
        /// <summary>
        /// 原始数据发布
        /// </summary>
        readonly IAsyncPublisher<Guid, RawDataPack> rowDataPublisher;
        /// <summary>
        /// 转发器配置管理
        /// </summary>
        readonly IDTSettingManager dTSettingManager;
        /// <summary>
        /// 采集点
        /// </summary>
        readonly PointManager pointManager;
        /// <summary>
        /// 实时数据中心
        /// </summary>
        readonly RealTimeDataCenter realTimeDataCenter;

        /// <summary>
        /// 客户端锁
        /// </summary>
        object clientLocker = new object();
        /// <summary>
        /// Modbus客户端
        /// </summary>
        ModbusRtuClient? client;
        /// <summary>
        /// 自定义Modbus串口
        /// </summary>
        CustomModbusRtuSerialPort mbPort;
        /// <summary>
        /// 轮询任务
        /// </summary>
        Task? pollTask;
        /// <summary>
        /// 原始数据数据库存储数据流
        /// </summary>
        ActionBlock<RawDataPack> dbDataFlow;
        /// <summary>
        /// 原始数据实时刷新值数据流
        /// </summary>
        ActionBlock<RawDataPack> rtDataFlow;
        /// <summary>
        /// 轮询状态
        /// 0: 等待状态 1:读写状态
        /// </summary>
        int pollState;
        /// <summary>
        /// 读写暂停提交状态(可在任意地方进行更改)
        /// 0-Default 读写任务空闲
        /// 1-Request 请求暂停读写
        /// </summary>
        int pollPauseSubmitState;
        /// <summary>
        /// 读写暂停后读写状态检测次数
        /// </summary>
        int readWritePasueTimes = 300;

        /// <summary>
        /// Stores the serial settings and collaborators and builds the two data-flow blocks. No
        /// port is opened here: the first connection attempt happens only after OnStart starts the
        /// check loop, and only if isRunning is true.
        /// </summary>
        public ModbusRtuSerialClientTransceiver(
            Guid id,
            string port,
            int baudRate,
            Parity parity,
            StopBits stopBits,
            bool isRunning,
            ILogger<ModbusRtuSerialClientTransceiver> logger,
            IAsyncPublisher<DTStatusChangedEventArgs> dtStatusPublisher,
            IAsyncPublisher<Guid, RawDataPack> rowDataPublisher,
            IDTSettingManager dTSettingManager,
            PointManager pointManager,
            RealTimeDataCenter realTimeDataCenter) : base(dtStatusPublisher)
        {
            this.id = id;
            // The port name and the injected services are rejected here when null, while baudRate,
            // parity and stopBits are taken as given and checked by SerialPort when ReConnected
            // builds the port.
            this.port = port ?? throw new ArgumentNullException(nameof(port));
            this.baudRate = baudRate;
            this.parity = parity;
            this.stopBits = stopBits;
            this.isRunning = isRunning;
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.rowDataPublisher = rowDataPublisher ?? throw new ArgumentNullException(nameof(rowDataPublisher));
            this.dTSettingManager = dTSettingManager ?? throw new ArgumentNullException(nameof(dTSettingManager));
            this.pointManager = pointManager ?? throw new ArgumentNullException(nameof(pointManager));
            this.realTimeDataCenter = realTimeDataCenter ?? throw new ArgumentNullException(nameof(realTimeDataCenter));

            // Each ActionBlock runs its handler for one pack at a time, in posting order, so packs
            // are republished one after another rather than in parallel.
            dbDataFlow = new ActionBlock<RawDataPack>(HandleRawDataDB);
            rtDataFlow = new ActionBlock<RawDataPack>(HandleRawDataRt);
        }

        /// <summary>
        /// Reflects the last value given to the constructor or to ChangeRunningStatus; ReConnected
        /// and CheckAvailable read it to decide whether to build or use a client.
        /// </summary>
        public override bool IsRunning => isRunning;

        /// <summary>
        /// 更改运行状态
        /// </summary>
        /// <param name="running"></param>
        public override void ChangeRunningStatus(bool running)
        {
            // Turning running off disposes the client at once. Turning it on does not connect
            // here; the check loop's next ReConnected call builds the client within about
            // CHECK_INTERVAL (1000 ms).
            isRunning = running;
            if (!isRunning)
            {
                ClearClient();
            }
        }

        /// <summary>
        /// 激活
        /// </summary>
        protected override void OnStart()
        {
            // The check loop is started without being awaited, so OnStart returns immediately and
            // the loop runs until Token is cancelled.
            Task.Run(CheckClientStatus);
        }

        /// <summary>
        /// 卸载
        /// </summary>
        /// <returns></returns>
        protected override Task OnStop()
        {
            // Completing the blocks stops them accepting new packs while queued ones can still
            // drain; the client is then disposed, which publishes Disconnected if one existed.
            dbDataFlow.Complete();
            rtDataFlow.Complete();
            ClearClient();
            return Task.CompletedTask;
        }

        /// <summary>
        /// 检测客户端连接状态
        /// </summary>
        /// <returns></returns>
        async Task CheckClientStatus()
        {
            // Each pass tries to restore the connection and then waits CHECK_INTERVAL, so a
            // dropped link is noticed and rebuilt within roughly one second.
            while (!Token.IsCancellationRequested)
            {
                ReConnected();
                await Task.Delay(CHECK_INTERVAL, Token);
            }
            ClearClient();
        }

        /// <summary>
        /// 客户端重连
        /// </summary>
        void ReConnected()
        {
            // The lock keeps ReConnected and ClearClient from running together, so a client is
            // never built while another thread disposes it, and client and mbPort change as a
            // pair.
            lock (clientLocker)
            {
                // 1. 客户端正在连接
                if (client?.IsConnected ?? false)
                    return;

                // 2. 未运行
                if (!isRunning)
                    return;

                // A fresh client is created on every attempt. If Initialize below throws, this
                // unconnected instance stays in the field, and the next pass replaces it because
                // IsConnected is false.
                client = new ModbusRtuClient
                {
                    BaudRate = baudRate,
                    Parity = parity,
                    StopBits = stopBits,
                    ReadTimeout = READ_TIMEOUT,
                    WriteTimeout = WRITE_TIMEOUT
                };

                try
                {
                    // The previous port wrapper is closed, inside TryDo, before a new SerialPort
                    // is created for the same port name.
                    if (mbPort != null)
                    {
                        MethodExtensions.TryDo(() =>
                        {
                            ((IModbusRtuSerialPort)mbPort)?.Close();
                        });
                    }

                    // The SerialPort copies its settings from the client just built. Handshake
                    // therefore takes the client's default, and the read and write timeouts are
                    // READ_TIMEOUT and WRITE_TIMEOUT (1000 ms each).
                    mbPort = new CustomModbusRtuSerialPort(new SerialPort(port)
                    {
                        BaudRate = client.BaudRate,
                        Handshake = client.Handshake,
                        Parity = client.Parity,
                        StopBits = client.StopBits,
                        ReadTimeout = client.ReadTimeout,
                        WriteTimeout = client.WriteTimeout
                    });

                    // Initialize hands the custom port to FluentModbus, which opens it.
                    // LittleEndian sets the byte order the client uses for multi-byte values in
                    // its typed reads and writes.
                    client.Initialize(mbPort, ModbusEndianness.LittleEndian);

                    // Connected is published only after Initialize returned without throwing.
                    ChangeStatus(DTStatus.Connected);

                    // The poll loop is started once for the lifetime of the object. pollTask is
                    // never cleared, so later reconnects keep the loop already running instead of
                    // starting a second one.
                    if (pollTask == null)
                    {
                        pollTask = Task.Run(Polling, Token);
                    }
                }
                catch (Exception ex)
                {
                    // On failure the status becomes Disconnected and the half-built port is
                    // closed. Nothing is rethrown, so the check loop simply retries on its next
                    // pass.
                    logger.LogError(ex, "{port}: ReConnected failed!", port);
                    ChangeStatus(DTStatus.Disconnected);
                    MethodExtensions.TryDo(() =>
                    {
                        ((IModbusRtuSerialPort)mbPort)?.Close();
                    });
                }
            }
        }

        /// <summary>
        /// 清理客户端
        /// </summary>
        void ClearClient()
        {
            lock (clientLocker)
            {
                // With no client there is nothing to release and no status is published, so
                // ChangeRunningStatus(false) followed by OnStop publishes Disconnected only once.
                if (client == null)
                    return;

                // Exceptions from Dispose are swallowed so that client is cleared in finally in
                // every case. mbPort keeps its disposed reference until ReConnected replaces it on
                // the next build.
                try
                {
                    client?.Dispose();
                    mbPort?.Dispose();
                }
                catch
                {
                }
                finally
                {
                    client = null;
                }
            }
            ChangeStatus(DTStatus.Disconnected);
        }

        /// <summary>
        /// 改变转发器参数
        /// </summary>
        /// <param name="dtParams"></param>
        public override void ChangedParams(DTParamsChangedEventArgs dtParams)
        {
            // 串口参数更改，清空当前客户端，重建
            if (dtParams.Type == DTAccessorTypes.SerialServer)
            {
                // Parameter changes for any other accessor type are ignored. The new serial
                // settings are stored first, and ClearClient then drops the current connection, so
                // the check loop's next ReConnected builds a client with these values. Com,
                // BaudRate, Parity and StopBits must all be present, because the forced casts
                // throw on null.
                port = dtParams.Com!;
                baudRate = (int)dtParams.BaudRate!;
                parity = (Parity)dtParams.Parity!;
                stopBits = (StopBits)dtParams.StopBits!;
                ClearClient();
            }
        }

        /// <summary>
        /// 修改转发器状态
        /// </summary>
        /// <param name="dTStatus"></param>
        void ChangeStatus(DTStatus dTStatus)
        {
            // The status field is set before publishing. The publish task is not awaited, so the
            // caller, often inside clientLocker, does not wait on subscribers.
            status = dTStatus;
            dtStatusPublisher?.PublishAsync(new DTStatusChangedEventArgs(id, status), Token);
        }

        /// <summary>
        /// 检查客户端连接状态
        /// </summary>
        /// <param name="_client">实际客户端</param>
        /// <returns></returns>
        private bool CheckAvailable([NotNullWhen(true)] out ModbusRtuClient? _client)
        {
            // Works on one read of the field, so a ClearClient running concurrently and setting
            // client to null cannot change the instance between these checks and the caller's use.
            // NotNullWhen(true) lets callers use _client without a null check when the result is
            // true.
            _client = client;
            if (_client == null)
                return false;
            // _client is known to be non-null here, so this is the negation of IsConnected.
            if (!_client?.IsConnected ?? false /* 客户端已断开 */)
                return false;
            // A connected client is still reported as unavailable while running is switched off.
            if (!isRunning)
                return false;
            return true;
        }

        /// <summary>
        /// 轮询
        /// </summary>
        /// <returns></returns>
        async Task Polling()
        {
            // Runs until Token is cancelled. Each cycle is one PollingCore pass followed by a
            // CHECK_INTERVAL pause, so a pass taking 200 ms gives a cycle of about 1.2 s.
            while (!Token.IsCancellationRequested)
            {
                Stopwatch sp = new Stopwatch();
                try
                {
                    // The stopwatch times only PollingCore; it is stopped in finally, before the
                    // pause.
                    sp.Restart();
                    await PollingCore();
                }
                catch (TimeoutException ex)
                {
                    // A failure ends only the current pass. continue still runs the finally block,
                    // so the timing log and the one-second pause also follow errors, and no
                    // exception from PollingCore stops polling. Timeouts are logged as warnings;
                    // Modbus and other failures are logged as errors.
                    logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling timeout!", port);
                    continue;
                }
                catch (ModbusException ex)
                {
                    logger.LogError(ex, "{port}: ModbusRtuSerialClientTransceiver polling failed!", port);
                    continue;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "{port}: ModbusRtuSerialClientTransceiver polling failed!", port);
                    continue;
                }
                finally
                {
                    sp.Stop();
                    logger.LogInformation("{port}: PollCore take time {sp}", port, sp.Elapsed);
                    // When Token is cancelled this delay throws, and that exception ends the loop
                    // and the poll task on shutdown.
                    await Task.Delay(CHECK_INTERVAL, Token);
                }
            }
        }

        /// <summary>
        /// 处理原始数据 - 数据库存储
        /// </summary>
        /// <param name="pack"></param>
        /// <returns></returns>
        async Task HandleRawDataDB(RawDataPack pack)
        {
            // Republishes the pack under the Poll_ID key. The action block awaits each publish
            // before taking the next pack.
            await rowDataPublisher.PublishAsync(RawDataEventIds.Poll_ID, pack, Token);
        }

        /// <summary>
        /// 处理原始数据 - 实时值中心
        /// </summary>
        /// <param name="pack"></param>
        /// <returns></returns>
        async Task HandleRawDataRt(RawDataPack pack)
        {
            // Republishes the pack under the RT_ID key, so subscribers to that key receive the
            // same packs the real-time block is given.
            await rowDataPublisher.PublishAsync(RawDataEventIds.RT_ID, pack, Token);
        }

        /// <summary>
        /// 暂停数据采集
        /// </summary>
        /// <param name="io">断开|断线</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        internal override async Task SuspendPool(bool io, CancellationToken cancellationToken)
        {
            // 读写暂停前，若未连接则暂停失败
            if (mbPort == null || client == null || !client.IsConnected)
                throw new VerifyException(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

            // 监听轮询服任务状态
            int times = 0;
            // Makes at most 301 attempts (times 0 through 300), 10 ms apart, to claim the pause.
            // That is about 3 s plus scheduling delay before the method gives up with "busy".
            while (true)
            {
                if (times > readWritePasueTimes)
                {
                    throw new InvalidOperationException($"Data acquisition is busy.");
                }

                // 请求暂停
                if (Interlocked.Exchange(ref pollPauseSubmitState, PollPauseSubmitState.Request) == PollPauseSubmitState.None /* 能够读取资源 */)
                {
                    // The Exchange above writes Request in any case and returns the old value.
                    // Only a caller that saw None owns the pause; one that saw Request, because a
                    // pause is already held, keeps retrying until ResumePool resets the flag.
                    try
                    {
                        // 等待轮询任务释放资源
                        while (Interlocked.Exchange(ref pollState, 1) == 1)
                        {
                            // Retries the pollState claim every 10 ms until no Read, ReadSome or
                            // Write holds it. Once claimed, the flag is set straight back to 0, so
                            // the pause itself does not hold reads and writes out.
                            await Task.Delay(10, cancellationToken);
                        }
                        // 重置轮询状态
                        pollState = 0;

                        // 修改客户端状态
                        mbPort.ModbusStatus = io ? ModbusStatus.ClosingPort : ModbusStatus.OpeningPort;

                        // 等待客户端连接
                        while (!(client?.IsConnected ?? false))
                        {
                            // io true sets ClosingPort and io false sets OpeningPort on the custom
                            // port. The method then returns only once client reports connected,
                            // rechecking every SUSPENDPOOL_CHECK_INTERVAL (3000 ms), unless
                            // cancellationToken fires first. The field is read again each time, so
                            // a client replaced by ReConnected is seen too.
                            await Task.Delay(SUSPENDPOOL_CHECK_INTERVAL, cancellationToken);
                        }
                    }
                    catch
                    {
                        // Any failure, including cancellation during either wait, undoes the pause
                        // through ResumePool before the exception is passed on. A failed suspend
                        // therefore leaves neither the request flag nor the port status changed.
                        ResumePool();
                        throw;
                    }

                    // On success pollPauseSubmitState stays at Request, and the pause lasts until
                    // ResumePool is called.
                    return;
                }

                // Only failed claims are counted; cancellationToken also ends this wait by
                // throwing from the delay.
                times++;
                await Task.Delay(10, cancellationToken);
            }
        }

        /// <summary>
        /// 恢复数据采集
        /// </summary>
        internal override void ResumePool()
        {
            // Plain assignments: the request flag returns to None so the next SuspendPool can
            // claim it, and the port, if one exists, goes back to Normal status. The failure path
            // of SuspendPool calls this too.
            pollPauseSubmitState = PollPauseSubmitState.None;
            if (mbPort != null)
            {
                // 恢复客户端通信状态
                mbPort.ModbusStatus = ModbusStatus.Normal;
            }
        }

        /// <summary>
        /// 读取采集点
        /// </summary>
        /// <param name="commId">设备标识</param>
        /// <param name="point">采集点</param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        internal override async Task<RawPointData> Read(int commId, CollectionPoint point)
        {
            // Claims the flag without waiting. If another Read, ReadSome or Write, or
            // SuspendPool's brief check, holds it, the method throws InvalidOperationException at
            // once, and the caller must retry.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                // Modbus客户端
                var _client = client;
                // client was read once above, so every attempt below uses the same instance even
                // if the check loop replaces the field meanwhile.
                try
                {
                    if (point.RegisterType == RegisterType.Coil)
                    {
                        // DoTimes is given 3 and a callback that receives each failure and its
                        // attempt number, which is logged as a warning with the register type and
                        // address.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            // Each attempt builds its own sources, so every try gets a fresh
                            // READ_TIMEOUT (1000 ms) budget. The linked token fires on whichever
                            // comes first, the timeout or Token, and both sources are disposed
                            // when the attempt ends.
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadCoil(commId, point, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                           port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                    }
                    else if (point.RegisterType == RegisterType.Input)
                    {
                        // Discrete inputs follow the same per-attempt timeout and logging pattern.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadDiscreteInput(commId, point, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                          port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                    }
                    else if (point.RegisterType == RegisterType.HoldingRegister)
                    {
                        // Holding registers follow the same pattern.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadHoldingRegister(commId, point, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                           port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                    }
                    else if (point.RegisterType == RegisterType.InputRegister)
                    {
                        // Input registers follow the same pattern.
                        return await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadInputRegister(commId, point, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver read Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                           port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                    }
                    // Reached for any register type not matched above; finally still releases the
                    // flag.
                    throw new NotSupportedException();
                }
                finally
                {
                    // Releasing in finally frees the flag after success, after the final failed
                    // attempt, or on an unsupported type alike, so one failed read does not lock
                    // out later operations.
                    pollState = 0;
                }
            }
            // Reached only when the exchange found pollState already at 1.
            throw new InvalidOperationException($"{port}: Data acquisition cannot pause.");
        }

        /// <summary>
        /// 批量读取采集点 - 自动分割读取
        /// </summary>
        /// <param name="commId"></param>
        /// <param name="registerType"></param>
        /// <param name="address"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        internal override async Task<Dictionary<string, RawPointData>> ReadSome(int commId, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points)
        {
            // Uses the same non-waiting claim as Read, with the same release in finally.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                var _client = client;
                try
                {
                    // points is turned into an array once, so every attempt and the failure log
                    // enumerate the same items instead of re-running a lazy sequence.
                    var _points = points.ToArray();
                    if (registerType == RegisterType.Coil)
                    {
                        // The helper returns (key, value) pairs that are turned into the result
                        // dictionary; ToDictionary throws ArgumentException if two pairs share a
                        // key. A failure log reports the first point's address and the count, for
                        // example address 100 with 8 points.
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadCoils(commId, _points, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                           port, commId, registerType, _points.First().Address, _points.Count(), times, ex.Message);
                        })).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.Input)
                    {
                        // Discrete inputs use ReadDiscreteInputs with the same retry, timeout and
                        // conversion.
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadDiscreteInputs(commId, _points, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                           port, commId, registerType, _points.First().Address, _points.Count(), times, ex.Message);
                        })).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.HoldingRegister)
                    {
                        // Holding registers use the ReadHoldingRegister overload that takes the
                        // point array.
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadHoldingRegister(commId, _points, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                          port, commId, registerType, _points.First().Address, _points.Count(), times, ex.Message);
                        })).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    else if (registerType == RegisterType.InputRegister)
                    {
                        // Input registers use ReadInputRegisters with the same pattern.
                        return (await MethodExtensions.DoTimes(async () =>
                        {
                            using var _readTimeoutCts = new CancellationTokenSource(READ_TIMEOUT);
                            using var _readCts = CancellationTokenSource.CreateLinkedTokenSource(_readTimeoutCts.Token, Token);
                            return await PollHelper.ReadInputRegisters(commId, _points, _client!, _readCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver ReadSome Id:{commId} {reg}:{addr}:{count} failed by times {times}! {detials}",
                                          port, commId, registerType, _points.First().Address, _points.Count(), times, ex.Message);
                        })).ToDictionary(i => i.Item1, i => i.Item2);
                    }
                    // Reached for any other register type; finally still releases the flag.
                    throw new NotSupportedException();
                }
                finally
                {
                    pollState = 0;
                }
            }
            // Reached only when another operation already held pollState.
            throw new InvalidOperationException($"{port}: Data acquisition cannot pause.");
        }

        /// <summary>
        /// 写入采集点
        /// </summary>
        /// <param name="commId"></param>
        /// <param name="point"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        internal override async Task Write(int commId, CollectionPoint point, byte[] bytes)
        {
            // Uses the same non-waiting claim on pollState as Read, so a write never runs together
            // with a Read or ReadSome.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                try
                {
                    // The client is read once so that all attempts use the same instance.
                    var _client = client;
                    if (point.RegisterType == RegisterType.Coil)
                    {
                        // The bytes are passed wrapped in RawPointData with DT_EXT_Byte_Bit_0 and
                        // null extras. Each attempt gets its own WRITE_TIMEOUT (1000 ms) linked
                        // with Token, and failures are logged with their attempt number.
                        await MethodExtensions.DoTimes(async () =>
                        {
                            using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, Token);

                            await PollHelper.WriteCoil(
                                commId,
                                point,
                                new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null, false),
                                _client!,
                                _writeCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                           port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                        return;
                    }
                    else if (point.RegisterType == RegisterType.HoldingRegister)
                    {
                        // Holding registers go through the multi-register helper with a single
                        // (point, value) pair starting at point.Address.
                        await MethodExtensions.DoTimes(async () =>
                        {
                            using var _writeTimeoutCts = new CancellationTokenSource(WRITE_TIMEOUT);
                            using var _writeCts = CancellationTokenSource.CreateLinkedTokenSource(_writeTimeoutCts.Token, Token);

                            await PollHelper.WriteHoldingRegisters(
                                commId,
                                point.Address,
                                new[] { (point, new RawPointData(bytes, DataType.DT_EXT_Byte_Bit_0, null, null, false)) },
                                _client!,
                                _writeCts.Token);
                        }, 3, (ex, times) =>
                        {
                            logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver write Id:{commId} {reg}:{addr} failed by times {times}! {detials}",
                                           port, commId, point.RegisterType, point.Address, times, ex.Message);
                        });
                        return;
                    }
                    else
                    {
                        // Discrete inputs and input registers are read-only in Modbus, so they are
                        // rejected here, as is any other type.
                        throw new NotSupportedException();
                    }
                }
                finally
                {
                    // The flag is released whether the write succeeded, failed after its attempts
                    // or was unsupported.
                    pollState = 0;
                }
            }

            // Reached only when the flag was already held; the write is not queued.
            throw new InvalidOperationException($"{port}: Data acquisition cannot pause.");
        }
    }
}
