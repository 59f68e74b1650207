/*
 * Declares the full station service contract. It merges station records and data-transfer settings
 * with product files, live register reads and writes, pool suspend and resume, history reading and
 * export, and data-transfer status control. Every per-station call is keyed on a Guid id.
 */
using ValmeTor.Events;
using ValmeTor.Internals;
using ValmeTor.Models;
using System;

namespace ValmeTor.Abstractions;

internal interface IStationManager : IStationInfoManager, IDTSettingManager
{
    Task AddProduct(string filePath);

    Task DeleteProduct(Guid id);

    Task<Product[]> GetProducts();

    /// <summary>
    /// Marked obsolete with error set to true, so any call to this member or the next one fails to
    /// compile.
    /// </summary>
    [Obsolete("数据库不在记录监控数据", true)]
    Task<StationMonitor[]> GetStationMonitors();

    [Obsolete("数据库不在记录监控数据", true)]
    Task<StationMonitor> GetStationMonitor(Guid id);

    Task<RawDataPack> GetStationLatestData(Guid id);

    Task ExportArchiveData(string v, Guid value);

    /// <summary>
    /// Unlike the other export, this one is synchronous and takes rows that were already read,
    /// keyed by int, together with the headers and ids to write.
    /// </summary>
    void ExportArchiveData3(string filePath, List<Dictionary<int, object>> datas, IReadOnlyList<HistoryHeaderRecord> headers, int[] headerIds);

    void ResumePool(Guid id);

    Task<RawPointData> Read(Guid id, CollectionPoint point);

    Task<Dictionary<string, RawPointData>> ReadSome(Guid id, RegisterType registerType, ushort address, IEnumerable<CollectionPoint> points);

    Task Write(Guid id, CollectionPoint point, byte[] bytes);

    Task WriteSome(Guid id, RegisterType registerType, ushort address, IEnumerable<(CollectionPoint point, RawPointData data)> datas);

    Task<int> GetCommIdCommand(Guid id);

    Task ChangeCommIdCommand(Guid id, int newId);

    /// <summary>
    /// 读取历史记录
    /// </summary>
    /// <param name="id"></param>
    /// <param name="historyHeaderType"></param>
    /// <param name="headers">要读取的字段</param>
    /// <param name="totalWaiter">当读取运行时日志总数时会设置该值</param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<(List<Dictionary<int, object>> recodes, Exception? exception)> ReadDeviceHistoryRecord(Guid id, HistoryHeaderType historyHeaderType, IReadOnlyList<HistoryHeaderRecord> headers, TaskCompletionSource<int> totalWaiter, CancellationToken cancellationToken);

    /// <summary>
    /// io defaults to false and cancellationToken is a nullable struct that defaults to null, so
    /// callers may omit both.
    /// </summary>
    Task SuspendPool(Guid id, bool io = false, CancellationToken? cancellationToken = null);

    DTStatus? GetDTStatus(Guid id);

    Task ChangeDTRunningStatus(Guid id, bool running);

    bool? GetDTRunningStatus(Guid id);

    Task<bool> GetRealDTRunningStatus(Guid id);

    int GetDTType(Guid id);

    Task Start();
}
