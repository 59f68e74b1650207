/*
 * Finds a station's collection points across its general, payload, action, grid and battery lists
 * and reads their values, either live through the station manager or from the real-time data
 * center's snapshot. ReadbackPoint matches each register reference of a point against the merged
 * list by register type, address and bit array, then reads each match in turn. ReadOne and
 * ReadOneWithPoint take the first point that satisfies a predicate. They prefer the snapshot
 * value, fall back to a live read, and convert numeric data to double. ReadOneFromReal uses only
 * the snapshot, and every path that takes a snapshot disposes it once the value has been
 * extracted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ValmeTor.Abstractions;
using ValmeTor.Models;

namespace ValmeTor.Internals;

internal static class StationManagerExtensions
{
    /// <summary>
    /// Results keep the order of point.ReadbackPoint, and each register's read is awaited before
    /// the next one starts. Registers that match no known point are dropped, so the list can be
    /// shorter than ReadbackPoint or empty.
    /// </summary>
    public static async Task<List<(RawPointData data, string pointId)>> ReadbackPoint(this IStationManager stationManager,
        Guid id, CollectionPoint2 point, IReadOnlyList<GeneralCollectionPoint> generals,
        IReadOnlyList<PlayloadCollectionPoint> payloads, IReadOnlyList<ActionCollectionPoint> actions,
        IReadOnlyList<GridCollectionPoint> grids, IReadOnlyList<BatteryCollectionPoint> batteries)
    {
        // The merged list is built once and reused for every lookup in the loop below.
        var allPoints = generals.ConcatAllPoints(payloads, actions, grids, batteries);
        var result = new List<(RawPointData data, string pointId)>();
        foreach (var r in point.ReadbackPoint)
        {
            var readback = await ReadbackPoint(stationManager, id, r, allPoints);
            if (readback.HasValue)
                result.Add(readback.Value);
        }
        return result;
    }

    public static async Task<(RawPointData data, string pointId)?> ReadbackPoint(this IStationManager stationManager,
        Guid id, RegisterWithAddress readBackPoint, System.Collections.Immutable.ImmutableList<CollectionPoint> allPoints)
    {
        // All three keys must match, and the bit array is compared too, so points on the same
        // register and address with different bits do not match each other. If several points
        // share all three keys, the first one in list order wins.
        var _readBackPoint = allPoints.FirstOrDefault(i =>
            i.RegisterType == readBackPoint.R && i.Address == readBackPoint.A &&
            BitArrayDTO.LiteralEquals(i.BitArray, readBackPoint.B));
        if (_readBackPoint != null)
        {
            var data = await stationManager.Read(id, _readBackPoint);
            return (data, _readBackPoint.PointId);
        }

        // Null means no known point has this register, address and bit array.
        return null;
    }

    /// <summary>
    /// Returns null when the station has no point lists, when no point satisfies the predicate, or
    /// when the value is not of an accepted numeric type.
    /// </summary>
    public static async Task<double?> ReadOne(this Guid stationId, Func<CollectionPoint, bool> pointPredicate,
        RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager)
    {
        double? result = default;
        if (pointManager.TryGetPoints2(stationId, out var generals, out var payloads, out var actions, out var grids,
                out var batteries))
        {
            var contPoint = generals.ConcatAllPoints(payloads, actions, grids, batteries).FirstOrDefault(pointPredicate);
            if (contPoint is not null)
            {
                // The snapshot value is used only when the data center has a snapshot for the
                // station that contains this point id. Otherwise the point is read live. data may
                // be null here, which is why Dispose below is null-conditional.
                if (!realTimeDataCenter.TryGetData(stationId, out var data) ||
                    !data.TryGetValue(contPoint.PointId, out var readbackPoint)) 
                    readbackPoint = await stationManager.Read(stationId, contPoint);
                try
                {
                    var val = (readbackPoint as RawPointData)!.GetData(out var dataType);
                    // In patterns 'and' binds tighter than 'or', so this accepts every type from
                    // 16-bit unsigned through 64-bit float, plus 8-bit unsigned. Any other type
                    // leaves result null.
                    if (val is not null && dataType is >= DataType.DT_16位_无符号 and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
                        result = (double?)Convert.ChangeType(val, typeof(double));
                }
                finally
                {
                    // The snapshot is disposed even if the conversion throws, and also when it
                    // lacked the point and a live read supplied the value.
                    data?.Dispose();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the same lookup and fallback as ReadOne but also returns the matched point, so callers
    /// can apply that point's own ControlFormula to the value.
    /// </summary>
    public static async Task<(double value, CollectionPoint point)?> ReadOneWithPoint(Guid stationId,
        Func<CollectionPoint, bool> pointPredicate,
        RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager)
    {
        (double value, CollectionPoint point)? result = default;
        if (pointManager.TryGetPoints2(stationId, out var generals, out var payloads, out var actions, out var grids, out var batteries))
        {
            var allPoints = generals.ConcatAllPoints(payloads, actions, grids, batteries);
            var point = allPoints.FirstOrDefault(pointPredicate);
            if (point is not null)
            {
                if (!realTimeDataCenter.TryGetData(stationId, out var data) ||
                    !data.TryGetValue(point.PointId, out var readbackPoint)) 
                    readbackPoint = await stationManager.Read(stationId, point);
                try
                {
                    var val = (readbackPoint as RawPointData)!.GetData(out var dataType);
                    if (val is not null && dataType is >= DataType.DT_16位_无符号 and <= DataType.DT_64位_浮点数 or DataType.DT_8位_无符号)
                        result = ((double value, CollectionPoint point)?)(
                        (double)Convert.ChangeType(val, typeof(double)), point);
                }
                finally
                {
                    data?.Dispose();
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Reads only from the snapshot. When the station has no snapshot or the snapshot lacks the
    /// point, it returns null without doing a live read.
    /// </summary>
    public static double? ReadOneFromReal(Guid stationId, Func<CollectionPoint, bool> pointPredicate,
        RealTimeDataCenter realTimeDataCenter, PointManager pointManager, IStationManager stationManager)
    {
        double? result = default;
        if (pointManager.TryGetPoints2(stationId, out var generals, out var payloads, out var actions, out var grids,
                out var batteries))
        {
            var contPoint = generals.ConcatAllPoints(payloads, actions, grids, batteries).FirstOrDefault(pointPredicate);
            if (contPoint is not null)
            {
                if (!realTimeDataCenter.TryGetData(stationId, out var data) ||
                    !data.TryGetValue(contPoint.PointId, out var readbackPoint)) 
                {
                    // The snapshot is disposed here because this early return skips the
                    // try/finally below.
                    data?.Dispose();
                    return null;
                }
                try
                {
                    var val = (readbackPoint as RawPointData)!.GetData(out var dataType);
                    // Filters on the runtime type of the boxed value rather than on DataType. A
                    // value of any other type, such as ushort, yields null.
                    if (val is byte or short or int or long or float or double) 
                        result = (double?)Convert.ChangeType(val, typeof(double));
                }
                finally
                {
                    data?.Dispose();
                }
            }
        }

        return result;
    }
}
