/*
 * Turns a station's raw data pack into a BSON dictionary for archiving. Stale point entries are
 * dropped, and entries that fail conversion are logged and dropped, so one bad point does not stop
 * the rest from being archived.
 */
using System.Collections.Concurrent;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace ValmeTor.Internals;

internal class ArchiveDataPack : ConcurrentDictionary<string, BsonValue> {
  public ArchiveDataPack() {
    // A new, empty pack is stamped with the current UTC time in Unix milliseconds under
    // MT_Timestamp, and this constructor adds nothing else.
    TryAdd("MT_Timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
  }

  /// <summary>
  /// The copying constructor adds no timestamp. A pack built from a dictionary has MT_Timestamp
  /// only if the source has that key.
  /// </summary>
  public ArchiveDataPack(IDictionary<string, BsonValue> keyValues) : base(keyValues) { }

  public static ArchiveDataPack FromRawDataPack(RawDataPack rawDataPack) {
    return new ArchiveDataPack(
      rawDataPack
        .Where(i => i.Value is not RawPointData { OldFlag: true })
        .ToDictionary(i => i.Key, i => {
          try {
            // A point is converted from its decoded value, not from its raw memory. Any other
            // value is wrapped directly in a BsonValue.
            return i.Value is RawPointData rp ? rp.GetData(out _).ToBsonValue() : new BsonValue(i.Value);
          }catch (Exception ex) {
            CoreLib.GlobalHelper.Default.ExtraObject.Logger.LogWarning(ex, "{caller} {key} failed.", "FromRawDataPack",
              i.Key);

            // The null stands for a failed conversion. The Where filter below removes it before
            // the final dictionary is built.
            return null;
          }
        })
        .Where(i => i.Value != null)
        .ToDictionary(i => i.Key, i => i.Value)
    );
  }
}
