/*
 * Contract for creating, editing, deleting and listing station records, each keyed by the Guid
 * that AddStation returns.
 */
using ValmeTor.DependencyInjection;
using ValmeTor.Models;

namespace ValmeTor.Abstractions;

internal interface IStationInfoManager
{
    Task<Guid> AddStation(Station station);

    Task EditStation(Station station, bool isFireProductChangedEvent);

    Task EditStationStatus(Station station);

    Task DeleteStation(Guid id);

    Task<Station[]> GetStations();

    Task<Station> GetStation(Guid id);
}
