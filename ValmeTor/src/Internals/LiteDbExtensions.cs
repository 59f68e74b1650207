/*
 * Converts values to LiteDB BsonValue, storing ValueWithTranslation as a JSON string and passing
 * every other value to the CoreLib conversion.
 */
using CoreLib.DataStorage;
using ValmeTor.Models;
using LiteDB;
using PeanutButter.INI;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValmeTor.Internals
{
    static class LiteDbExtensions
    {
        public static BsonValue ToBsonValue(this object value)
        {
            // Relaxed escaping writes non-ASCII and HTML-sensitive characters into the stored JSON
            // text as they are, not as escape sequences.
            return value switch
            {
                ValueWithTranslation val => System.Text.Json.JsonSerializer.Serialize(val, new JsonSerializerOptions
                {
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }).ToBsonValue(),
                _ => CoreLib.DataStorage.LiteDbExtensions.ToBsonValue(value)
            };
        }
    }
}
