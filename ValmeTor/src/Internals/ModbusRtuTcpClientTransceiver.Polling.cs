/*
 * Polls every device of the station in one guarded pass and posts the results to rtDataFlow for
 * real-time use and to dbDataFlow for storage. The pass first publishes configured input values,
 * then reads each device's equipmentStatus point to learn which communication ids are online, then
 * reads all other readable points only for those ids. The list commNormal carries state between
 * phases: the status phase fills it, the regular phase joins on it, and the closing step deletes
 * monitors and real-time data for every device left out of it. Reads go through
 * PollHelper.MergePoints, CheckAvailable and ReadPointsAsync wrapped in MethodExtensions.DoTimes,
 * and each device's failures are gathered into one warning.
 */
using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Utils;
using ValmeTor.Models;
using ValmeTor.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValmeTor.Internals
{
    internal partial class ModbusRtuTcpClientTransceiver : DataTransceiver
    {
        /// <summary>
        /// Completes when the pass ends or is skipped as busy and returns no data; every result
        /// leaves through rtDataFlow, dbDataFlow or realTimeDataCenter. Errors of single reads are
        /// caught and logged per device, but an exception from GetStationByDT, TryGetPoints2 or the
        /// closing deletions leaves the method and reaches the caller, after the finally block has
        /// cleared pollState.
        /// </summary>
        private async Task PollingCore()
        {
            // Only one poll pass runs at a time: the exchange sets the flag to 1 and returns the
            // old value, so a pass that starts while another is running sees 1, logs busy and
            // returns without touching any device. The finally block below resets the flag, so a
            // pass that throws does not block later passes.
            if (Interlocked.Exchange(ref pollState, 1) == 0) // 忙碌
            {
                // No catch belongs to this try, so an exception thrown anywhere between here and
                // the deletion loop skips all remaining phases; for example a failure while
                // loading the station means nothing at all is published in this pass.
                try
                {
                    // The station's monitors are looked up with the transceiver's own id member;
                    // the loop variables named id below are separate locals declared inside each
                    // loop body and hold each monitor's device id instead.
                    var res = await dTSettingManager.GetStationByDT(id);
                    // Item3 selects the monitors that take part in polling; Item1 is the device id
                    // used for points and data packs, and Item2 is the communication id sent on
                    // the wire and used for the online check. commMonitors is a deferred query, so
                    // each of the four loops below re-runs the Where over the same list.
                    var commMonitors = res.Where(i => i.Item3);
                    // Holds communication ids (Item2), not device ids, and may hold the same id
                    // many times, because an id is added for every online status value and for
                    // every device without a status point; every reader applies Distinct first.
                    var commNormal = new List<int>();
                    // Set only by the pause check at the top of each device in the status phase;
                    // the closing removal step reads it to decide whether any device may be
                    // deleted in this pass.
                    var statusPaused = false;

                    #region poll input points

                    // The input phase has no pause check and never touches the client, so
                    // configured values are still published while polling is paused and no device
                    // is read here.
                    foreach (var monitor in commMonitors)
                    {
                        // Item1 keys the points and packs; the communication id is not needed
                        // because nothing is sent on the wire in this phase.
                        var id = monitor.Item1;

                        // Of the five collections only generals is used here; when the lookup
                        // fails the device is skipped in this phase only, since the later phases
                        // repeat the lookup themselves and log their own messages.
                        if (pointManager.TryGetPoints2(id, out var generals, out var playloads, out var actions, out var grids, out var battarys))
                        {
                            // Phase one: manually entered (Input) values are published on every
                            // pass whatever the device's connection state, because they come from
                            // configuration and not from the wire.
                            var inputs = generals.Where(i => i.ArgsType == ArgsType.Input);
                            // One pack per device per pass, keyed by the device id; it is posted
                            // even when the device has no Input points, and then carries no
                            // entries.
                            var dbInputData = new RawDataPack(id);
                            // The point id is the key, so two Input points sharing an id leave
                            // only the later one's value in the pack.
                            foreach (var input in inputs)
                            {
                                // The value carries ArgsValueZHCH and ArgsValueEN exactly as
                                // configured; nothing is read from the device or converted here.
                                var value = new ValueWithTranslation { ZH = input.ArgsValueZHCH, EN = input.ArgsValueEN };
                                // Only the value argument is filled; the other three arguments are
                                // passed as null.
                                var rawData = RawPointData.From(DataType.DT_录入型, null, value, null, null);
                                // RawPointData.From may give null; such a point is left out of the
                                // pack rather than posted with an empty value.
                                if (rawData != null)
                                {
                                    // db data 作为基本数据包，不做 NONE 包替换
                                    // db data 不会采集到 NONE 包，需设备通信恢复后，生成
                                    dbInputData.AddOrUpdate(input.PointId, rawData, (_1, _2) => rawData); //替换
                                }
                            }

                            // Entry values go only to the real-time flow; they are not posted to
                            // storage here.
                            rtDataFlow.Post(dbInputData);
                        }
                        else
                        {
                            // 隔离通信点设备，不再执行采集
                            logger.LogWarning("{host}: Not found points,pass polling.", host);
                        }
                    }

                    #endregion

                    #region poll status points

                    // The status phase walks the same monitors again in the same order; it is the
                    // only phase that adds to commNormal and the only one that sets statusPaused.
                    foreach (var monitor in commMonitors)
                    {
                        // Device id for point lookup and for both kinds of pack.
                        var id = monitor.Item1;
                        // Communication id: passed to ReadPointsAsync, recorded in commNormal, and
                        // shown in this device's warning.
                        var commId = monitor.Item2;

                        // Pause is checked before each device, each register type and each merged
                        // read; a break at any level only ends that level's loop, so the outer
                        // loops check again.
                        if (await WaitPollPauseSubmitState())
                        {
                            // Recorded so the removal step skips deletions; devices not reached in
                            // this phase would otherwise be missing from commNormal and be
                            // deleted.
                            statusPaused = true;
                            // Ends the status phase for all remaining devices; the regular phase
                            // still runs for the ids already in commNormal.
                            break;
                        }

                        // Only generals and grids take part in device reads; the other collections
                        // are thrown away with discards.
                        if (pointManager.TryGetPoints2(id, out var generals, out _, out _, out var grids, out _))
                        {
                            // Times the device's whole status phase, including retries and pause
                            // waits; the elapsed time is logged only when the storage pack is
                            // posted.
                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            // Collects every status value and fallback of this device across all
                            // register types and goes to storage once at the end, while the
                            // per-read packs go to the real-time flow as they are made.
                            var dbData = new RawDataPack(id);
                            // Per-device error list; each failed merged read adds one wrapped
                            // exception, and the device's catch-all below adds any other error.
                            var ras = new List<Exception>();

                            // The status phase reads only the point with id "equipmentStatus",
                            // taken from readable non-Info general points plus readable grid
                            // points. The regular phase below uses the same filter with the
                            // opposite id test, so each point is read in exactly one of the two
                            // phases.
                            var mgReqs = generals.Where(i => i.ArgsType == ArgsType.Normal)
                                .Cast<CollectionPoint>()
                                .Where(i => i.RWRole == RWRole.Read)  // 只进行读取 ， 忽略 Readonly and Readwrite
                                .Where(i => i.Type != PointType.Info)
                                .Concat(grids.Cast<CollectionPoint>().Where(i => i.RWRole == RWRole.Read))
                                .Where(i => i.PointId == "equipmentStatus");

                            // MergePoints groups the points by register type, and within each type
                            // into runs that can each be read with one request. Every run's first
                            // entry gives the start address used in the logs, and the points under
                            // each entry become no-data values if the read fails.
                            var dict = PollHelper.MergePoints(mgReqs);

                            // Scoped to one device, so after an error here the timing, storage
                            // post and warning below still run for this device.
                            try
                            {
                                // An empty dict means the device has no readable status point.
                                if (dict.Any())
                                {
                                    #region log output

                                    // Builds one information entry per device with a line per
                                    // register type giving how many merged reads it needs; for
                                    // example two holding register runs and one coil run give two
                                    // lines with counts 2 and 1.
                                    var strp = new StringBuilder($"{host}: Poll status merge packages");
                                    foreach (var v in dict)
                                    {
                                        strp.AppendLine();
                                        strp.AppendFormat("type = {0} , count = {1}", v.Key, v.Value.Count);
                                    }
                                    // Written on every pass for every device that has a status
                                    // point to read.
                                    logger.LogInformation(strp.ToString());

                                    #endregion

                                    // Register types are handled one after another in the
                                    // dictionary's order; a key that matches none of the four
                                    // branches below is passed over with no read and no log.
                                    foreach (var p in dict)
                                    {
                                        // A true result ends all remaining register types of this
                                        // device; the device-level check then decides whether the
                                        // next device is read.
                                        if (await WaitPollPauseSubmitState())
                                            break;

                                        // Coil runs fall back to a plain no-data value on failure,
                                        // with no bit layout kept.
                                        if (p.Key == RegisterType.Coil)
                                        {
                                            // In the DiscreteInput branch one pack is shared by
                                            // every merged read of that type and posted after each
                                            // read, so later posts also carry the values of
                                            // earlier reads. The other register types build a new
                                            // pack for each read.
                                            var packData = new RawDataPack(id);

                                            // Each pm is one merged read: the Item1 of its first
                                            // element is the start address, each element's Item2
                                            // holds the points it covers, and pm.Count is what the
                                            // logs report as the point count.
                                            foreach (var pm in p.Value)
                                            {
                                                // Stopping here skips this type's remaining runs,
                                                // but packData keeps what it holds and was already
                                                // posted after the last finished run.
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // Each merged read has its own try, so a failing run
                                                // marks only its own points and the loop moves on to
                                                // the next run.
                                                try
                                                {
                                                    // A disconnected client is raised as an error so the
                                                    // catch turns this read's points into no-data values
                                                    // instead of skipping them.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // Each read is tried up to 3 times, with each failed
                                                    // try logged at debug level. The last argument lets
                                                    // DoTimes stop early once a pause or submit state is
                                                    // set.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host}: Poll status {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    // Each pair in dataBytes has the point id in Item1
                                                    // and the point's value in Item2, as the two
                                                    // AddOrUpdate calls below use them.
                                                    foreach (var value in dataBytes)
                                                    {
                                                        // A device counts as online if any single status
                                                        // value it returns reports online. One such value is
                                                        // enough to put its communication id into
                                                        // commNormal.
                                                        if (value.Item2.CheckStatusPointIsOnline())
                                                            commNormal.Add(commId);

                                                        // Keyed by point id, so a point reached by more than
                                                        // one run in this phase keeps the last value.
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host}: Poll status {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // A failed read marks every point in the merged run
                                                    // as no-data in both packs, so consumers see that
                                                    // the values are missing instead of keeping stale
                                                    // ones.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        // dbData gets the fallback as well, so a failed run
                                                        // still appears in storage whenever the pack ends up
                                                        // with more than one key.
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！  
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.Input)
                                        {
                                            // Unlike the Coil branch, each merged read below gets
                                            // a fresh pack, so each post carries only that read's
                                            // points.
                                            foreach (var pm in p.Value)
                                            {
                                                // A pause here ends the remaining runs of this type;
                                                // runs not yet started post nothing.
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // Created before the try so the finally block can
                                                // post it whether the read succeeds, fails, or
                                                // leaves the loop through the break in the catch.
                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    // The connection is checked once per run, outside
                                                    // DoTimes, so a dropped client fails the run at once
                                                    // without using any of the three tries.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // The lambda captures client, commId, p.Key and pm,
                                                    // so every retry repeats the identical read on the
                                                    // same client.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host}: Poll status {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    // Points covered by the run but absent from
                                                    // dataBytes are left untouched in both packs; only
                                                    // returned pairs are written.
                                                    foreach (var value in dataBytes)
                                                    {
                                                        if (value.Item2.CheckStatusPointIsOnline())
                                                            commNormal.Add(commId);

                                                        // dbData spans all register types, so by the time
                                                        // the register branches run it already holds the
                                                        // Coil and Input values of this device.
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host}: Poll status {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Input points fall back to plain no-data even when
                                                    // configured as DT_多位; only the two register
                                                    // branches keep bit layouts.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.HoldingRegister)
                                        {
                                            // Same flow as the Input branch, but the fallback
                                            // below keeps the bit layout of DT_多位 points.
                                            foreach (var pm in p.Value)
                                            {
                                                // Checked before each run as in the other branches;
                                                // a true result stops this type's remaining runs.
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // Fresh for each run and posted in the finally block
                                                // even when the run fails, then carrying the
                                                // fallback values.
                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    // A failed connection check throws before DoTimes
                                                    // makes any try, and the catch then fills both packs
                                                    // with fallbacks for this run.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // The log templates in the two register branches put
                                                    // a space before the colon after host, unlike the
                                                    // Coil and Input branches, so log searches must
                                                    // allow both forms.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host} : Poll status {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    // Each returned pair lands in both packs; with N
                                                    // pairs returned, the per-run pack holds N entries
                                                    // and dbData gains up to N new keys.
                                                    foreach (var value in dataBytes)
                                                    {
                                                        if (value.Item2.CheckStatusPointIsOnline())
                                                            commNormal.Add(commId);

                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host} : Poll status {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Points are gathered from every element of the run
                                                    // through SelectMany, so a run of three elements
                                                    // with two points each yields six fallbacks.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        // Left unassigned here because both branches below
                                                        // assign it.
                                                        RawPointData _rawData;
                                                        // For multi-bit points the fallback keeps the bit
                                                        // layout and descriptions from configuration with no
                                                        // read value, and not a plain no-data value, so the
                                                        // bit display stays intact. A point with no BitArray
                                                        // gets a null bit item.
                                                        if (point.DataType == DataType.DT_多位)
                                                        {
                                                            // 根据拉取失败的多位状态点， 构建默认值
                                                            var bitArrayBox = point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null;
                                                            // The value argument stays null and only the bit
                                                            // item is filled; with no BitArray the call receives
                                                            // null for it, giving a DT_多位 value with no bits.
                                                            _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayBox?.ToItem(), null);
                                                        }
                                                        else
                                                        {
                                                            // Any other data type falls back to DT_NONE, as in
                                                            // the Coil and Input branches.
                                                            _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        }

                                                        // Storage also receives the bit-layout fallback, so
                                                        // stored multi-bit points keep their descriptions
                                                        // after a failed read.
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //添加 or 替换
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！ 
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.InputRegister)
                                        {
                                            // Handled exactly like HoldingRegister, including the
                                            // bit-layout fallback and a fresh pack per run.
                                            foreach (var pm in p.Value)
                                            {
                                                // Stops only the InputRegister runs; the loop over
                                                // register types then checks the pause state again.
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // Carries the same device id as dbData, so consumers
                                                // can tie both packs to one device.
                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    // The client is fetched again for each run rather
                                                    // than once per device.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // The stop predicate reads pollPauseSubmitState
                                                    // directly, while the loop checks await
                                                    // WaitPollPauseSubmitState; any non-default value
                                                    // stops the retries.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host} : Poll status {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    // A read that returns no pairs leaves both packs
                                                    // unchanged for this run, and the empty per-run pack
                                                    // is still posted by the finally block.
                                                    foreach (var value in dataBytes)
                                                    {
                                                        if (value.Item2.CheckStatusPointIsOnline())
                                                            commNormal.Add(commId);

                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host} : Poll status {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Fallbacks are chosen per point from its configured
                                                    // data type, so one failed run can mix DT_多位 and
                                                    // DT_NONE values.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        RawPointData _rawData;
                                                        // The test is on the configured type, not on
                                                        // anything read, since the read failed.
                                                        if (point.DataType == DataType.DT_多位)
                                                        {
                                                            // 根据拉取失败的多位状态点， 构建默认值
                                                            var bitArrayBox = point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null;
                                                            // The box pairs BitArray with BitArrayDescription2
                                                            // and its item goes in as the fourth argument; the
                                                            // null-conditional call keeps a missing BitArray
                                                            // from throwing here.
                                                            _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayBox?.ToItem(), null);
                                                        }
                                                        else
                                                        {
                                                            _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        }

                                                        // Replaces any value an earlier run of this phase
                                                        // stored under the same point id.
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！ 
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A device with no status point is treated as online so its
                                    // regular points are still polled in the next phase, and it is
                                    // kept out of the removal step at the end of the pass.
                                    commNormal.Add(commId);
                                    // Logged at debug, not warning, and the device still goes on
                                    // to the regular phase because of the add above.
                                    logger.LogDebug("{host}: {unitid} Not found status points.", host, commId);

                                    // This pack is built here but is not posted to either flow.
                                    var statusData = new RawDataPack(id);
                                    var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                    // Keyed by the literal "equipmentStatus", the same id the
                                    // status filter selects on.
                                    statusData.AddOrUpdate("equipmentStatus", _rawData, (_1, _2) => _rawData);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors that escape the per-read handlers, such as from logging
                                // or dictionary access, are collected here so that one device
                                // failing does not stop the loop over the other devices.
                                ras.Add(ex);
                            }

                            // Stopped before the storage check, so the logged time covers the
                            // reads and fallbacks but not the post or the warning.
                            stopwatch.Stop();

                            // The storage pack is posted only when it holds more than one key;
                            // with a single status point read, a pack with one entry is not
                            // stored.
                            if (dbData.Keys.Count > 1)
                            {
                                // Timing is logged only alongside a storage post; a device whose
                                // pack holds one key or none gets no timing line.
                                logger.LogInformation("{host}: Poll status take time {sp}", host, stopwatch.Elapsed);
                                // dbDataFlow receives at most one status pack per device per pass.
                                dbDataFlow.Post(dbData);
                            }

                            #region log output

                            // Errors are reported after storage, so a failed device still has its
                            // fallbacks stored when dbData holds more than one key.
                            if (ras.Count > 0)
                            {
                                var err = new StringBuilder();
                                foreach (var item in ras)
                                {
                                    // Only each exception's message is written, not the inner
                                    // exception or stack; the wrapped messages already name
                                    // register type, start address and count.
                                    err.AppendLine(item.Message);
                                }
                                // All read failures for one device are written as a single
                                // warning, one message line per failure.
                                logger.LogWarning("{host}: Some errors happens in status poll. Poll Id:{commId} failed!{nl}{detials}", host, commId, Environment.NewLine, err);
                            }

                            #endregion
                        }
                        else
                        {
                            // Missing points are logged at trace here, while the input and regular
                            // phases warn; the device is not added to commNormal, so it is deleted
                            // at the end of the pass unless statusPaused is set.
                            logger.LogTrace("{host}: Not found status points,pass polling.", host);
                        }
                    }

                    #endregion

                    #region poll modbus

                    // Only devices whose communication id was marked online during the status
                    // phase get their regular points polled. Distinct matters because every online
                    // status value adds the id again; without it the join would repeat a device
                    // once per online status value and poll it several times.
                    var onlineMonitors = commMonitors.Join(commNormal.Distinct(), outer => outer.Item2, inner => inner, (outer, _) => outer);
                    // Join keeps commMonitors' order and yields each monitor whose Item2 is in the
                    // distinct set; for example commNormal [3, 3, 5] becomes [3, 5], so monitors
                    // with communication ids 3, 4 and 5 lead to polling 3 and 5 only.
                    foreach (var monitor in onlineMonitors)
                    {
                        var id = monitor.Item1;
                        // The same communication id that matched in the join; it addresses the
                        // reads and labels this device's warning.
                        var commId = monitor.Item2;

                        // A pause here ends the whole regular phase without setting statusPaused,
                        // so the removal step still runs for devices missing from commNormal.
                        if (await WaitPollPauseSubmitState())
                            break;

                        // Looked up again rather than reused from the status phase, so a device
                        // whose points are gone by now is skipped with a warning.
                        if (pointManager.TryGetPoints2(id, out var generals, out _, out _, out var grids, out _))
                        {
                            // Times this device's regular reads; logged only when the storage pack
                            // is posted.
                            var stopwatch = new Stopwatch();
                            stopwatch.Start();
                            // A separate storage pack from the status phase, so one device can
                            // produce two storage posts per pass, one per phase.
                            var dbData = new RawDataPack(id);
                            // A fresh error list, so the regular-phase warning lists only this
                            // phase's failures.
                            var ras = new List<Exception>();

                            #region merge points

                            // Phase three reads every readable non-Info point except the status
                            // point, for online devices only. It uses the same per-register-type
                            // handling as the status phase but does not change commNormal.
                            var mgReqs = generals.Where(i => i.ArgsType == ArgsType.Normal)
                                .Cast<CollectionPoint>()
                                .Where(i => i.RWRole == RWRole.Read)  // 只进行读取 ， 忽略 Readonly and Readwrite
                                .Where(i => i.Type != PointType.Info)
                                .Concat(grids.Cast<CollectionPoint>().Where(i => i.RWRole == RWRole.Read))
                                .Where(i => i.PointId != "equipmentStatus");

                            #endregion

                            // Same merge helper as the status phase; the resulting runs cover only
                            // non-status points.
                            var dict = PollHelper.MergePoints(mgReqs);

                            // Scoped per device like the status phase's try; an error outside the
                            // per-run handlers stops this device's remaining types and goes into
                            // ras.
                            try
                            {
                                // No else here: a device with nothing else to read posts nothing,
                                // logs nothing, and keeps its place in commNormal.
                                if (dict.Any())
                                {
                                    #region log output

                                    // Same per-type summary as the status phase, with a different
                                    // lead text so the two phases can be told apart in logs.
                                    var strp = new StringBuilder($"{host}: Poll merge packages");
                                    foreach (var v in dict)
                                    {
                                        strp.AppendLine();
                                        strp.AppendFormat("type = {0} , count = {1}", v.Key, v.Value.Count);
                                    }
                                    logger.LogInformation(strp.ToString());

                                    #endregion

                                    // The four branches below match the status phase but never
                                    // call CheckStatusPointIsOnline, so regular values never
                                    // change which devices count as online.
                                    foreach (var p in dict)
                                    {
                                        // A pause stops the remaining register types of this
                                        // device; the device loop checks again before the next
                                        // one.
                                        if (await WaitPollPauseSubmitState())
                                            break;

                                        // Coil runs share one pack for the whole type, posted
                                        // after every run as in the status phase.
                                        if (p.Key == RegisterType.Coil)
                                        {
                                            // Created outside the run loop, so the finally block
                                            // reposts the growing pack after each run; with three
                                            // runs, the third post carries all three runs' points.
                                            var packData = new RawDataPack(id);

                                            foreach (var pm in p.Value)
                                            {
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // Per-run try: a failure is wrapped with the run's
                                                // type, start address and count, and the loop
                                                // continues.
                                                try
                                                {
                                                    // While the client stays down, every remaining run
                                                    // of the device fails at once here, each adding its
                                                    // own error line.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // Uses the same stop predicate as the status phase,
                                                    // so a pause or submit state also cuts a retry
                                                    // series short here.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host}: Poll {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    // Unlike the status phase, values are stored without
                                                    // any online check.
                                                    foreach (var value in dataBytes)
                                                    {
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host}: Poll {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Failed reads here are marked as no-data the same
                                                    // way as in the status phase; multi-bit points in
                                                    // the holding and input register branches keep their
                                                    // configured bit layout.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        // Coil points always fall back to DT_NONE, whatever
                                                        // their configured data type.
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！ 
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.Input)
                                        {
                                            // One pack per run, posted in the finally block.
                                            foreach (var pm in p.Value)
                                            {
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                // A run that fails posts only its fallbacks; a run
                                                // that succeeds posts only the values it read.
                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    // The catch below records the resource message as
                                                    // the inner exception of this run's error.
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // The retry log at debug level carries the try
                                                    // number t, so a run that fails twice and then
                                                    // succeeds leaves two debug lines and no warning.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host}: Poll {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    foreach (var value in dataBytes)
                                                    {
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host}: Poll {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Input points get the plain fallback, as in the
                                                    // status phase's Input branch.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.HoldingRegister)
                                        {
                                            // HoldingRegister runs in the regular phase keep
                                            // configured bit layouts on failure, as in the status
                                            // phase.
                                            foreach (var pm in p.Value)
                                            {
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // If DoTimes throws, dataBytes is never assigned and
                                                    // control goes to the catch below.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host} : Poll {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    foreach (var value in dataBytes)
                                                    {
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host} : Poll {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // Each point of the failed run is handled on its own
                                                    // and keyed by PointId.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        RawPointData _rawData;
                                                        // Multi-bit points are recognised from
                                                        // configuration, so the fallback's shape is known
                                                        // even though nothing was read.
                                                        if (point.DataType == DataType.DT_多位)
                                                        {
                                                            // 根据拉取失败的多位状态点， 构建默认值
                                                            var bitArrayBox = point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null;
                                                            // The bit item comes from configuration alone; the
                                                            // value argument stays null.
                                                            _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayBox?.ToItem(), null);
                                                        }
                                                        else
                                                        {
                                                            _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        }

                                                        // Replaces any earlier entry for the same point in
                                                        // this device's regular-phase storage pack.
                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //添加 or 替换
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！ 
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                        else if (p.Key == RegisterType.InputRegister)
                                        {
                                            // Same rules as the HoldingRegister branch of this
                                            // phase.
                                            foreach (var pm in p.Value)
                                            {
                                                if (await WaitPollPauseSubmitState())
                                                    break;

                                                var packData = new RawDataPack(id);

                                                try
                                                {
                                                    if (!CheckAvailable(out var client))
                                                        throw new Exception(ValmeTor.Resources.Language.Resources.Err_Tcp_Client_Not_Connected);

                                                    // The 3 here is the same try limit used by every
                                                    // read in this method, so changing retry behaviour
                                                    // means changing all eight DoTimes calls.
                                                    var dataBytes = await MethodExtensions.DoTimes(() => ReadPointsAsync(client, commId, p.Key, pm), 3,
                                                        (ex, t) => logger.LogDebug(ex, "{host} : Poll {type} start at address {address} with {count} points failed! Times:{times}", host, p.Key, pm[0].Item1, pm.Count, t),
                                                        () => pollPauseSubmitState != default);

                                                    foreach (var value in dataBytes)
                                                    {
                                                        dbData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2);
                                                        packData.AddOrUpdate(value.Item1, value.Item2, (_1, _2) => value.Item2); //替换 ！
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // 作为最外层异常，记录
                                                    ras.Add(new Exception($"{host} : Poll {p.Key} start at address {pm[0].Item1} with {pm.Count} points failed!", ex));

                                                    // This loop also runs when the tries ended on the
                                                    // stop predicate, so points skipped because of a
                                                    // pause are marked as no-data too before the break
                                                    // test.
                                                    foreach (var point in pm.SelectMany(i => i.Item2))
                                                    {
                                                        RawPointData _rawData;
                                                        if (point.DataType == DataType.DT_多位)
                                                        {
                                                            // 根据拉取失败的多位状态点， 构建默认值
                                                            var bitArrayBox = point.BitArray != null ? new BitArrayBox(point.BitArray, point.BitArrayDescription2) : null;
                                                            _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayBox?.ToItem(), null);
                                                        }
                                                        else
                                                        {
                                                            _rawData = RawPointData.From(DataType.DT_NONE, null, null, null, null); //all with no data 
                                                        }

                                                        dbData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData);
                                                        packData.AddOrUpdate(point.PointId, _rawData, (_1, _2) => _rawData); //替换 ！ 
                                                    }

                                                    // 熔断 ! 
                                                    if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                        break;
                                                }
                                                finally
                                                {
                                                    // 修改为顺序传输
                                                    rtDataFlow.Post(packData);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Adds the raw exception, not a wrapped one, so its message
                                // appears in the warning without the host or run prefix.
                                ras.Add(ex);
                            }

                            stopwatch.Stop();

                            // The same storage rule applies as in the status phase: the pack must
                            // hold more than one point to be posted.
                            if (dbData.Keys.Count > 1)
                            {
                                // Logged only when stored; a device with a single regular point
                                // read gives no timing line.
                                logger.LogInformation("{host}: Poll take time {sp}", host, stopwatch.Elapsed);
                                // Holds regular points only; status values were posted in their
                                // own pack.
                                dbDataFlow.Post(dbData);
                            }

                            #region log output

                            if (ras.Count > 0)
                            {
                                var err = new StringBuilder();
                                foreach (var item in ras)
                                {
                                    err.AppendLine(item.Message);
                                }
                                // Same shape as the status-phase warning with a different lead
                                // text; commId identifies the device.
                                logger.LogWarning("{host}: Some errors happens in poll. Poll Id:{commId} failed!{nl}{detials}", host, commId, Environment.NewLine, err);
                            }

                            #endregion
                        }
                        else
                        {
                            // 隔离通信点设备，不再执行采集
                            logger.LogWarning("{host}: Not found points,pass polling.", host);
                        }
                    }

                    #endregion

                    //!!!!! 临时解决方案 !!!!!!
                    //将洗掉的点位进行隔离
                    var unConfigCommunicationIds = commMonitors.Where(_ => !statusPaused).ExceptBy(commNormal.Distinct(), i => i.Item2);
                    // Any device whose communication id never reached commNormal in this pass has
                    // its monitors and real-time data removed. That covers devices whose status
                    // reads failed and devices whose status never reported online; when the status
                    // phase ended on a pause break, nothing is removed in this pass.
                    foreach (var monitor in unConfigCommunicationIds)
                    {
                        // comId holds Item1, the device id used for points and packs, and that is
                        // what both deletion calls receive.
                        var comId = monitor.Item1;
                        // Deletions are awaited one after another; an exception here ends the
                        // pass, and the devices after it in the sequence stay in place until a
                        // later pass.
                        await realTimeDataCenter.DeleteMonitors(comId);
                        // Runs only after the monitor deletion for the same device has completed.
                        await realTimeDataCenter.DeleteStationRtData(comId);
                    }
                }
                finally
                {
                    // Resetting the flag here, and not after each phase, keeps the whole
                    // three-phase pass under one busy marker; moving it earlier would let a timer
                    // tick start a second pass that shares the same client.
                    pollState = default;
                }
            }
            else
            {
                // A skipped tick is only logged; nothing here queues it, so the next poll happens
                // on the next call to this method.
                logger.LogTrace("{host}: Data acquisition is busy.", host);
            }
        }
    }
}
