/*
 * Pushes the battery settings shown in a grid of cells to a station, taking each value either from
 * its "current_" cell or, when defaults are requested, from a map of defaults for the battery
 * type. The VLEVEL and VTYPE points are converted by the station manager and written one at a time
 * first. Twelve threshold points are then encoded locally and sent together in one WriteSome call,
 * ordered by address. Two more points, tempcmpcoe and sysdeviceparareservel, are written one at a
 * time and read back, and finally every readback point linked to the batched points is read again.
 * Encodings that come back null are logged and skipped rather than ending the sequence.
 */
using Autofac;
using ValmeTor;
using ValmeTor.Abstractions;
using ValmeTor.Internals;
using ValmeTor.Models;
using ValmeTor.ViewModels.Extension;
using ValmeTor.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;

namespace ValmeTor.ViewModels
{
    internal partial class BatterySettingContent6ViewModel : BaseContentViewModel, ISettingContentViewModel, IExportSettingContentViewModel, IImportSettingContentViewModel
    {

        /// <summary>
        /// isDefault only affects the twelve batched thresholds, tempcmpcoe and
        /// sysdeviceparareservel; VLEVEL and VTYPE are always taken from their current cells. A
        /// missing or non-numeric current cell makes double.Parse throw, which ends the method
        /// part-way, after whatever writes have already been awaited.
        /// </summary>
        public async Task WriteCore(bool isDefault = false)
        {
            var stationId = station.Id;
            // Collects the encoded threshold points so they can be written in one batch below; a
            // point whose encoding is null is simply left out of it.
            var batteryValues = new List<(CollectionPoint collectionPoint, RawPointData value)>();

            var batteryLevelPoint = pointDict["VLEVEL"];
            // A missing current_VLEVEL cell yields null here, and double.Parse(null) throws
            // ArgumentNullException before anything is written.
            var batteryLevelRaw = await stationManager.ConvertFromValue(stationId, batteryLevelPoint, double.Parse((cellDict.GetValueFromCellDict("current_VLEVEL")?.ToString()!)));

            // A null conversion skips only this write; the method carries on with the battery
            // type.
            if (batteryLevelRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await stationManager.Write(stationId, batteryLevelPoint, batteryLevelRaw.Raw.ToArray()!);
            }
            batteryLevelPoint = null;

            // Read through the indexer rather than GetValueFromCellDict, so a grid without a
            // default_VLEVEL cell throws KeyNotFoundException here, while a cell whose value is
            // null gives a null string.
            var cmdValue = cellDict["default_VLEVEL"].Value?.ToString();

            var batteryTypePoint = pointDict["VTYPE"];
            // The numeric battery type from the grid is used both to build the default map and,
            // later, to choose the sysdeviceparareservel default.
            var batteryType = double.Parse((cellDict.GetValueFromCellDict("current_VTYPE")?.ToString()!));


            // The default map is built from the battery type currently in the grid, rendered with
            // the "zh-Hans" display text, together with the default VLEVEL text; every isDefault
            // branch below looks up its value here by point name.
            var batteryTypeDefaultMap = PointMapper.GetDefaultValues(PointMapper.BatteryTypeToDisplay(batteryType, batteryTypePoint, "zh-Hans"), cmdValue);

            // VTYPE goes through the station manager's conversion and is written on its own, after
            // VLEVEL and before the batched thresholds.
            var batteryTypeRaw = await stationManager.ConvertFromValue(stationId, batteryTypePoint, batteryType);

            if (batteryTypeRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await stationManager.Write(stationId, batteryTypePoint, batteryTypeRaw.Raw.ToArray()!);
            }

            var overVoltageDisconnectPoint = pointDict["OVD"];

            var overVoltageDisconnectValue = isDefault ? batteryTypeDefaultMap["OVD"] : double.Parse((cellDict.GetValueFromCellDict("current_OVD")?.ToString()!));

            // Unlike VLEVEL and VTYPE, thresholds are encoded locally from the point's data type
            // and control formula; the bit-array item is built only when the point defines a
            // BitArray, otherwise null is passed. The same pattern repeats for every threshold
            // below.
            var overVoltageDisconnectRaw = RawPointData.From(overVoltageDisconnectPoint.DataType, overVoltageDisconnectPoint.ControlFormula, overVoltageDisconnectValue, overVoltageDisconnectPoint.BitArray == null ? null : new BitArrayBox(overVoltageDisconnectPoint.BitArray, overVoltageDisconnectPoint.BitArrayDescription2).ToItem());

            // A null result drops OVD from the batch only; the other thresholds are still queued
            // and written.
            if (overVoltageDisconnectRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                // Queued, not written yet; the write happens in the single WriteSome call after
                // all twelve thresholds.
                batteryValues.Add((overVoltageDisconnectPoint, overVoltageDisconnectRaw));
            }


            var chargeLimitVoltagePoint = pointDict["CLV"];

            var chargeLimitVoltageValue = isDefault ? batteryTypeDefaultMap["CLV"] : double.Parse((cellDict.GetValueFromCellDict("current_CLV")?.ToString()!));

            var chargeLimitVoltageRaw = RawPointData.From(chargeLimitVoltagePoint.DataType, chargeLimitVoltagePoint.ControlFormula, chargeLimitVoltageValue, chargeLimitVoltagePoint.BitArray == null ? null : new BitArrayBox(chargeLimitVoltagePoint.BitArray, chargeLimitVoltagePoint.BitArrayDescription2).ToItem());

            if (chargeLimitVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((chargeLimitVoltagePoint, chargeLimitVoltageRaw));
            }


            var overVoltageReconnectPoint = pointDict["OVR"];

            var overVoltageReconnectValue = isDefault ? batteryTypeDefaultMap["OVR"] : double.Parse((cellDict.GetValueFromCellDict("current_OVR")?.ToString()!));

            var overVoltageReconnectRaw = RawPointData.From(overVoltageReconnectPoint.DataType, overVoltageReconnectPoint.ControlFormula, overVoltageReconnectValue, overVoltageReconnectPoint.BitArray == null ? null : new BitArrayBox(overVoltageReconnectPoint.BitArray, overVoltageReconnectPoint.BitArrayDescription2).ToItem());

            if (overVoltageReconnectRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((overVoltageReconnectPoint, overVoltageReconnectRaw));
            }


            var equalizeChargeVoltagePoint = pointDict["ECV"];

            var equalizeChargeVoltageValue = isDefault ? batteryTypeDefaultMap["ECV"] : double.Parse((cellDict.GetValueFromCellDict("current_ECV")?.ToString()!));

            var equalizeChargeVoltageRaw = RawPointData.From(equalizeChargeVoltagePoint.DataType, equalizeChargeVoltagePoint.ControlFormula, equalizeChargeVoltageValue, equalizeChargeVoltagePoint.BitArray == null ? null : new BitArrayBox(equalizeChargeVoltagePoint.BitArray, equalizeChargeVoltagePoint.BitArrayDescription2).ToItem());

            if (equalizeChargeVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((equalizeChargeVoltagePoint, equalizeChargeVoltageRaw));
            }


            var boostChargeVoltagePoint = pointDict["BCV"];

            var boostChargeVoltageValue = isDefault ? batteryTypeDefaultMap["BCV"] : double.Parse((cellDict.GetValueFromCellDict("current_BCV")?.ToString()!));

            var boostChargeVoltageRaw = RawPointData.From(boostChargeVoltagePoint.DataType, boostChargeVoltagePoint.ControlFormula, boostChargeVoltageValue, boostChargeVoltagePoint.BitArray == null ? null : new BitArrayBox(boostChargeVoltagePoint.BitArray, boostChargeVoltagePoint.BitArrayDescription2).ToItem());

            if (boostChargeVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((boostChargeVoltagePoint, boostChargeVoltageRaw));
            }

            var floatChargeVoltagePoint = pointDict["FCV"];

            var floatChargeVoltageValue = isDefault ? batteryTypeDefaultMap["FCV"] : double.Parse((cellDict.GetValueFromCellDict("current_FCV")?.ToString()!));

            var floatChargeVoltageRaw = RawPointData.From(floatChargeVoltagePoint.DataType, floatChargeVoltagePoint.ControlFormula, floatChargeVoltageValue, floatChargeVoltagePoint.BitArray == null ? null : new BitArrayBox(floatChargeVoltagePoint.BitArray, floatChargeVoltagePoint.BitArrayDescription2).ToItem());

            if (floatChargeVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((floatChargeVoltagePoint, floatChargeVoltageRaw));
            }


            var boostReturnVoltagePoint = pointDict["BVR"];

            var boostReturnVoltageValue = isDefault ? batteryTypeDefaultMap["BVR"] : double.Parse((cellDict.GetValueFromCellDict("current_BVR")?.ToString()!));

            var boostReturnVoltageRaw = RawPointData.From(boostReturnVoltagePoint.DataType, boostReturnVoltagePoint.ControlFormula, boostReturnVoltageValue, boostReturnVoltagePoint.BitArray == null ? null : new BitArrayBox(boostReturnVoltagePoint.BitArray, boostReturnVoltagePoint.BitArrayDescription2).ToItem());

            if (boostReturnVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((boostReturnVoltagePoint, boostReturnVoltageRaw));
            }

            var lowVoltageReconnectPoint = pointDict["LVR"];

            var lowVoltageReconnectValue = isDefault ? batteryTypeDefaultMap["LVR"] : double.Parse((cellDict.GetValueFromCellDict("current_LVR")?.ToString()!));

            var lowVoltageReconnectRaw = RawPointData.From(lowVoltageReconnectPoint.DataType, lowVoltageReconnectPoint.ControlFormula, lowVoltageReconnectValue, lowVoltageReconnectPoint.BitArray == null ? null : new BitArrayBox(lowVoltageReconnectPoint.BitArray, lowVoltageReconnectPoint.BitArrayDescription2).ToItem());

            if (lowVoltageReconnectRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((lowVoltageReconnectPoint, lowVoltageReconnectRaw));
            }

            var underVoltageRecoveryPoint = pointDict["UVR"];

            var underVoltageRecoveryValue = isDefault ? batteryTypeDefaultMap["UVR"] : double.Parse((cellDict.GetValueFromCellDict("current_UVR")?.ToString()!));

            var underVoltageRecoveryRaw = RawPointData.From(underVoltageRecoveryPoint.DataType, underVoltageRecoveryPoint.ControlFormula, underVoltageRecoveryValue, underVoltageRecoveryPoint.BitArray == null ? null : new BitArrayBox(underVoltageRecoveryPoint.BitArray, underVoltageRecoveryPoint.BitArrayDescription2).ToItem());

            if (underVoltageRecoveryRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((underVoltageRecoveryPoint, underVoltageRecoveryRaw));
            }

            var underVoltageWarningPoint = pointDict["UVW"];

            var underVoltageWarningValue = isDefault ? batteryTypeDefaultMap["UVW"] : double.Parse((cellDict.GetValueFromCellDict("current_UVW")?.ToString()!));

            var underVoltageWarningRaw = RawPointData.From(underVoltageWarningPoint.DataType, underVoltageWarningPoint.ControlFormula, underVoltageWarningValue, underVoltageWarningPoint.BitArray == null ? null : new BitArrayBox(underVoltageWarningPoint.BitArray, underVoltageWarningPoint.BitArrayDescription2).ToItem());

            if (underVoltageWarningRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((underVoltageWarningPoint, underVoltageWarningRaw));
            }

            var lowVoltageDisconnectPoint = pointDict["LVD"];

            var lowVoltageDisconnectValue = isDefault ? batteryTypeDefaultMap["LVD"] : double.Parse((cellDict.GetValueFromCellDict("current_LVD")?.ToString()!));

            var lowVoltageDisconnectRaw = RawPointData.From(lowVoltageDisconnectPoint.DataType, lowVoltageDisconnectPoint.ControlFormula, lowVoltageDisconnectValue, lowVoltageDisconnectPoint.BitArray == null ? null : new BitArrayBox(lowVoltageDisconnectPoint.BitArray, lowVoltageDisconnectPoint.BitArrayDescription2).ToItem());

            if (lowVoltageDisconnectRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((lowVoltageDisconnectPoint, lowVoltageDisconnectRaw));
            }

            var dischargingLimitVoltagePoint = pointDict["DLV"];

            var dischargingLimitVoltageValue = isDefault ? batteryTypeDefaultMap["DLV"] : double.Parse((cellDict.GetValueFromCellDict("current_DLV")?.ToString()!));

            var dischargingLimitVoltageRaw = RawPointData.From(dischargingLimitVoltagePoint.DataType, dischargingLimitVoltagePoint.ControlFormula, dischargingLimitVoltageValue, dischargingLimitVoltagePoint.BitArray == null ? null : new BitArrayBox(dischargingLimitVoltagePoint.BitArray, dischargingLimitVoltagePoint.BitArrayDescription2).ToItem());

            if (dischargingLimitVoltageRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                batteryValues.Add((dischargingLimitVoltagePoint, dischargingLimitVoltageRaw));
            }

            // OrderBy is deferred, so this sequence is sorted again each time it is enumerated:
            // twice by First, inside WriteSome, and in the final readback loop. For example,
            // queued addresses 12, 10 and 11 give a batch that starts at address 10 and carries
            // values for 10, 11 and 12 in that order.
            var orderValues = batteryValues.OrderBy(i => i.collectionPoint.Address);
            // The register type and start address come from the lowest-addressed queued point. If
            // every threshold encoding was null, the list is empty and First throws
            // InvalidOperationException, so the later writes and readbacks never run.
            await stationManager.WriteSome(stationId, orderValues.First().collectionPoint.RegisterType, orderValues.First().collectionPoint.Address, orderValues);


            var tmpCmpPoint = pointDict["tempcmpcoe"];
            var tmpCmptValue = cellDict.GetValueFromCellDict("current_tempcmpcoe")?.ToString();

            // In default mode the map entry is unwrapped with .Value, which throws if the map
            // holds no value for tempcmpcoe; otherwise the current cell text is parsed.
            var tmpCmpRaw = RawPointData.From(tmpCmpPoint.DataType, tmpCmpPoint.ControlFormula, isDefault ? batteryTypeDefaultMap["tempcmpcoe"]!.Value : double.Parse(tmpCmptValue!), tmpCmpPoint.BitArray == null ? null : new BitArrayBox(tmpCmpPoint.BitArray, tmpCmpPoint.BitArrayDescription2).ToItem());

            if (tmpCmpRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                // This point is written on its own after the batch, and read back only if the
                // point manager can supply all five point groups for the station.
                await stationManager.Write(stationId, tmpCmpPoint, tmpCmpRaw.Raw.ToArray()!);

                // If TryGetPoints2 fails, the readback is skipped without a log entry; the write
                // above has already been sent.
                if (pointManager.TryGetPoints2(stationId, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                {
                    await stationManager.ReadbackPoint(stationId, tmpCmpPoint, generalPoints, playloadPoints, actionPoints, gridPoints, batteryPoints);
                }
            }



            var sysdeviceparareservelPoint = pointDict["sysdeviceparareservel"];

            // Nested choice: with isDefault, CheckIsNomalBattery returning true selects the text
            // from GetSysDeviceParaReservelValueDisable and false selects
            // GetSysDeviceParaReservelValueEnable, each parsed to a double; without isDefault the
            // current cell is parsed.
            var sysdeviceparareservelValue = isDefault ? PointMapper.CheckIsNomalBattery(batteryType, batteryTypePoint) ? double.Parse(GetSysDeviceParaReservelValueDisable()) : double.Parse(GetSysDeviceParaReservelValueEnable()) : double.Parse((cellDict.GetValueFromCellDict("current_sysdeviceparareservel")?.ToString()!));

            var sysdeviceparareservelRaw = RawPointData.From(sysdeviceparareservelPoint.DataType, sysdeviceparareservelPoint.ControlFormula, sysdeviceparareservelValue, sysdeviceparareservelPoint.BitArray == null ? null : new BitArrayBox(sysdeviceparareservelPoint.BitArray, sysdeviceparareservelPoint.BitArrayDescription2).ToItem());

            if (sysdeviceparareservelRaw is null)
            {
                logger.LogWarning("can not get value to bytes");
            }
            else
            {
                await stationManager.Write(stationId, sysdeviceparareservelPoint, sysdeviceparareservelRaw.Raw.ToArray()!);

                if (pointManager.TryGetPoints2(stationId, out var generalPoints, out var playloadPoints, out var actionPoints, out var gridPoints, out var batteryPoints))
                {
                    await stationManager.ReadbackPoint(stationId, sysdeviceparareservelPoint, generalPoints, playloadPoints, actionPoints, gridPoints, batteryPoints);
                }
            }

            // The five groups are merged into one collection so that each readback below can be
            // resolved against every known point.
            if (pointManager.TryGetPoints2(stationId, out var allGeneralPoints, out var allPlayloadPoints, out var allActionPoints, out var allGridPoints, out var allBatteryPoints))
            {
                var pointDictValues = CollectionPointExtension.ConcatAllPoints(allGeneralPoints, allPlayloadPoints, allActionPoints, allGridPoints, allBatteryPoints);

                // Each batched point is cast to CollectionPoint2, which throws
                // InvalidCastException for any other type, and its ReadbackPoint entries are
                // flattened; they are read one after another and the results are discarded.
                foreach (var pointWithAddr in orderValues.SelectMany(i => ((CollectionPoint2)i.collectionPoint).ReadbackPoint))
                {
                    _ = await stationManager.ReadbackPoint(stationId, pointWithAddr, pointDictValues);
                }
            }

        }
    }
}
