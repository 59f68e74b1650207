/*
 * Plain copy of Station's fields where everything is publicly settable, including IsRunning, which
 * here is non-nullable; it carries no storage attributes.
 */
namespace ValmeTor.Models;

class StationSettingDTO
{
    public Guid Id { get; init; }
    public string Name { get; set; }
    public int CommId { get; set; }
    public string? OwnerName{get;set;}
    public string? OwnerPhone {get;set;}
    public string? OwnerUnit {get;set;}
    public string? OwnerRemark {get;set;}
    public DateTime? Date {get;set;}
    public Guid Product {get;set;}
    public string ? Location {get;set;}
    public byte[]? Image {get;set;}
    public bool AllowComm {get;set;}
    public StationCommType CommType { get; set; }
    public Guid? CommConfig {
        get;set;
    }
    public bool IsRunning {
        get;set;
    }
}
