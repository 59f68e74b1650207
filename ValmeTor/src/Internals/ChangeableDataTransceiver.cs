/*
 * Presents one fixed transceiver id whose concrete transport can be replaced at run time. It
 * subscribes to parameter-change events keyed by its id. When an event arrives, it either passes
 * the new parameters to the current inner transceiver or, if the transport type differs, stops the
 * inner one and resolves a replacement from the container. Every other member forwards to
 * whichever inner transceiver is current when it is called, so callers holding this wrapper follow
 * the swap without re-resolving anything.
 */
using Autofac;
using CoreLib;
using ValmeTor.Events;
using ValmeTor.Models;
using MessagePipe;

namespace ValmeTor.Internals
{
    /// <summary>
    /// 可变的Transceiver
    /// </summary>
    internal class ChangeableDataTransceiver : DataTransceiver
    {
        /// <summary>
        /// Key for the event subscription and the id handed to any replacement transceiver, so the
        /// replacement keeps the same identity.
        /// </summary>
        private readonly Guid id;
        /// <summary>
        /// The current inner transceiver. It is reassigned whenever the transport type changes, not
        /// only set at construction.
        /// </summary>
        private DataTransceiver initInnerDt;
        /// <summary>
        /// Handle returned by Subscribe. Disposing it ends delivery of parameter-change events to
        /// ParamsChanged.
        /// </summary>
        private IDisposable dTParamsChangedSubscriber;

        public ChangeableDataTransceiver(Guid id, DataTransceiver initInnerDt, IAsyncSubscriber<Guid, DTParamsChangedEventArgs> dTParamsChangedSubscriber) : base(null!)
        {
            this.id = id;
            this.initInnerDt = initInnerDt;
            // Only events published under this id reach ParamsChanged. DTSettingManager publishes
            // under the id of the stored setting.
            this.dTParamsChangedSubscriber = dTParamsChangedSubscriber.Subscribe(id, ParamsChanged);

        }

        /// <summary>
        /// Status comes from the inner transceiver rather than the base field, so it reflects the
        /// active transport even after a swap.
        /// </summary>
        public override DTStatus Status => this.initInnerDt.Status;

        private async ValueTask ParamsChanged(DTParamsChangedEventArgs dtParams, CancellationToken token)
        {
            // The inner transceiver is recreated only when the type number differs from
            // CurrentType. An inner type that CurrentType does not recognise yields -1, which
            // never equals the event type, so such an inner transceiver is always replaced.
            if (CurrentType() == dtParams.Type)//类型一致，无需重新创建
            {
                this.initInnerDt.ChangedParams(dtParams);
            }
            else//类型改变，需要重新创建
            {
                // The old transceiver is stopped before the new one is resolved. If the event type
                // is not 0 to 2, CreateTransceiver throws after this stop and the stopped instance
                // stays in place.
                await this.initInnerDt.Stop();
                // IsRunning is read from the old transceiver after Stop. For example, an event
                // changing type 0 to type 1 resolves the TCP client transceiver with the serial
                // one's running flag.
                var dt = CreateTransceiver(dtParams, id, initInnerDt.IsRunning);
                // Start runs whatever the running flag is; the flag only goes to the new
                // instance's constructor.
                dt.Start();
                this.initInnerDt = dt;
            }
        }

        /// <summary>
        /// The numbers match the cases in CreateTransceiver: 0 serial client, 1 RTU over TCP
        /// client, 2 RTU over TCP server.
        /// </summary>
        public int CurrentType()
        {
            return this.initInnerDt switch
            {
                ModbusRtuSerialClientTransceiver => 0,
                ModbusRtuTcpClientTransceiver => 1,
                ModbusRtuTcpServerTransceiver => 2,
                _ => -1
            };
        }

        /// <summary>
        /// The NamedParameter names must match the constructor parameter names of the named
        /// registrations. Type 0 needs Com, and types 1 and 2 need Host. Any other type throws
        /// NotSupportedException.
        /// </summary>
        private static DataTransceiver CreateTransceiver(DTParamsChangedEventArgs dTParams, Guid dtId, bool isRunning)
        {
            return dTParams.Type switch
            {
                0 => GlobalHelper.Default.ExtraObject.ContainerHost.ResolveNamed<DataTransceiver>("modbus rtu client dt",
                        new NamedParameter("id", dtId),
                        new NamedParameter("port", dTParams.Com!),
                        new NamedParameter("baudRate", dTParams.BaudRate),
                        new NamedParameter("parity", dTParams.Parity),
                        new NamedParameter("stopBits", dTParams.StopBits),
                        new NamedParameter("isRunning", isRunning)),
                1 => GlobalHelper.Default.ExtraObject.ContainerHost.ResolveNamed<DataTransceiver>("modbus rtu over tcp client dt",
                        new NamedParameter("id", dtId),
                        new NamedParameter("host", dTParams.Host!),
                        new NamedParameter("isRunning", isRunning)),
                2 => GlobalHelper.Default.ExtraObject.ContainerHost.ResolveNamed<DataTransceiver>("modbus rtu over tcp server dt",
                        new NamedParameter("id", dtId),
                        new NamedParameter("host", dTParams.Host!),
                        new NamedParameter("isRunning", isRunning)),
                _ => throw new NotSupportedException()
            };
        }

        public override bool IsRunning => this.initInnerDt.IsRunning;

        /// <summary>
        /// This and every following member reads initInnerDt at call time, so a call made after a
        /// swap reaches the new transceiver.
        /// </summary>
        public override void ChangeRunningStatus(bool running)
        {
            this.initInnerDt.ChangeRunningStatus(running);
        }

        /// <summary>
        /// The wrapper's own Start and Stop also renew and cancel its own token source; the inner
        /// transceiver manages a separate one through its own Start and Stop.
        /// </summary>
        protected override void OnStart()
        {
            this.initInnerDt.Start();
        }

        protected override Task OnStop()
        {
            return this.initInnerDt.Stop();
        }

        public override void ChangedParams(DTParamsChangedEventArgs dtParams)
        {
            this.initInnerDt.ChangedParams(dtParams);
        }

        internal override Task SuspendPool(bool io, CancellationToken cancellationToken)
        {
            return this.initInnerDt.SuspendPool(io, cancellationToken);
        }

        internal override void ResumePool()
        {
            this.initInnerDt.ResumePool();
        }

        internal override Task<RawPointData> Read(int commId, CollectionPoint point)
        {
            return this.initInnerDt.Read(commId, point);
        }

        internal override Task<Dictionary<string, RawPointData>> ReadSome(int commId, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points)
        {
            return this.initInnerDt.ReadSome(commId, registerType, address, points);
        }

        internal override Task Write(int commId, CollectionPoint point, byte[] bytes)
        {
            return this.initInnerDt.Write(commId, point, bytes);
        }

        internal override Task WriteSome(int commId, RegisterType registerType, ushort address, IEnumerable<(CollectionPoint point, RawPointData data)> datas)
        {
            return this.initInnerDt.WriteSome(commId, registerType, address, datas);
        }

        internal override Task<(int rid, int size, int readstatus)> ReadRecordInfo(int commId, HistoryHeaderType historyHeaderType, CancellationToken cancellationToken)
        {
            return this.initInnerDt.ReadRecordInfo(commId, historyHeaderType, cancellationToken);
        }

        internal override Task<byte[]> ReadRecordPage(int commId, HistoryHeaderType historyHeaderType, int rid, int pageSize, CancellationToken cancellationToken)
        {
            return this.initInnerDt.ReadRecordPage(commId, historyHeaderType, rid, pageSize, cancellationToken);
        }

        internal override Task<int> GetCommIdCommand()
        {
            return this.initInnerDt.GetCommIdCommand();
        }

        internal override Task ChangeCommIdCommand(int newId)
        {
            return this.initInnerDt.ChangeCommIdCommand(newId);
        }
    }
}
