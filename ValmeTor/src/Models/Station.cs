/*
 * Station describes a site in memory, and StationDTO is its LiteDB document in the stations
 * collection, with the communication type kept as an int and the running flag as a nullable bool.
 * StationDTO implements ILiteDbDto so the storage layer can read and set its Guid id and learn its
 * Name index.
 */
using CoreLib.DataStorage;
using LiteDB;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace ValmeTor.Models;

/// <summary>
/// As a record it compares by value, but Image is a byte array and so is compared by reference.
/// </summary>
record Station {
    public Station(Guid id, Guid product)
    {
        Id = id;
        Product = product;
    }

    public Guid Id { get; init; }
    public string Name { get; set; } = string.Empty;
    public int CommId { get; set; }
    public string? OwnerName{get;set;}
    public string? OwnerPhone {get;set;}
    public string? OwnerUnit {get;set;}
    public string? OwnerRemark {get;set;}
    public DateTime? Date {get;set;}
    public Guid Product {get;set;}
    public string ? Location {get;set;}
    public byte[]? Image {get;set;}

    /// <summary>
    /// The attribute only tells the compiler that CommConfig is non-null when AllowComm is true;
    /// the setters do not enforce it.
    /// </summary>
    [MemberNotNullWhen(true,nameof(CommConfig))]
    public bool AllowComm {get;set;}
    public StationCommType CommType { get; set; }
    public Guid? CommConfig {
        get;set;
    }
    public bool IsRunning {
        // Only code in this assembly can change the running state.
        get;internal set;
    }
}

[CollectionDefinition("stations")]
class StationDTO : ILiteDbDto
{
    /// <summary>
    /// LiteDB uses this parameterless constructor when it reads a document back.
    /// </summary>
    [BsonCtor]
    public StationDTO()
    {
    }

    public StationDTO(string name, int commId, string? ownerName, string? ownerPhone, string? ownerUnit, string? ownerRemark, DateTime? date, string? location,Guid product, byte[]? image, bool allowComm, int commType, Guid? commConfig,bool? isRunning)
    {
        // A null name throws; every other argument is stored as given.
        Name = name ?? throw new ArgumentNullException(nameof(name));
        CommId = commId;
        OwnerName = ownerName;
        OwnerPhone = ownerPhone;
        OwnerUnit = ownerUnit;
        OwnerRemark = ownerRemark;
        Date = date;
        Location = location;
        Product = product;
        Image = image;
        AllowComm = allowComm;
        CommType = commType;
        CommConfig = commConfig;
        IsRunning = isRunning;
    }

    /// <summary>
    /// Auto-id is on, so LiteDB creates the Guid on insert when Id is empty.
    /// </summary>
    [BsonId(true)]
    public Guid Id { get; set; }
    public string Name { get; set; }
    public int CommId { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerPhone { get; set; }
    public string? OwnerUnit { get; set; }
    public string? OwnerRemark { get; set; }
    public DateTime? Date { get; set; }
    public string? Location { get; set; }
    public Guid Product { get; set; }
    public byte[]? Image { get; set; }
    public bool AllowComm { get; set; }
    public int CommType { get; set; }
    public Guid? CommConfig { get; set; }
    public bool? IsRunning { get; set; }

    public object GetId()
    {
        return Id;
    }

    public void SetId(object Id)
    {
        // Any id that is not a Guid throws InvalidCastException.
        this.Id = (Guid)Id;
    }

    /// <summary>
    /// Describes an index named Name over each document's Name field, with the flag set to false.
    /// </summary>
    public static (string, BsonExpression, bool) EnsureIndex()
    {
        return ("Name", BsonExpression.Create("$.Name"), false);
    }
}
