/*
 * Builds a point value from a plain number for a collection point, and tests whether a status
 * point reports a real data type. For multi-bit points, the station's current raw memory is read
 * first so the new value can be built on top of it.
 */
using ValmeTor.Abstractions;
using ValmeTor.Models;
using ValmeTor.ViewModels;

namespace ValmeTor.Internals;

internal static class RawPointDataExtension {
  public static async Task<RawPointData> ConvertFromValue(this IStationManager stationManager,
    Guid id,
    CollectionPoint point,
    double value) {
    if (point.DataType == DataType.DT_多位) {
      var rawdata = await stationManager.Read(id, point);
      var bits = new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem();
      // The number is cast to int to pick the bit option, so a value of 3.7 selects option 3.
      bits.SelectValue = (int) value;
      return RawPointData.From(point.DataType, point.ControlFormula, value, bits, rawdata.RawMemory);
    }
    else {
      // No station read happens here, so no raw memory is passed. A bit item is attached only when
      // the point defines a BitArray.
      return RawPointData.From(point.DataType, point.ControlFormula, value,
        (point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null)?.ToItem());
    }
  }

  public static bool CheckStatusPointIsOnline(this RawPointData? rawPointData) {
    // A missing point, a null data type or DT_NONE counts as offline. Every other data type counts
    // as online.
    return rawPointData?.DataType is not (null or DataType.DT_NONE);
  }
}
