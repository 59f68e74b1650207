/*
 * Defines the common base for transports that read and write collection points, history records
 * and comm ids. It does this through abstract members that subclasses implement. Start and Stop
 * wrap the subclass hooks around one cancellation source. Stop cancels it before OnStop, and Start
 * renews it only when it has been cancelled, so subclasses can watch Token to end their work.
 */
using ValmeTor.Events;
using ValmeTor.Models;
using MessagePipe;

namespace ValmeTor.Internals
{
    /// <summary>
    /// 数据收发器
    /// </summary>
    internal abstract class DataTransceiver
    {
        private CancellationTokenSource cts;
        /// <summary>
        /// Returned by Status unless a subclass overrides Status, as ChangeableDataTransceiver
        /// does.
        /// </summary>
        public DTStatus status;

        /// <summary>
        /// Held for subclasses to publish status-change events; the base class itself never
        /// publishes.
        /// </summary>
        protected readonly IAsyncPublisher<DTStatusChangedEventArgs> dtStatusPublisher;

        public abstract bool IsRunning { get; }

        public abstract void ChangeRunningStatus(bool running);

        protected abstract void OnStart();

        protected abstract Task OnStop();

        public abstract void ChangedParams(DTParamsChangedEventArgs dtParams);

        internal abstract Task SuspendPool(bool io, CancellationToken cancellationToken);

        internal abstract void ResumePool();

        internal abstract Task<RawPointData> Read(int commId, CollectionPoint point);

        internal abstract Task<Dictionary<string, RawPointData>> ReadSome(int commId, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points);

        internal abstract Task Write(int commId, CollectionPoint point, byte[] bytes);

        internal abstract Task WriteSome(int commId, RegisterType registerType, ushort address, IEnumerable<(CollectionPoint point, RawPointData data)> datas);

        internal abstract Task<(int rid, int size, int readstatus)> ReadRecordInfo(int commId, HistoryHeaderType historyHeaderType, CancellationToken cancellationToken);

        internal abstract Task<byte[]> ReadRecordPage(int commId, HistoryHeaderType historyHeaderType, int rid, int pageSize, CancellationToken cancellationToken);

        internal abstract Task<int> GetCommIdCommand();

        internal abstract Task ChangeCommIdCommand(int newId);

        protected DataTransceiver(IAsyncPublisher<DTStatusChangedEventArgs> dtStatusPublisher)
        {
            // The token source is created here: once Stop cancels it, Token stays cancelled until
            // a later Start renews it.
            this.cts = new CancellationTokenSource();
            this.dtStatusPublisher = dtStatusPublisher;
        }

        /// <summary>
        /// 状态
        /// </summary>
        public virtual DTStatus Status => this.status;

        /// <summary>
        /// 外部要求中断的Token
        /// </summary>
        protected internal CancellationToken Token => this.cts.Token;

        /// <summary>
        /// 启动数据收发器
        /// </summary>
        public void Start()
        {
            // A Start without an earlier Stop keeps the same source, so a Token captured by a
            // subclass stays valid. After a Stop, a fresh source replaces the cancelled one. Work
            // that captured the old Token stays cancelled.
            if (this.cts.IsCancellationRequested)
            {
                this.cts = new CancellationTokenSource();
            }

            OnStart();
        }

        /// <summary>
        /// 停止数据收发器
        /// </summary>
        /// <returns></returns>
        public async Task Stop()
        {
            // Cancelling before OnStop lets running work that observes Token begin ending while
            // OnStop runs.
            this.cts?.Cancel();

            await OnStop();
        }
    }
}
