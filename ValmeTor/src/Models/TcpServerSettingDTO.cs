/*
 * LiteDB document for a TCP server entry in the tcp_settings collection; name, URL and type are
 * fixed by the primary constructor, while Id, generated by LiteDB on insert when empty, stays
 * settable.
 */
using CoreLib.DataStorage;
using LiteDB;

namespace ValmeTor.Models;
[CollectionDefinition("tcp_settings")]
class TcpServerSettingDTO(string name, Uri url, int type, bool? isRunning) : ILiteDbDto
{
    [BsonId(true)]
    public Guid Id { get; set; }

    public string Name { get; } = name;
    public Uri Url { get; } = url;
    public int Type { get; } = type;
    public bool? IsRunning { get; set; } = isRunning;

    public object GetId()
    {
        return Id;
    }

    public void SetId(object Id)
    {
        this.Id = (Guid)Id;
    }

    public static (string, BsonExpression, bool) EnsureIndex()
    {
        return ("Name", BsonExpression.Create("$.Name"), false);
    }
}
