/*
 * Pushes the battery settings page to the station. The voltage level and battery type are each
 * encoded and written at once. Twelve threshold points are then encoded into a list and sent in
 * one batch write ordered by address, and two more points are written singly with a readback of
 * each. With isDefault set, the thresholds, the temperature coefficient and the reserved device
 * parameter come from defaults chosen by battery type and default level, while level and type
 * still come from the cells. An encoding failure is logged and that point skipped; the run ends by
 * reading back the points linked to the batched thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValmeTor.Abstractions;
using ValmeTor.DataStorage;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using Microsoft.Extensions.Logging;

namespace ValmeTor.ViewModels;

internal partial class BatterySettingContent5ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
{
    /// <summary>
    /// Each step is awaited before the next, so the device sees level, then type, then the batch,
    /// then the two single points. A cell that double.Parse rejects (null text gives
    /// ArgumentNullException, non-numeric text FormatException, under the current culture) stops
    /// the method part way, and the writes already sent stay in place.
    /// </summary>
    public async Task WriteCore(bool isDefault = false)
    {
        #region 直接修改

        var id = station.Id;
        // Holds the threshold points with their encoded bytes; nothing in it is sent until the
        // batch write further down.
        var toset = new List<(CollectionPoint point, RawPointData value)>();

        #region 电池类型改变

        {
            var point = pointDict["VLEVEL"];
            // ConvertFromValue goes through stationManager with the station id to turn the cell's
            // number into raw bytes; the cell value is used even when isDefault is set.
            var value = (await RawPointDataExtension.ConvertFromValue(stationManager, id, point,
                double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VLEVEL")?.ToString()!)))!;
            // The null-forgiving ! only affects the compiler; a null result still reaches this
            // check, is logged, and the level is then not written.
            if (value is null)
                logger.LogWarning("can not get value to bytes");
            else
                await stationManager.Write(id, point, value.Raw.ToArray());
        }

        var typePoint = pointDict["VTYPE"];
        // default_VLEVEL is read from the cell's Value directly, while the current_ entries go
        // through GetValueFromCellDict.
        var defaultVLevel = cellDict["default_VLEVEL"].Value?.ToString();
        var valueStr = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_VTYPE")?.ToString();
        var targetValue = double.Parse(valueStr!);
        // The default table is selected by the type's zh-Hans display text together with the
        // default level, and every isDefault branch below reads its value from this table, except
        // the reserved parameter.
        var defaultDic = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(targetValue, typePoint, "zh-Hans"), defaultVLevel);
        RawPointData? typeValue;
        // For a lithium type the type register receives 0 instead of the selected code;
        // targetValue itself still drives the defaults above and the reserved-parameter choice
        // below.
        if (PointMapper.CheckIsLithium(targetValue, typePoint))
        {
            typeValue = (await RawPointDataExtension.ConvertFromValue(stationManager, id, typePoint, 0))!;
        }
        else
        {
            typeValue = (await RawPointDataExtension.ConvertFromValue(stationManager, id, typePoint, targetValue))!;
        }

        // As with the level, a failed encoding only logs, and the method carries on to the
        // thresholds with the old type still on the device.
        if (typeValue is null)
            logger.LogWarning("can not get value to bytes");
        else
            await stationManager.Write(id, typePoint, typeValue.Raw.ToArray());


        {
            // Each of the twelve threshold blocks follows this pattern: take the default or the
            // cell value, encode it with the point's data type, control formula and optional
            // bit-array item, then queue it or log and skip it. A key absent from pointDict or
            // defaultDic throws KeyNotFoundException.
            var point2 = pointDict["OVD"];
            var value2 = isDefault
                ? defaultDic["OVD"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVD")?.ToString()!);

            // A BitArrayBox is built only when the point carries a bit array; otherwise null is
            // passed as the bit-array item.
            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["CLV"];
            var value2 = isDefault
                ? defaultDic["CLV"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_CLV")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["OVR"];
            var value2 = isDefault
                ? defaultDic["OVR"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_OVR")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["ECV"];
            var value2 = isDefault
                ? defaultDic["ECV"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_ECV")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["BCV"];
            var value2 = isDefault
                ? defaultDic["BCV"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BCV")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["FCV"];
            var value2 = isDefault
                ? defaultDic["FCV"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_FCV")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["BVR"];
            var value2 = isDefault
                ? defaultDic["BVR"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_BVR")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["LVR"];
            var value2 = isDefault
                ? defaultDic["LVR"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVR")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["UVR"];
            var value2 = isDefault
                ? defaultDic["UVR"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVR")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["UVW"];
            var value2 = isDefault
                ? defaultDic["UVW"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_UVW")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["LVD"];
            var value2 = isDefault
                ? defaultDic["LVD"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_LVD")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        {
            var point2 = pointDict["DLV"];
            var value2 = isDefault
                ? defaultDic["DLV"]
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_DLV")?.ToString()!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
                toset.Add((point2, sucess2));
        }

        // Sorting puts the lowest address first; queued addresses 0x30, 0x10, 0x20 become 0x10,
        // 0x20, 0x30, and WriteSome starts at 0x10 with that point's register type. The query is
        // deferred, so it is run again over the same list at the final readback.
        var orderedTosets = toset.OrderBy(i => i.point.Address);
        // If none of the twelve thresholds encoded, the list is empty and First() throws
        // InvalidOperationException before the remaining points are written or read back.
        await stationManager.WriteSome(id, orderedTosets.First().point.RegisterType, orderedTosets.First().point.Address,
            orderedTosets);

        {
            var point2 = pointDict["tempcmpcoe"];
            var valueStr2 = PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_tempcmpcoe")?.ToString();
            // Here the default is taken through .Value, and valueStr2 is parsed only on the
            // non-default branch, so an empty cell does no harm when isDefault is set.
            var value2 = isDefault ? defaultDic["tempcmpcoe"].Value : double.Parse(valueStr2!);

            var sucess2 = RawPointData.From(point2.DataType, point2.ControlFormula, value2,
                point2.BitArray is not null
                    ? new BitArrayBox(point2.BitArray, point2.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
            {
                // This point goes out on its own, outside the batch, and is read back right after
                // the write.
                await stationManager.Write(id, point2, sucess2.Raw.ToArray());

                // Readback needs the station's five point lists; when TryGetPoints2 returns false
                // the write stands but no readback is done.
                if (pointManager.TryGetPoints2(id,
                        out var all_g,
                        out var all_m,
                        out var all_a,
                        out var all_grid,
                        out var all_battery))
                {
                    await stationManager.ReadbackPoint(id, point2, all_g, all_m, all_a, all_grid, all_battery);
                }
            }
        }

        {
            var point = pointDict["sysdeviceparareservel"];
            // In default mode the value depends on the type: a normal battery gets the disable
            // string, any other type the enable string, each parsed to double.
            var value2 = isDefault
                ? PointMapper.CheckIsNomalBattery(targetValue, typePoint)
                    ? double.Parse(GetSysDeviceParaReservelValueDisable())
                    : double.Parse(GetSysDeviceParaReservelValueEnable())
                : double.Parse(PointsViewModelExtensions.GetValueFromCellDict(cellDict, "current_sysdeviceparareservel")?.ToString()!);

            var sucess2 = RawPointData.From(point.DataType, point.ControlFormula, value2,
                point.BitArray is not null
                    ? new BitArrayBox(point.BitArray, point.BitArrayDescription2).ToItem()
                    : null);

            if (sucess2 is null)
                logger.LogWarning("can not get value to bytes");
            else
            {
                // Written singly and read back like the temperature coefficient, with its own set
                // of out variables.
                await stationManager.Write(id, point, sucess2.Raw.ToArray());

                //readback
                if (pointManager.TryGetPoints2(id,
                        out var all_g2,
                        out var all_m2,
                        out var all_a2,
                        out var all_grid2,
                        out var all_battery2))
                {
                    await stationManager.ReadbackPoint(id, point, all_g2, all_m2, all_a2, all_grid2, all_battery2);
                }
            }
        }


        {
            //readback
            if (pointManager.TryGetPoints2(id,
                    out var all_g3,
                    out var all_m3,
                    out var all_a3,
                    out var all_grid,
                    out var all_battery))
            {
                // The five lists are merged so each linked point can be resolved against every
                // point of the station.
                var allPoints = CollectionPointExtension.ConcatAllPoints(all_g3, all_m3, all_a3, all_grid, all_battery);
                // Flattens the ReadbackPoint lists of all batched thresholds in address order; the
                // cast needs each queued point to be a CollectionPoint2, and any other type throws
                // InvalidCastException.
                using var rewards = (from i in orderedTosets
                    from i1 in ((CollectionPoint2)i.point).ReadbackPoint
                    select i1).GetEnumerator();
                while (rewards.MoveNext())
                {
                    // Readbacks run one at a time and their results are discarded; a point linked
                    // from two thresholds is read twice.
                    _ = await stationManager.ReadbackPoint(id, rewards.Current, allPoints);
                }
            }
        }

        #endregion

        #endregion
    }
}
