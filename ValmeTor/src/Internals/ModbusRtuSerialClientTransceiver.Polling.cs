/*
 * Runs one polling pass over the owned stations of a Modbus RTU serial channel, in four steps that
 * must run in order. Input-type points are first posted to the real-time flow from their
 * configured text. Then each station's "equipmentStatus" points are read, and statusStations
 * collects the commId of every station whose status reads as online or that has no status points.
 * Only the stations in that list have their other readable points polled, and each station left
 * out has its monitors and real-time data deleted unless the status step was paused. Reads are
 * grouped by register type through PollHelper.MergePoints: each group's result goes to rtDataFlow
 * at once, while a per-station pack gathers everything for dbDataFlow, and the pollState flag
 * keeps a second pass from starting while one runs.
 */
using Autofac;
using CoreLib;
using CoreLib.Exceptions;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using ValmeTor.Resources.Language;
using ValmeTor.ViewModels;
using MessagePipe;
using Microsoft.Extensions.Logging;
using PeanutButter.INI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace ValmeTor.Internals
{
    /// <summary>
    /// Modbus Rtu Serial Client:采集器实现
    /// </summary>
    internal partial class ModbusRtuSerialClientTransceiver : DataTransceiver
    {
        #region Data Read
        /// <summary>
        /// 准备采集普通型数据点
        /// </summary>
        /// <returns></returns>
        private async Task PollingCore()
        {
            // Atomically sets pollState to 1 and checks the old value; a nonzero old value means
            // another pass is still running, so this call returns at once instead of waiting.
            // Example: a new tick that arrives while the previous pass still awaits a slow serial
            // read is skipped. The return sits outside the try, so only the pass that set the flag
            // runs the finally that clears it.
            if (Interlocked.Exchange(ref pollState, 1) != 0)
            {
                logger.LogTrace("{port}: Data acquisition is busy.", port);
                return;
            }

            // Everything after the guard runs inside this try, so the finally below resets
            // pollState even when an awaited call throws; the exception itself still propagates
            // out of PollingCore.
            try
            {
                // Gets the station list for this channel id. stationsGeneral keeps only stations
                // with isOwner set; it is a deferred LINQ query and is evaluated again each time a
                // phase below enumerates it.
                var stations = await dTSettingManager.GetStationByDT(id);
                var stationsGeneral = stations.Where(i => i.isOwner);

                /**
                 * 处理不读状态
                 */
                var statusStations = new List<int>();
                // statusPaused is set only by the station-level pause check in the status phase.
                // The inner pause checks break their own loops without touching it.
                // statusStations, declared above, collects commId values and can hold duplicates.
                var statusPaused = false;

                #region 录入信息
                // Input-type points are not read from the device. Each one gets its ZH/EN text as
                // a DT_录入型 value, and one pack per station is posted to rtDataFlow before any
                // serial request is made.
                foreach (var station in stationsGeneral)
                {
                    var stId = station.id;

                    // TryGetPoints2 returns several point sets, and this phase uses only the
                    // first. A station whose points are not found is skipped with a warning that
                    // names only the port.
                    if (pointManager.TryGetPoints2(stId, out var pts, out _, out _, out _, out _))
                    {
                        // The pack is keyed by the station's id, not its stationId, in the same
                        // way as the packs built in the later phases.
                        var inPointData = new RawDataPack(stId);
                        //先处理录入信息
                        foreach (var item in pts.Where(i => i.ArgsType == ArgsType.Input))
                        {
                            var inValue = new ValueWithTranslation
                            {
                                ZH = item.ArgsValueZHCH,
                                EN = item.ArgsValueEN
                            };

                            // From's result is typed nullable, and the check below leaves a null
                            // result out of the pack.
                            RawPointData? inData = RawPointData.From(DataType.DT_录入型, null, inValue, null);

                            if (inData != null)
                            {
                                // The update factory returns the new value, so if two Input points
                                // share a point id, the later one wins.
                                inPointData.AddOrUpdate(item.PointId, inData, (k, v) => inData);
                            }
                        }
                        // The pack is posted even when the station has no Input points, so an
                        // empty pack can reach rtDataFlow; these values are never sent to
                        // dbDataFlow.
                        rtDataFlow.Post(inPointData);
                    }
                    else
                    {
                        logger.LogWarning("{port}: Not found points,pass polling.", port);
                    }
                }
                #endregion

                #region Poll status
                // Status phase. Stations are visited in the order of stationsGeneral. Whatever a
                // station adds to statusStations decides whether it is polled and whether it
                // survives cleanup.
                foreach (var station in stationsGeneral)
                {
                    // commId (stationId) is what the PollHelper reads receive and what
                    // statusStations stores; stId (id) looks up points and keys the packs.
                    // Swapping them would make the join and the cleanup match the wrong stations.
                    var commId = station.stationId;
                    var stId = station.id;

                    // If WaitPollPauseSubmitState returns true, the whole status phase stops.
                    // Stations not yet visited add nothing to statusStations, so the cleanup
                    // phase is skipped for this pass.
                    if (await WaitPollPauseSubmitState())
                    {
                        statusPaused = true;
                        break;
                    }

                    // Unlike the input phase, this phase also uses the fourth point set, his,
                    // alongside pts.
                    if (pointManager.TryGetPoints2(stId, out var pts, out _, out _, out var his, out _))
                    {
                        // Times the whole status read for this station, including retries and
                        // pause waits, for the log line after the reads.
                        var sp = new Stopwatch();
                        sp.Start();
                        // pData collects every status result and placeholder for this station and
                        // goes to dbDataFlow once at the end. errs gathers each group failure, so
                        // one bad group is logged with the rest instead of stopping the station.
                        var pData = new RawDataPack(stId);
                        var errs = new List<Exception>();

                        #region 设备在线状态
                        // Status points are the readable points whose id is "equipmentStatus":
                        // normal-argument points that are not of Info type, plus readable points
                        // from his, which skip the ArgsType and Info filters. MergePoints returns
                        // them keyed by register type. Each key holds a list of groups, and each
                        // group is a list of entries whose Item1 is logged as the start address
                        // and whose Item2 holds the points that group reads.
                        var points = PollHelper.MergePoints(pts
                            .Where(i => i.ArgsType == ArgsType.Normal)
                            .Cast<CollectionPoint>()
                            .Where(i => i.RWRole == RWRole.Read)
                            .Where(i => i.Type != PointType.Info)
                            .Concat(his.Cast<CollectionPoint>().Where(i => i.RWRole == RWRole.Read))
                            .Where(i => i.PointId == "equipmentStatus"));
                        #endregion

                        try
                        {
                            // A station that defines no status point is counted as online, so its
                            // regular points are still polled and cleanup does not remove it.
                            if (!points.Any())
                            {
                                statusStations.Add(commId);

                                logger.LogDebug("{port}: {unitid} Not found status points.", port, commId);
                                var statusPointData = new RawDataPack(stId);
                                var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                statusPointData.AddOrUpdate("equipmentStatus", _rawData, (k, v) => _rawData);
                            }
                            else
                            {
                                // Logs one line per register type with its number of groups, e.g.
                                // "type = Coil , count = 2" for two coil requests.
                                var sb = new StringBuilder(port + ": Poll status merge packages");
                                foreach (var pm in points)
                                {
                                    sb.AppendLine();
                                    sb.AppendFormat("type = {0} , count = {1}", pm.Key, pm.Value.Count);
                                }
                                logger.LogInformation(sb.ToString());

                                // Register types are handled in the order MergePoints yields them,
                                // and each branch ends with continue. A key that matches none of
                                // the four branches is passed over with no read and no
                                // placeholder.
                                foreach (var pm in points)
                                {
                                    // Pause checks run before each register type and before each
                                    // group, so a pause takes effect between serial requests;
                                    // these checks only break their own loop.
                                    if (await WaitPollPauseSubmitState())
                                        break;

                                    // The coil groups share one pack, _pData, created outside the
                                    // group loop; the other three branches make a fresh pack per
                                    // group. Each post in the finally therefore carries this
                                    // group's coils together with those of the coil groups before
                                    // it. Example: with two coil groups, the second post holds
                                    // both groups' points.
                                    if (pm.Key == RegisterType.Coil)
                                    {
                                        var _pData = new RawDataPack(stId);
                                        foreach (var _pm in pm.Value)
                                        {
                                            // Checked before every coil group; groups already read
                                            // have been posted through the shared pack by then.
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                // CheckAvailable is called per group and outside the
                                                // retry wrapper, so a missing connection fails the
                                                // group at once. The thrown exception lands in the
                                                // catch below, which turns the group's points into
                                                // placeholders.
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                // The read is wrapped in a lambda handed to DoTimes.
                                                // DoTimes also gets a count of 3, a callback that
                                                // logs each failed try with its index (the station
                                                // id fills the cmd slot), and a predicate that is
                                                // true whenever pollPauseSubmitState is not None.
                                                // client! only silences the nullable warning; it
                                                // relies on CheckAvailable having set client when it
                                                // returned true.
                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadCoils(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll status Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                // Each result pairs a point id (Item1) with its
                                                // value (Item2).
                                                foreach (var rd in rds)
                                                {
                                                    // One result that passes CheckStatusPointIsOnline is
                                                    // enough to mark the station online. commId is added
                                                    // once per passing result, so the list can hold
                                                    // duplicates, which Distinct removes before the poll
                                                    // phase.
                                                    if (rd.Item2.CheckStatusPointIsOnline())
                                                        statusStations.Add(commId);

                                                    // The same value goes into the station pack bound
                                                    // for the database and into the group pack bound for
                                                    // the real-time flow.
                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // The message carries the register type, the first
                                                // entry's address and the number of entries in the
                                                // failed group. The original exception is kept as
                                                // the inner exception, but only this outer message
                                                // reaches the summary log.
                                                errs.Add(new Exception($"{port}: Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                // Each point of a failed group still gets an entry,
                                                // a DT_NONE value with no data, so both packs name
                                                // every point the group covered.
                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                    pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                }

                                                // A BreakDoTimesException with the message "Manual
                                                // stop" ends this register type's group loop, and
                                                // the outer loop moves to the next type, where its
                                                // own pause check runs. Any other failure moves on
                                                // to the next group.
                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                // Posting in finally sends the group's values or
                                                // placeholders to rtDataFlow whether the read
                                                // succeeded or failed, and it runs before the break
                                                // above takes effect.
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }

                                    // Discrete inputs are read like coils, but pData2 is created
                                    // anew for every group, so each post holds only one group.
                                    if (pm.Key == RegisterType.Input)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var pData2 = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadDiscreteInputs(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    if (rd.Item2.CheckStatusPointIsOnline())
                                                        statusStations.Add(commId);

                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    pData2.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port}: Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                    pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    pData2.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                // Posts only this group's results, because pData2
                                                // was created inside the loop.
                                                rtDataFlow.Post(pData2);
                                            }
                                        }
                                        continue;
                                    }

                                    // Holding registers are read like the other branches; they
                                    // differ from the bit branches only in how a failed group is
                                    // filled, since DT_多位 points keep their bit layout.
                                    if (pm.Key == RegisterType.HoldingRegister)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            // Here _pData is made per group, so each post holds
                                            // one group only.
                                            var _pData = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadHoldingRegister(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll status Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    if (rd.Item2.CheckStatusPointIsOnline())
                                                        statusStations.Add(commId);

                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port} : Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    // A failed DT_多位 point gets a DT_多位 value with no
                                                    // reading but with an item built from its BitArray
                                                    // and BitArrayDescription2, so the bit descriptions
                                                    // still reach consumers. Other points get the plain
                                                    // DT_NONE placeholder.
                                                    if (_point.DataType == DataType.DT_多位)
                                                    {
                                                        // The null-conditional ToItem means that no
                                                        // BitArrayBox is built and the item stays null when
                                                        // BitArray is null.
                                                        var bitArrayItem = (_point.BitArray != null ? new BitArrayBox(_point.BitArray, _point.BitArrayDescription2) : null)?.ToItem();
                                                        var _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayItem);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                    else
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }

                                    // Input registers repeat the holding register branch, reading
                                    // with ReadInputRegisters and filling failed groups the same
                                    // way.
                                    if (pm.Key == RegisterType.InputRegister)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var _pData = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadInputRegisters(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll status Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    if (rd.Item2.CheckStatusPointIsOnline())
                                                        statusStations.Add(commId);

                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port} : Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    if (_point.DataType == DataType.DT_多位)
                                                    {
                                                        var bitArrayItem = (_point.BitArray != null ? new BitArrayBox(_point.BitArray, _point.BitArrayDescription2) : null)?.ToItem();
                                                        var _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayItem);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                    else
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches anything that escapes the per-group handlers, such as a
                            // throw from WaitPollPauseSubmitState or from the catch blocks
                            // themselves. The station's remaining groups are skipped, but the
                            // timing, storage and error summary below still run.
                            errs.Add(ex);
                        }

                        sp.Stop();
                        // The station pack goes to dbDataFlow only when it holds more than one
                        // point id. Example: a station whose only status point is one coil yields
                        // one key, so nothing is stored and no time is logged; two status entries
                        // give a count of 2, and the pack is posted.
                        if (pData.Keys.Count > 1)
                        {
                            logger.LogInformation("{port}: Poll status take time {sp}", port, sp.Elapsed);
                            dbDataFlow.Post(pData);
                        }

                        // Failures are reported once per station as a single warning tagged with
                        // commId, with one line per recorded message.
                        if (errs.Count > 0)
                        {
                            var sb = new StringBuilder();
                            foreach (var err in errs)
                            {
                                sb.AppendLine(err.Message);
                            }

                            logger.LogWarning("{port}: Some errors happens in status poll. Poll Id:{commId} failed!{nl}{detials}",
                                port, commId, Environment.NewLine, sb);
                        }
                    }
                    else
                    {
                        // A station whose points cannot be found adds nothing to statusStations,
                        // so cleanup later removes its monitors and data unless the phase was
                        // paused.
                        logger.LogWarning("{port}: Not found points,pass polling.", port);
                    }
                }
                #endregion

                #region Poll
                // Poll phase. The join keeps the stations of stationsGeneral, in their order,
                // whose stationId appears in statusStations. Distinct is needed because a station
                // is added once per online status result; without it, the join would yield and
                // poll that station again for each extra copy. Example: [3, 3, 7] becomes [3, 7],
                // so station 3 is polled once.
                var stationsOnline = stationsGeneral.Join(statusStations.Distinct(), outer => outer.stationId, inner => inner, (outer, inner) => outer);
                foreach (var station in stationsOnline)
                {
                    var commId = station.stationId;
                    var stId = station.id;

                    // This pause check only breaks the loop and leaves statusPaused false, so
                    // cleanup still runs after a pause here.
                    if (await WaitPollPauseSubmitState())
                        break;

                    // Points are fetched again for each online station; if the lookup fails, the
                    // station is skipped with a warning and nothing is read.
                    if (pointManager.TryGetPoints2(stId, out var pts, out _, out _, out var his, out _))
                    {
                        var sp = new Stopwatch();
                        sp.Start();
                        var pData = new RawDataPack(stId);
                        var errs = new List<Exception>();

                        // Uses the same selection as the status phase but leaves out the
                        // "equipmentStatus" points, so status points are read only once per pass.
                        var points = PollHelper.MergePoints(pts
                            .Where(i => i.ArgsType == ArgsType.Normal)
                            .Cast<CollectionPoint>()
                            .Where(i => i.RWRole == RWRole.Read)
                            .Where(i => i.Type != PointType.Info)
                            .Concat(his.Cast<CollectionPoint>().Where(i => i.RWRole == RWRole.Read))
                            .Where(i => i.PointId != "equipmentStatus"));

                        try
                        {
                            // With nothing to read, the try body does nothing; pData stays empty
                            // and is not posted.
                            if (points.Any())
                            {
                                var sb = new StringBuilder(port + ": Poll merge packages");
                                foreach (var pm in points)
                                {
                                    sb.AppendLine();
                                    sb.AppendFormat("type = {0} , count = {1}", pm.Key, pm.Value.Count);
                                }
                                logger.LogInformation(sb.ToString());

                                // From here the register branches mirror the status phase, except
                                // that results are not checked for online state and the log and
                                // error texts say "Poll" instead of "Poll status".
                                foreach (var pm in points)
                                {
                                    if (await WaitPollPauseSubmitState())
                                        break;

                                    if (pm.Key == RegisterType.Coil)
                                    {
                                        // As in the status phase, the coil pack is shared by all
                                        // coil groups, so each post repeats the coils of earlier
                                        // groups.
                                        var _pData = new RawDataPack(stId);
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                // Same retry call as in the status phase: a count of
                                                // 3, a logging callback and a predicate tied to
                                                // pollPauseSubmitState.
                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadCoils(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Failure handling matches the status phase. It
                                                // records the error and fills every point of the
                                                // group with a DT_NONE placeholder; only a "Manual
                                                // stop" break ends this register type.
                                                errs.Add(new Exception($"{port}: Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                    pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                // Group results reach rtDataFlow here straight away,
                                                // while pData waits for the end of the station.
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }

                                    if (pm.Key == RegisterType.Input)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            // pData2 is created per group, so each discrete input
                                            // post holds only this group.
                                            var pData2 = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadDiscreteInputs(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    pData2.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port}: Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                    pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    pData2.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                rtDataFlow.Post(pData2);
                                            }
                                        }
                                        continue;
                                    }

                                    // Holding register branch, reading through
                                    // ReadHoldingRegister; failed DT_多位 points again keep their
                                    // bit layout.
                                    if (pm.Key == RegisterType.HoldingRegister)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var _pData = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadHoldingRegister(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port} : Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    // Same placeholder rule as in the status phase:
                                                    // DT_多位 points carry their bit array item, and all
                                                    // others get DT_NONE.
                                                    if (_point.DataType == DataType.DT_多位)
                                                    {
                                                        var bitArrayItem = (_point.BitArray != null ? new BitArrayBox(_point.BitArray, _point.BitArrayDescription2) : null)?.ToItem();
                                                        var _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayItem);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                    else
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }

                                    // Input register branch, identical to the holding register
                                    // branch apart from the ReadInputRegisters call.
                                    if (pm.Key == RegisterType.InputRegister)
                                    {
                                        foreach (var _pm in pm.Value)
                                        {
                                            if (await WaitPollPauseSubmitState())
                                                break;

                                            var _pData = new RawDataPack(stId);
                                            var client = default(ModbusRtuClient);
                                            try
                                            {
                                                if (!CheckAvailable(out client))
                                                    throw new Exception(ValmeTor.Resources.Language.Resources.Err_Serial_Not_Connected);

                                                var rds = await
                                                    ((Func<Task<(string, RawPointData)[]>>)(async () =>
                                                        await (PollHelper.ReadInputRegisters(commId, _pm, client!, Token))))
                                                    .DoTimes(3, (ex, i) => logger.LogWarning(ex, "{port}: Poll Cmd={cmd}, retry = {i}...", port, stId, i), () => pollPauseSubmitState != PollPauseSubmitState.None);

                                                foreach (var rd in rds)
                                                {
                                                    pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                    _pData.AddOrUpdate(rd.Item1, rd.Item2, (k, v) => rd.Item2);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                errs.Add(new Exception($"{port} : Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));

                                                foreach (var _point in _pm.SelectMany(i => i.Item2))
                                                {
                                                    if (_point.DataType == DataType.DT_多位)
                                                    {
                                                        var bitArrayItem = (_point.BitArray != null ? new BitArrayBox(_point.BitArray, _point.BitArrayDescription2) : null)?.ToItem();
                                                        var _rawData = RawPointData.From(DataType.DT_多位, null, null, bitArrayItem);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                    else
                                                    {
                                                        var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                        pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                        _pData.AddOrUpdate(_point.PointId, _rawData, (k, v) => _rawData);
                                                    }
                                                }

                                                if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop"))
                                                    break;
                                            }
                                            finally
                                            {
                                                rtDataFlow.Post(_pData);
                                            }
                                        }
                                        continue;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // As in the status phase, an escaped exception ends this station's
                            // reads without ending the pass.
                            errs.Add(ex);
                        }

                        sp.Stop();
                        // The same more-than-one-key rule applies: when only one regular point is
                        // read for a station, its value goes only to rtDataFlow, never to
                        // dbDataFlow.
                        if (pData.Keys.Count > 1)
                        {
                            logger.LogInformation("{port}: Poll take time {sp}", port, sp.Elapsed);
                            dbDataFlow.Post(pData);
                        }

                        // Errors are summarized per station, as in the status phase.
                        if (errs.Count > 0)
                        {
                            var sb = new StringBuilder();
                            foreach (var err in errs)
                            {
                                sb.AppendLine(err.Message);
                            }

                            logger.LogWarning("{port}: Some errors happens in poll. Poll Id:{commId} failed!{nl}{detials}",
                                port, commId, Environment.NewLine, sb);
                        }
                    }
                    else
                    {
                        logger.LogWarning("{port}: Not found points,pass polling.", port);
                    }
                }
                #endregion

                #region 处理状态
                // Cleanup phase: every general station whose commId never reached statusStations
                // has its monitors and real-time data removed, so the live view shows no stale
                // values for devices that are offline; nothing is removed after a pause.
                var stationsNotOnline = stationsGeneral.Where(_ => !statusPaused).ExceptBy(statusStations.Distinct(), i => i.stationId);
                // The query above is lazy, so statusPaused and statusStations are read here, after
                // the poll phase; ExceptBy yields each stationId at most once. Stations land here
                // when they have no points found, or when they have status points but none of
                // their results passed the online check.
                foreach (var stationNotOnline in stationsNotOnline)
                {
                    var stationId = stationNotOnline.id;
                    // Monitors are deleted before the station's real-time data, each awaited in
                    // turn, both keyed by id rather than stationId.
                    await realTimeDataCenter.DeleteMonitors(stationId);
                    await realTimeDataCenter.DeleteStationRtData(stationId);
                }
                #endregion
            }
            finally
            {
                // A plain write clears the flag for the next pass. It runs after the cleanup
                // deletions finish or when any phase throws, so an exception does not leave
                // pollState at 1.
                pollState = 0;
            }
        }
        #endregion
    }
}
