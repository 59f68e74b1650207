/*
 * Contract for adding, listing and deleting serial and TCP settings, each identified by the Guid
 * that its add method returns.
 */
using ValmeTor.Models;

namespace ValmeTor.Abstractions;

internal interface IDTSettingManager
{
    Task<Guid> AddSerialSetting(SerialSetting serialSetting);

    Task<SerialSetting[]> GetSerialSettings();

    Task DeleteSerialSetting(Guid id);

    Task<Guid> AddTcpServerSetting(TcpSetting tcpServerSetting);

    Task<TcpSetting[]> GetTcpSettings();

    Task DeleteTcpServerSetting(Guid id);

    Task<(Guid id, int stationId, bool isOwner)[]> GetStationByDT(Guid id);
}
