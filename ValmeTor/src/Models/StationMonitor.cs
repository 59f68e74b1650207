/*
 * StationMonitor holds a station's generation and cost figures per day, month, year and in total,
 * all nullable; StationMonitorDTO mirrors it as a LiteDB document in the monitors collection.
 */
using CoreLib.DataStorage;
using LiteDB;

namespace ValmeTor.Models;
 class StationMonitor
{
    public Guid Id { get; set; }

    public double? GenDay { get; set; }
    public double? GenMonth { get; set; }
    public double? GenYear { get; set; }
    public double? GenTotal { get; set; }
    public double? CostDay { get; set; }
    public double? CostMonth { get; set; }
    public double? CostYear { get; set; }
    public double? CostTotal { get; set; }
}

[CollectionDefinition("monitors")]
class StationMonitorDTO: ILiteDbDto
{
    /// <summary>
    /// Auto-id is off, so Id must be set before the document is inserted.
    /// </summary>
    [BsonId(false)]
    public Guid Id { get; set; }

    public double? GenDay { get; set; }
    public double? GenMonth { get; set; }
    public double? GenYear { get; set; }
    public double? GenTotal { get; set; }
    public double? CostDay { get; set; }
    public double? CostMonth { get; set; }
    public double? CostYear { get; set; }
    public double? CostTotal { get; set; }

    public object GetId()
    {
        return Id;
    }

    public void SetId(object Id)
    {
        // Any id that is not a Guid throws InvalidCastException.
        this.Id = (Guid)Id;
    }
}
