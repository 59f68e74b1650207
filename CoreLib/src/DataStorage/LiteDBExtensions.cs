/*
 * Converts values to BsonValue with fixed encodings: byte becomes int, TimeOnly and DateTime
 * become ticks, and DateTimeOffset becomes Unix milliseconds. The object overload picks an
 * encoding by runtime type.
 */
using LiteDB;

namespace CoreLib.DataStorage;

public static class LiteDbExtensions
{
    public static BsonValue ToBsonValue(this byte value)
    {
        return new BsonValue((int)value);
    }

    public static BsonValue ToBsonValue(this TimeOnly value)
    {
        return new BsonValue(value.Ticks);
    }

    public static BsonValue ToBsonValue(this DateTime value)
    {
        // Ticks ignore DateTime.Kind, so equal clock readings in local time and UTC give the same
        // value.
        return new BsonValue(value.Ticks);
    }

    public static BsonValue ToBsonValue(this DateTimeOffset value)
    {
        // Normalised to UTC, so equal instants with different offsets compare equal; anything
        // below a millisecond is dropped.
        return new BsonValue(value.ToUnixTimeMilliseconds());
    }

    public static BsonValue ToBsonValue(this object value)
    {
        return value is byte @byte ? @byte.ToBsonValue() :
            value is TimeOnly onlyValue ? onlyValue.ToBsonValue() :
            value is DateTime timeValue ? timeValue.ToBsonValue() :
            value is DateTimeOffset offset ? offset.ToBsonValue() :
            new BsonValue(value);
    }
}
