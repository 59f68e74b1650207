/*
 * Runs one acquisition cycle over the stations that dTSettingManager returns for this transceiver.
 * It reads Modbus data through every client connected to the given server and feeds the results
 * into a realtime pipeline (rtDataFlow) and a history pipeline (dbDataFlow). The cycle has four
 * steps in order: manually entered values go to realtime; a status pass reads each station's
 * equipmentStatus point and records which comm ids report online; a general pass reads every other
 * readable point of those stations; and a cleanup deletes monitors and realtime data of the
 * stations left out. In each pass, PollHelper.MergePoints groups the points by register type into
 * chunks. Each chunk is raced across all connected clients under a time limit, and a chunk that
 * fails is written as placeholder values. pollState lets only one cycle run at a time, onlineIds
 * carries the status result into the later steps, and WaitPollPauseSubmitState is checked before
 * each station, register type and chunk.
 */
using AutoMapper.Internal;
using CoreLib;
using CoreLib.Exceptions;
using ValmeTor.ViewModels;
using FluentModbus;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Microsoft.Extensions.Logging;
using System.Text;
using ValmeTor.Models;

namespace ValmeTor.Internals
{
    internal partial class ModbusRtuTcpServerTransceiver : DataTransceiver
    {
        /// <summary>
        /// Runs one full cycle against the clients held by _server at each chunk's start, and
        /// completes when the cycle ends. If another cycle is already running, it completes at once
        /// after a trace log. Results leave only through rtDataFlow, dbDataFlow and the
        /// realTimeDataCenter deletions, never through the returned task.
        /// </summary>
        private async Task PollingCore(InternalServer _server)
        {
            // Only one poll runs at a time. The exchange sets the flag and returns the old value,
            // so a call that starts while another poll is running sees 1, logs that acquisition is
            // busy and returns without doing anything. The finally block below is the only place
            // that clears the flag.
            if (Interlocked.Exchange(ref pollState, 1) == 0)
            {
                // Everything from the station fetch to the cleanup sits inside this try, so a
                // throw or an early return anywhere in the cycle still reaches the finally that
                // releases pollState. Exceptions not caught inside a station loop, such as those
                // from the station fetch or the deletions, leave PollingCore and reach its caller.
                try
                {
                    // Only online stations take part. The same filtered sequence is enumerated by
                    // all three passes and by the final cleanup.
                    var onlines = (await dTSettingManager.GetStationByDT(id)).Where(i => i.isOwner);
                    // Holds the comm ids the status pass judged online, and both the general pass
                    // and the cleanup read it. The bag keeps duplicates, which is why every reader
                    // applies Distinct. It is created fresh for each cycle, so a station that was
                    // online in the previous cycle has to prove it again.
                    var onlineIds = new ConcurrentBag<int>();
                    // Set only when the station-level pause check stops the status pass. A pause
                    // during the general pass leaves it false, and the cleanup then still runs.
                    var statusPaused = false;

                    // The first pass sends manually entered values for every online station before
                    // any device is read. Only the realtime pipeline receives them, never the
                    // history pipeline.
                    foreach (var (sid, _, _) in onlines)
                    {
                        // Only the general points are used here, and the other out values are
                        // discarded. A station for which TryGetPoints2 fails gets no manual values
                        // this cycle, but it still takes part in the later passes, where the same
                        // lookup is repeated.
                        if (pointManager.TryGetPoints2(sid, out var generalPoints, out var _, out var _, out var _, out var _))
                        {
                            // One pack per station. It is posted even when the station has no
                            // input points, so realtime receives a pack for every station whose
                            // points were found.
                            var rawDataPack = new RawDataPack(sid);
                            // General points of type Input are written here as manual values. The
                            // device reads below take only ArgsType.Normal general points, so
                            // these points are never also requested from a device.
                            foreach (var item in generalPoints.Where(i => i.ArgsType == ArgsType.Input))
                            {
                                // Manual points carry no register. Their value is the configured
                                // bilingual text, wrapped as the manual input data type.
                                var _rawData = RawPointData.From(DataType.DT_录入型, null, new ValueWithTranslation { ZH = item.ArgsValueZHCH, EN = item.ArgsValueEN }, null);
                                // An entry is added only when From returns an object. Otherwise
                                // the point is simply left out of the pack.
                                if (_rawData != null)
                                {
                                    // If a point id appears twice among the input points, the
                                    // later item replaces the earlier one.
                                    rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                }
                            }
                            // Posted once per station, after all its input points are gathered and
                            // before any device read of the cycle begins.
                            rtDataFlow.Post(rawDataPack);
                        }
                        else
                        {
                            // The warning carries only the host, not the station, so several
                            // stations without points produce identical lines.
                            logger.LogWarning("{host}: Not found points,pass polling.", host);
                        }
                    }

                    // Stations are handled one after another. All of a station's chunks finish or
                    // time out before the next station starts, so the length of the cycle grows
                    // with the number of stations times the number of chunks.
                    foreach (var (sid, commId, _) in onlines)
                    {
                        // When the pause or submit wait returns true, the station loop stops.
                        // Stations not yet reached are skipped for this cycle.
                        if (await WaitPollPauseSubmitState()) { statusPaused = true; break; }

                        // statusPoints is concatenated with the general points below, so status
                        // points are read in both passes. The two passes are split only by the
                        // equipmentStatus id.
                        if (pointManager.TryGetPoints2(sid, out var generalPoints, out var _, out var _, out var statusPoints, out var _))
                        {
                            // This return leaves PollingCore entirely, not just this station. The
                            // remaining stations, the whole general pass and the cleanup are all
                            // skipped for this cycle, while manual values already posted stay
                            // posted and the finally still clears pollState.
                            if (generalPoints == null) return;

                            // Timing starts before the merge. The elapsed time reported below
                            // therefore includes the merge, every chunk's race or timeout, and any
                            // time spent waiting inside WaitPollPauseSubmitState.
                            var watch = new Stopwatch();
                            watch.Start();
                            // Gathers every status value and failure placeholder of this station
                            // across all register types. Only this pack goes to history, while
                            // each chunk's own pack goes to realtime.
                            var rawDataPack = new RawDataPack(sid);
                            // Collected for each station and logged together when the station is
                            // done. Nothing here is rethrown, so a failing station never stops the
                            // station loop.
                            var exceptions = new List<Exception>();

                            // The status pass merges only the point whose id is equipmentStatus,
                            // taken from readable normal general points and readable status
                            // points. Info points and manual input points are left out.
                            var mp = PollHelper.MergePoints(generalPoints.Where(i => i.ArgsType == ArgsType.Normal && i.RWRole == RWRole.Read && i.Type != PointType.Info).Cast<CollectionPoint>()
                                .Concat(statusPoints.Where(i => i.RWRole == RWRole.Read).Cast<CollectionPoint>())
                                .Where(i => i.PointId == "equipmentStatus"));

                            // This try surrounds the whole register-type loop. An exception that
                            // escapes a chunk's own catch ends the remaining register types of
                            // this station, but the station's timing, history post and error log
                            // still run.
                            try
                            {
                                // An empty merge means that none of the station's readable points
                                // has the equipmentStatus id, which leads to the else branch
                                // below.
                                if (mp.Any())
                                {
                                    // The summary has one line per register type with the number
                                    // of chunks it holds, which is how many races the station will
                                    // run for that type.
                                    var msg = new StringBuilder($"{host}: Poll status merge packages");
                                    foreach (var item in mp)
                                    {
                                        _ = msg.AppendLine();
                                        _ = msg.AppendFormat("type = {0} , count = {1}", item.Key, item.Value.Count);
                                    }

                                    logger.LogInformation(msg.ToString());
                                    // 根据类型执行轮巡
                                    foreach (var pm in mp)
                                    {
                                        // Checked before each register type. A true result stops
                                        // this station's remaining types, but unlike the
                                        // station-level check it does not set statusPaused and
                                        // does not itself end the station loop.
                                        if (await WaitPollPauseSubmitState()) break;

                                        // Four almost identical branches follow. They differ only
                                        // in the PollHelper read call and, for the two register
                                        // branches, in how failed multi-bit points are filled. Any
                                        // other register type falls to default and is skipped.
                                        switch (pm.Key)
                                        {
                                            // Chunks of this type run strictly one after another.
                                            // Within a chunk, all clients read the same commId and
                                            // the same group list at the same time.
                                            case RegisterType.Input://离散量
                                                {
                                                    // Declared once per register type. After a
                                                    // successful chunk it refers to that chunk's winning
                                                    // pack, so a later failing chunk of the same type
                                                    // adds its placeholders to that pack, and the post
                                                    // in finally sends the earlier values along with
                                                    // them.
                                                    var batchItems = new RawDataPack(sid);
                                                    // A break out of this loop, from a pause or a manual
                                                    // stop, ends only this register type. The outer loop
                                                    // checks the pause once more before the next type.
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // The pause is checked before the chunk starts, so
                                                        // when it hits, no client is asked for this chunk
                                                        // and no pack is posted for it.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // The try spans the race, the merge into the station
                                                        // pack and the online check, so a throw from any of
                                                        // them turns the whole chunk into placeholders.
                                                        try
                                                        {
                                                            // Each merged chunk is resolved by whichever
                                                            // connected client first returns a complete pack.
                                                            // TrySetResult lets only the first winner count, and
                                                            // later results are ignored.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The chunk has SUSPENDPOOL_CHECK_INTERVAL to
                                                            // succeed. When that time runs out, or the
                                                            // transceiver token is cancelled, the linked token
                                                            // cancels the completion source. Awaiting it then
                                                            // throws, and the catch below marks every point of
                                                            // the chunk as missing.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            // Cancelling this linked source later does not
                                                            // cancel Token itself, so ending one chunk's race
                                                            // never stops the transceiver. The timer in cts
                                                            // starts when cts is created, so the interval counts
                                                            // from here, including the time spent starting the
                                                            // workers.
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Without this registration, a chunk where no client
                                                            // ever succeeds would await forever. That includes
                                                            // the case where no client is connected, because the
                                                            // Select then starts no tasks.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // The Select runs once, at ToList, so only clients
                                                                // present in _server.Clients at that moment take
                                                                // part, and a client that connects during the race
                                                                // waits for the next chunk. StartNew receives
                                                                // pollCts.Token, so a worker still unstarted when
                                                                // cancellation arrives ends as cancelled without
                                                                // running its body.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    // cc counts consecutive incomplete reads for this
                                                                    // client. The read fails only once cc is greater
                                                                    // than MAX_REOPEN_COUNT, so a client makes
                                                                    // MAX_REOPEN_COUNT + 2 attempts. For example, with a
                                                                    // limit of 3 there are 5 reads and 4 one-second
                                                                    // sleeps before the client gives up.
                                                                    int cc = 0;
                                                                    // The loop condition is the only place where a
                                                                    // worker sees cancellation between attempts. The
                                                                    // one-second Thread.Sleep cannot be interrupted, so
                                                                    // after a timeout, or after another client has won,
                                                                    // a worker may run up to one more second plus its
                                                                    // current read before it exits.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadDiscreteInputs(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // The chunk is a list of groups, each a start
                                                                        // address with its points. Every point is paired
                                                                        // with its group's start address so the pack can be
                                                                        // decoded from a single buffer.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // A read counts only if the pack holds exactly one
                                                                        // entry per point in the chunk. For example, groups
                                                                        // of 3 and 2 points need 5 keys, and 4 keys means
                                                                        // another attempt.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // cc is tested before it is increased. With
                                                                            // ReadRetryTimes at 0, the first incomplete read
                                                                            // sees 0, sleeps and sets cc to 1, and the second
                                                                            // sees 1 > 0 and gives up: two reads and one sleep.
                                                                            // A read that throws instead of returning too few
                                                                            // values skips this count, because nothing in the
                                                                            // loop catches it, and the worker ends after that
                                                                            // single attempt.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This exception ends only this client's worker task
                                                                                // and is not passed to the completion source. The
                                                                                // chunk still resolves through another client or
                                                                                // through the timeout.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Every retry below the limit is logged at
                                                                            // information level with the shared ticks count, so
                                                                            // a silent device produces about one line per second
                                                                            // for each connected client.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            // ticks is shared by all clients and all chunks. It
                                                                            // only grows and is used in log text.
                                                                            ticks++;
                                                                            // The blocking sleep runs on the worker task, not on
                                                                            // the poll loop. It spaces out attempts against a
                                                                            // device that has not answered yet.
                                                                            Thread.Sleep(1000);
                                                                            // continue goes back to the loop condition, so a
                                                                            // cancellation that arrived during the sleep stops
                                                                            // the worker before it reads again.
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // TrySetResult returns false when another worker has
                                                                        // already won or the chunk has been cancelled. The
                                                                        // pack is then discarded, and this worker still
                                                                        // leaves the loop through the break.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        // Leaving by break lets the worker's task complete
                                                                        // normally, without a fault.
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation swallows faults and cancellations
                                                            // from the workers. Awaiting it can therefore never
                                                            // throw.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This await throws if the timeout or cancellation
                                                            // fires before any client succeeds, and control then
                                                            // goes to the catch.
                                                            RawDataPack batchResult;
                                                            // There is no catch at this level. A cancellation
                                                            // from the await first passes through the cleanup in
                                                            // finally and only then reaches the outer catch, so
                                                            // the workers are stopped and awaited before the
                                                            // chunk is marked failed.
                                                            try
                                                            {
                                                                // With no client connected the task list is empty,
                                                                // and only the registration can complete pollTCS.
                                                                // The chunk then fails once
                                                                // SUSPENDPOOL_CHECK_INTERVAL runs out or Token is
                                                                // cancelled.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // All workers must finish before the chunk moves on,
                                                                // so no worker is still using a client during the
                                                                // next chunk. The continuation hides their faults.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // The tasks are disposed only after the await above,
                                                                // when every one of them has completed.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Reached only on success. batchItems now refers to
                                                            // the winning pack object itself.
                                                            batchItems = batchResult;

                                                            // The winning pack is merged into the station pack.
                                                            // For a duplicate key, the newest value wins.
                                                            foreach (var data in batchItems)
                                                            {
                                                                // The update factory returns data.Value, so a point
                                                                // already present from an earlier chunk or register
                                                                // type of this station is replaced by this value.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                                // One value that reports online is enough to add
                                                                // commId. If no value in the pack reports online,
                                                                // nothing is added, and the station is cleaned up at
                                                                // the end of the cycle unless the status pass was
                                                                // paused.
                                                                if ((data.Value as RawPointData).CheckStatusPointIsOnline()) onlineIds.Add(commId);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // The chunk error is kept with the register type,
                                                            // start address and group count. All of these are
                                                            // reported together once the station is done.
                                                            exceptions.Add(new Exception($"{host}: Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // SelectMany flattens every group of the chunk, so
                                                            // each point gets a placeholder. No value a client
                                                            // returned for part of the chunk survives, because
                                                            // incomplete packs are never accepted.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Every point of the failed chunk is written as
                                                                // DT_NONE, so consumers see it as missing instead of
                                                                // keeping an old value.
                                                                var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                // The same placeholder object goes into the station
                                                                // pack, which feeds history, and into the chunk
                                                                // pack, which feeds realtime.
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop ends this register type's chunk
                                                            // loop. Any other failure moves on to the next
                                                            // chunk.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // The chunk's pack goes to the realtime pipeline on
                                                            // both success and failure.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch, including after a pause or a
                                                // manual stop has broken the chunk loop, and returns
                                                // control to the register-type loop.
                                                break;
                                            // Coils follow the same flow as discrete inputs, with
                                            // PollHelper.ReadCoils as the read. Failed points
                                            // become DT_NONE whatever their data type.
                                            case RegisterType.Coil://线圈
                                                {
                                                    // The first successful coil chunk replaces this
                                                    // empty pack. Later failure placeholders are added
                                                    // to whichever pack it refers to at that moment.
                                                    var batchItems = new RawDataPack(sid);
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause checked here ends the coil chunks. Earlier
                                                        // coil chunks have already been posted to realtime.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        try
                                                        {
                                                            // This works the same as the discrete input branch:
                                                            // the first client to return a complete pack within
                                                            // the time limit resolves the chunk.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The using declarations end with the try block, so
                                                            // the registration, the linked source and this timer
                                                            // are disposed in reverse order before the catch or
                                                            // the next chunk runs. A timer that would fire later
                                                            // cannot reach this chunk's pollTCS.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client in the snapshot. All of them
                                                                // read the same coils of the same commId, and the
                                                                // first complete answer decides the chunk.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    int cc = 0;
                                                                    // Because the sleep inside cannot be interrupted, a
                                                                    // worker can exit up to a second after cancellation.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadCoils(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Each point is paired with its group's start
                                                                        // address. The pack must then contain exactly one
                                                                        // key per point.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // The expected count is the sum of the point counts
                                                                        // over all groups of the chunk. A pack with extra
                                                                        // keys fails this test just like one with too few.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // A client makes at most ReadRetryTimes + 2 reads
                                                                            // before this throws. With ReadRetryTimes at 1, that
                                                                            // is three reads and two sleeps. An exception thrown
                                                                            // by the read itself ends the worker at once.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This ends only this worker. The chunk then
                                                                                // resolves through another client or through the
                                                                                // timeout.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // Each waiting client holds a blocked pool thread
                                                                            // for the full second of every retry.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // Only the first TrySetResult across all workers
                                                                        // succeeds. Later calls change nothing.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // Waiting for this continuation never throws, even
                                                            // when every worker faulted or was cancelled.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This throws on timeout or cancellation, and the
                                                            // catch then marks the chunk's points as DT_NONE.
                                                            RawDataPack batchResult;
                                                            // On failure the finally still runs, so the workers
                                                            // are stopped before the catch marks the chunk as
                                                            // missing.
                                                            try
                                                            {
                                                                // Completes with the first complete pack, or throws
                                                                // a cancellation once the interval has passed or
                                                                // Token is cancelled.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // Remaining workers are awaited after cancellation
                                                                // so that none of them outlives the chunk. Their
                                                                // faults are swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Disposal comes only after the awaited WhenAll,
                                                                // when every task has finished.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Success only. The winning pack object replaces
                                                            // whatever batchItems referred to before.
                                                            batchItems = batchResult;

                                                            foreach (var data in batchItems)
                                                            {
                                                                // A newer value replaces an older one for the same
                                                                // point id in the station pack.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                                // A coil value that reports online adds commId, and
                                                                // with it lets the station into the general pass.
                                                                if ((data.Value as RawPointData).CheckStatusPointIsOnline()) onlineIds.Add(commId);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // The wrapper carries the host, the register type,
                                                            // the first group's address and the group count.
                                                            // Only this message, not the inner exception,
                                                            // appears in the warning logged after the station.
                                                            exceptions.Add(new Exception($"{host}: Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // Placeholders are made for every point of every
                                                            // group in the chunk.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Coil failures give DT_NONE for all points. The
                                                                // multi-bit case of the register branches does not
                                                                // apply here.
                                                                var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop breaks out of the chunk loop. Other
                                                            // errors continue with the next chunk.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // This is posted to realtime whatever the outcome of
                                                            // the chunk.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch once the coil chunks have run or
                                                // a pause or manual stop has ended them.
                                                break;
                                            // Holding registers run the same race with
                                            // PollHelper.ReadHoldingRegister. On failure, DT_多位
                                            // points get a bit-array placeholder instead of
                                            // DT_NONE.
                                            case RegisterType.HoldingRegister://保持寄存器（bool，位域图）
                                                {
                                                    // One pack per register type, handled as in the
                                                    // other branches.
                                                    var batchItems = new RawDataPack(sid);
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // The pause is checked before each holding-register
                                                        // chunk.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // Everything in the chunk, from starting the workers
                                                        // to the online check, is covered by the catch
                                                        // below.
                                                        try
                                                        {
                                                            // This works the same as the other branches, except
                                                            // that ReadHoldingRegisters is used.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The chunk's time limit starts here, before any
                                                            // worker starts, so the time spent starting workers
                                                            // counts against it.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Registered on the linked token, so either the
                                                            // timer or Token cancels pollTCS if no worker has
                                                            // completed it by then.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // Each client in the snapshot gets a worker. An
                                                                // empty client set means no workers and a chunk that
                                                                // fails when the timer runs out.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    int cc = 0;
                                                                    // Each run of this loop is one attempt at the whole
                                                                    // chunk, never at part of it.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadHoldingRegister(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Points are paired with their group start address,
                                                                        // and the count check below requires one key per
                                                                        // point.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // For example, a single group of 4 points needs
                                                                        // exactly 4 keys, and 3 keys or 5 keys both count as
                                                                        // an incomplete read.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // The give-up exception faults this worker's task.
                                                                            // That fault is later hidden by the continuations
                                                                            // and never reaches the chunk's result.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This worker gives up after MAX_REOPEN_COUNT + 2
                                                                                // incomplete reads. The chunk still waits for
                                                                                // another client or the timeout.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Logged for each incomplete attempt below the
                                                                            // limit.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // Attempts by the same client are one second apart.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // The first complete pack from any client wins the
                                                                        // chunk.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation hides every worker fault from the
                                                            // awaits below.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This throws when no client succeeds within
                                                            // SUSPENDPOOL_CHECK_INTERVAL or when the token is
                                                            // cancelled.
                                                            RawDataPack batchResult;
                                                            // The try/finally runs the cleanup on success and on
                                                            // failure alike.
                                                            try
                                                            {
                                                                // Throws when the interval passes or Token is
                                                                // cancelled before any client succeeds.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // This waits for every worker to stop before the
                                                                // next chunk, swallowing their faults.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Every task has completed at this point, because
                                                                // the await above waited for all of them.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Reached only on success.
                                                            batchItems = batchResult;

                                                            foreach (var data in batchItems)
                                                            {
                                                                // Later values for the same point id replace earlier
                                                                // ones in the station pack.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                                // A holding-register value that reports online adds
                                                                // commId to onlineIds.
                                                                if ((data.Value as RawPointData).CheckStatusPointIsOnline()) onlineIds.Add(commId);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // The message has the same shape as in the other
                                                            // status branches: register type, first group
                                                            // address, group count.
                                                            exceptions.Add(new Exception($"{host} : Poll status {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Assigned in exactly one of the two branches below.
                                                                RawPointData _rawData = null;
                                                                // A multi-bit point that fails keeps its bit layout
                                                                // and bit descriptions, so a missing value still
                                                                // carries its labels. A point without a bit array
                                                                // gets a null bit array. All other data types become
                                                                // DT_NONE.
                                                                if (item.DataType == DataType.DT_多位)
                                                                {
                                                                    // The BitArrayBox is built from the point's BitArray
                                                                    // and BitArrayDescription2 and becomes the fourth
                                                                    // argument. When the point has no BitArray, null is
                                                                    // passed there instead.
                                                                    _rawData = RawPointData.From(DataType.DT_多位, null, null, item.BitArray != null ? new BitArrayBox(item.BitArray, item.BitArrayDescription2).ToItem() : null);
                                                                }
                                                                else
                                                                {
                                                                    // Every data type other than DT_多位 falls back to
                                                                    // DT_NONE.
                                                                    _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                }
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop ends the chunk loop. Other failures
                                                            // go on to the next chunk.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // The realtime post happens even when the chunk
                                                            // failed.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the holding-register
                                                // chunks.
                                                break;
                                            // Input registers are read with
                                            // PollHelper.ReadInputRegisters. Failed points are
                                            // handled as in the holding-register branch.
                                            case RegisterType.InputRegister://输入寄存器（bool，位域图）
                                                {
                                                    // Starts empty, is replaced by each winning pack,
                                                    // and receives failure placeholders, as in the other
                                                    // branches.
                                                    var batchItems = new RawDataPack(sid);
                                                    // Chunks of input registers are raced one at a time.
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause stops the remaining input-register chunks
                                                        // of this station.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // A throw anywhere in the race or the merge makes
                                                        // the catch fill the chunk with placeholders.
                                                        try
                                                        {
                                                            // This branch reads input registers like the Input
                                                            // case does, but it handles failed multi-bit points
                                                            // the way the holding register branch does.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // This chunk's own time limit begins here. Every
                                                            // chunk gets a fresh interval, so a station with
                                                            // many chunks can take many intervals in total.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Either the timer or Token cancels pollTCS through
                                                            // this registration, unless a worker completed it
                                                            // first.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client present when ToList runs.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    int cc = 0;
                                                                    // Exit happens only through this condition, a win,
                                                                    // or an exception.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadInputRegisters(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Points are paired with their group's start
                                                                        // address, and exactly one key per point is
                                                                        // required.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // One key per point of the chunk is needed, summed
                                                                        // over all its groups.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // The worker gives up on the check after cc has
                                                                            // passed ReadRetryTimes. A read exception ends it
                                                                            // earlier.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // The worker ends after MAX_REOPEN_COUNT + 2 failed
                                                                                // attempts. The error does not reach the completion
                                                                                // source.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Information log for each incomplete attempt.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // A one-second pause before the next read by this
                                                                            // client.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // Only the first completion counts. The break below
                                                                        // ends this worker either way.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation guarantees that awaiting the
                                                            // workers cannot throw.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // A timeout or cancellation throws here.
                                                            RawDataPack batchResult;
                                                            // The cleanup below runs whether the await succeeds
                                                            // or throws.
                                                            try
                                                            {
                                                                // Throws a cancellation when no client wins in time.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // All workers are awaited after cancel, with faults
                                                                // swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Tasks are disposed only after all of them have
                                                                // finished.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Only a successful chunk reaches this assignment.
                                                            batchItems = batchResult;

                                                            // Copies every winning value into the station pack
                                                            // and checks each one for an online status.
                                                            foreach (var data in batchItems)
                                                            {
                                                                // Later values replace earlier ones for the same
                                                                // point id.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                                // One online value is enough for commId to pass into
                                                                // the general pass.
                                                                if ((data.Value as RawPointData).CheckStatusPointIsOnline()) onlineIds.Add(commId);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // This message names the comm id rather than the
                                                            // register type.
                                                            exceptions.Add(new Exception($"{host} : Poll status {commId} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // Every point of every group of the failed chunk
                                                            // gets a placeholder.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                RawPointData _rawData = null;
                                                                // Failed multi-bit points keep their bit layout.
                                                                // Everything else becomes DT_NONE.
                                                                if (item.DataType == DataType.DT_多位)
                                                                {
                                                                    // A multi-bit point keeps its bit layout from
                                                                    // BitArray and BitArrayDescription2 when it has a
                                                                    // BitArray. Otherwise the bit argument is null.
                                                                    _rawData = RawPointData.From(DataType.DT_多位, null, null, item.BitArray != null ? new BitArrayBox(item.BitArray, item.BitArrayDescription2).ToItem() : null);
                                                                }
                                                                else
                                                                {
                                                                    // Other data types become DT_NONE.
                                                                    _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                }
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop breaks out of the chunk loop.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // This is posted to realtime whether the chunk
                                                            // succeeded or failed.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the input-register chunks.
                                                break;
                                            // Any register type outside the four handled ones is
                                            // merged but skipped: it gets no read, no placeholders
                                            // and no realtime post.
                                            default:
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Reaching this branch means the merge returned no
                                    // equipmentStatus group for this station. Recording its comm
                                    // id is what sends the station through the general poll below.
                                    onlineIds.Add(commId);
                                    // The station needs no status read in this case and is counted
                                    // as online straight away.
                                    logger.LogDebug("{local}: {unitid} Not found status points.", host, commId);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from outside a chunk, such as those thrown while
                                // logging or iterating, are collected here. The timing, history
                                // post and error report below still run.
                                exceptions.Add(ex);
                            }
                            // Stopped after all of the station's chunks, including the failed and
                            // timed-out ones.
                            watch.Stop();
                            // A station pack is sent to history only if it holds a point besides
                            // its MT_Timestamp key.
                            if (rawDataPack.Keys.Count > 1)
                            {
                                // The timing is logged only when the pack goes to history. Failed
                                // chunks added placeholders to this pack, so a station whose
                                // chunks all failed still reaches history, carrying missing
                                // values.
                                logger.LogInformation("{local}: Poll status {unitid} take time {sp}", host, commId, watch.Elapsed);
                                // History receives one pack per station from this pass, and
                                // another from the general pass when that pack also holds more
                                // than one key.
                                dbDataFlow.Post(rawDataPack);
                            }

                            // 处理异常信息
                            if (exceptions.Count > 0)
                            {
                                // Only each exception's Message is appended. Inner exceptions,
                                // such as the cancellation raised by a timeout, do not appear in
                                // the log.
                                var msg = new StringBuilder();
                                foreach (var exception in exceptions)
                                {
                                    _ = msg.AppendLine(exception.Message);
                                }
                                // One warning per station, listing one line per failed chunk or
                                // other error, with the comm id in the template.
                                logger.LogWarning("{host}: Some errors happens in status poll. Poll Id:{commId} failed!{nl}{detials}", host, commId, Environment.NewLine, msg);
                            }
                        }
                        else
                        {
                            // A station whose points are not found adds nothing to onlineIds, so
                            // the cleanup at the end deletes its data unless the status pass was
                            // paused.
                            logger.LogWarning("{local}: Not found points,pass polling.", host);
                        }
                    }

                    // The second pass polls only online stations whose comm id was added to
                    // onlineIds: a status read that came back online, or no equipmentStatus point. Distinct is
                    // needed because several stations can share one comm id and add it more than
                    // once. Without it, the join would return a station once per duplicate entry
                    // and poll it several times.
                    foreach (var (sid, commId, _) in onlines.Join(onlineIds.Distinct(), outer => outer.stationId, inner => inner, (outer, inner) => outer))
                    {
                        // A pause here ends the general pass but leaves statusPaused false, so the
                        // cleanup below still runs.
                        if (await WaitPollPauseSubmitState()) break;

                        // The points are looked up again rather than reused from the status pass.
                        if (pointManager.TryGetPoints2(sid, out var generalPoints, out var _, out var _, out var statusPoints, out var _))
                        {
                            // As in the status pass, this return leaves PollingCore and skips the
                            // remaining stations and the cleanup.
                            if (generalPoints == null) return;

                            // Times only this station's general poll.
                            var watch = new Stopwatch();
                            watch.Start();
                            // A new station pack, separate from the one the status pass sent to
                            // history.
                            var rawDataPack = new RawDataPack(sid);
                            // Errors of this station's general poll, reported after it is done.
                            var exceptions = new List<Exception>();

                            // This is the reverse of the status pass filter. Every readable normal
                            // point except equipmentStatus is merged here, so the status register
                            // is never read twice in one cycle.
                            var mp = PollHelper.MergePoints(generalPoints.Where(i => i.ArgsType == ArgsType.Normal && i.RWRole == RWRole.Read && i.Type != PointType.Info).Cast<CollectionPoint>()
                                .Concat(statusPoints.Where(i => i.RWRole == RWRole.Read).Cast<CollectionPoint>())
                                .Where(i => i.PointId != "equipmentStatus"));

                            // This try catches everything that escapes a chunk's own handling, so
                            // the station still gets its timing, history post and error log.
                            try
                            {
                                // There is no else here. A station with nothing left to read after
                                // excluding equipmentStatus gets no entries from this pass, and
                                // its pack is then skipped for history by the key count.
                                if (mp.Any())
                                {
                                    // The text differs from the status summary, which lets the log
                                    // tell the two passes apart.
                                    var msg = new StringBuilder($"{host}: Poll merge packages");
                                    foreach (var item in mp)
                                    {
                                        _ = msg.AppendLine();
                                        _ = msg.AppendFormat("type = {0} , count = {1}", item.Key, item.Value.Count);
                                    }

                                    // Logs one line per register type with the number of chunks
                                    // that will be raced.
                                    logger.LogInformation(msg.ToString());
                                    // 根据类型执行轮巡
                                    foreach (var pm in mp)
                                    {
                                        // Checked before each register type. A true result ends
                                        // the remaining types of this station.
                                        if (await WaitPollPauseSubmitState()) break;

                                        // The same four-way split by register type as in the
                                        // status pass.
                                        switch (pm.Key)
                                        {
                                            // Discrete inputs of the general pass. Chunks run one
                                            // at a time, and each one races all clients.
                                            case RegisterType.Input://离散量
                                                {
                                                    // Replaced by each winning pack. Failure
                                                    // placeholders go into whatever pack it refers to at
                                                    // that moment.
                                                    var batchItems = new RawDataPack(sid);
                                                    // Each entry is one chunk, a list of groups with
                                                    // their points.
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause is checked before each chunk is requested.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        try
                                                        {
                                                            // This is the general pass. It uses the same
                                                            // first-client-wins race, time limit and
                                                            // cancellation as the status pass.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The interval starts counting here and is the most
                                                            // any single chunk waits for a winner.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            // Linked to Token, so shutting down the transceiver
                                                            // also ends this race. Cancelling this source does
                                                            // not cancel Token.
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Turns the timer or a Token cancellation into a
                                                            // cancelled pollTCS when no worker has won.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client taken from the snapshot. A
                                                                // client connecting later is not asked for this
                                                                // chunk.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    // Per-worker count of incomplete reads.
                                                                    int cc = 0;
                                                                    // The sleep below is not interruptible, so a worker
                                                                    // notices cancellation only at this check.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadDiscreteInputs(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Points are paired with their group start address.
                                                                        // The pack must then hold one key per point of the
                                                                        // chunk.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // An incomplete pack is retried rather than merged.
                                                                        // A partial answer is never used.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // A worker gives up after ReadRetryTimes + 2
                                                                            // incomplete reads. With ReadRetryTimes at 2, that
                                                                            // is four reads and three one-second sleeps.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This ends only this worker. The chunk resolves
                                                                                // through another client or the timeout.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Logged for each incomplete attempt before the
                                                                            // limit is reached.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // One second between this client's attempts.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // The first complete pack across all workers
                                                                        // resolves the chunk. Later ones are ignored.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation hides any worker fault or
                                                            // cancellation.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This throws on timeout or cancellation, and the
                                                            // catch marks the chunk's points as DT_NONE.
                                                            RawDataPack batchResult;
                                                            // The cleanup in finally runs before the exception,
                                                            // if any, reaches the outer catch.
                                                            try
                                                            {
                                                                // Returns the winning pack, or throws a cancellation
                                                                // on timeout or shutdown.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // Every worker must stop before the next chunk.
                                                                // Their faults are swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Every task has completed here.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Reached only on success. batchItems becomes the
                                                            // winning pack object.
                                                            batchItems = batchResult;

                                                            // The general pass only merges values. Online status
                                                            // was settled by the status pass, and onlineIds does
                                                            // not change after it.
                                                            foreach (var data in batchItems)
                                                            {
                                                                // A later value for the same point id replaces the
                                                                // earlier one in the station pack.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // The chunk error is kept and reported with the
                                                            // other errors after the station is done.
                                                            exceptions.Add(new Exception($"{host}: Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // Every point of the failed chunk gets a
                                                            // placeholder.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Discrete-input failures always give DT_NONE.
                                                                var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop ends the chunk loop. Other errors
                                                            // continue with the next chunk.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // The realtime post happens on success and on
                                                            // failure.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the discrete-input chunks.
                                                break;
                                            // Coils of the general pass, handled exactly like the
                                            // discrete inputs above except for the read call.
                                            case RegisterType.Coil://线圈
                                                {
                                                    // The first winning chunk replaces this empty pack.
                                                    // Later failure placeholders are added to whichever
                                                    // pack it refers to.
                                                    var batchItems = new RawDataPack(sid);
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause ends the coil chunks of this station.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // The catch below handles timeouts and any other
                                                        // throw in the race or the merge.
                                                        try
                                                        {
                                                            // This has the same race and time limit as the
                                                            // discrete input branch of this pass.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // Each chunk has its own interval, which starts
                                                            // here.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            // Either the timer or Token ends this race.
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Cancels pollTCS when no worker has won before the
                                                            // linked token fires.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client in the snapshot. All read
                                                                // the same coils.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    // Counts this worker's incomplete reads.
                                                                    int cc = 0;
                                                                    // Exit happens through this check, a win, or an
                                                                    // exception from the read or the give-up.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadCoils(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Exactly one key per point is required for a read
                                                                        // to count.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // Both too few and too many keys count as
                                                                        // incomplete.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // A worker reads at most ReadRetryTimes + 2 times. A
                                                                            // read that throws ends it earlier.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This worker stops after MAX_REOPEN_COUNT + 2
                                                                                // incomplete reads.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Logged for each incomplete attempt below the
                                                                            // limit.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // Blocks the worker's thread for one second before
                                                                            // it reads again.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // Only the first completion wins.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // Awaiting this continuation cannot throw.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This throws when no client succeeds in time.
                                                            RawDataPack batchResult;
                                                            // The cleanup below runs on success and on failure.
                                                            try
                                                            {
                                                                // Returns the winning pack or throws a cancellation.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // Workers are awaited after cancellation, with
                                                                // faults swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Disposed only after every task has finished.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Success only.
                                                            batchItems = batchResult;

                                                            foreach (var data in batchItems)
                                                            {
                                                                // Newer values replace older ones in the station
                                                                // pack.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Only this message reaches the station's warning.
                                                            // The inner exception is kept but never logged.
                                                            exceptions.Add(new Exception($"{host}: Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // Placeholders are made for all points of all groups
                                                            // of the chunk.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Coil failures always give DT_NONE.
                                                                var _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop breaks out of the chunk loop.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // This is posted to realtime whatever the result.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the coil chunks.
                                                break;
                                            // Holding registers of the general pass. A failed
                                            // DT_多位 point keeps its bit-array placeholder.
                                            case RegisterType.HoldingRegister://保持寄存器（bool，位域图）
                                                {
                                                    // Starts empty and is replaced by each winning pack.
                                                    var batchItems = new RawDataPack(sid);
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause ends the holding-register chunks of this
                                                        // station.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // Timeouts and other throws in the race or the merge
                                                        // end up in the catch below.
                                                        try
                                                        {
                                                            // This has the same race as the other branches,
                                                            // using ReadHoldingRegisters.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The chunk's interval starts here.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            // Shutting down the transceiver through Token also
                                                            // ends this race.
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Completes pollTCS as cancelled when the linked
                                                            // token fires before any worker wins.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client present when ToList runs.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    // Counts incomplete reads for this client only.
                                                                    int cc = 0;
                                                                    // Cancellation is noticed only here, after the
                                                                    // current read and sleep.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadHoldingRegister(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Exactly one key per point is required.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // A pack whose key count differs from the chunk's
                                                                        // point count is retried.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // The worker gives up once cc exceeds
                                                                            // ReadRetryTimes.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This ends only this worker.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Logged for each incomplete attempt.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // A one-second pause per failed attempt.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // The first complete pack resolves the chunk.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation hides worker faults.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // A timeout or cancellation throws here.
                                                            RawDataPack batchResult;
                                                            // The cleanup runs whether the await succeeds or
                                                            // not.
                                                            try
                                                            {
                                                                // Throws a cancellation when no client wins in time.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // This waits for all workers, with faults swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Every task has finished before disposal.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Success only.
                                                            batchItems = batchResult;

                                                            foreach (var data in batchItems)
                                                            {
                                                                // Replaces older values for the same point id.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Kept with its register type, first group address
                                                            // and group count for the station's warning.
                                                            exceptions.Add(new Exception($"{host} : Poll {pm.Key} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            // Placeholders cover every point of the chunk.
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                RawPointData _rawData = null;
                                                                // Failed multi-bit points keep their bit layout and
                                                                // descriptions. Other types become DT_NONE.
                                                                if (item.DataType == DataType.DT_多位)
                                                                {
                                                                    // The bit layout comes from BitArray and
                                                                    // BitArrayDescription2. It is null when the point
                                                                    // has no BitArray.
                                                                    _rawData = RawPointData.From(DataType.DT_多位, null, null, item.BitArray != null ? new BitArrayBox(item.BitArray, item.BitArrayDescription2).ToItem() : null);
                                                                }
                                                                else
                                                                {
                                                                    // Other data types become DT_NONE.
                                                                    _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                }
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop ends the chunk loop.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // This is posted to realtime whatever the result.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the holding-register
                                                // chunks.
                                                break;
                                            // Input registers of the general pass, read with
                                            // PollHelper.ReadInputRegisters.
                                            case RegisterType.InputRegister://输入寄存器（bool，位域图）
                                                {
                                                    // Replaced by each winning pack and filled with
                                                    // placeholders on failure.
                                                    var batchItems = new RawDataPack(sid);
                                                    foreach (var _pm in pm.Value)
                                                    {
                                                        // A pause ends the input-register chunks.
                                                        if (await WaitPollPauseSubmitState()) break;

                                                        // The race and the merge are covered by the catch
                                                        // below.
                                                        try
                                                        {
                                                            // This reads input registers, and failed multi-bit
                                                            // points are handled as in the holding register
                                                            // branch.
                                                            var pollTCS = new TaskCompletionSource<RawDataPack>();
                                                            // The interval for this chunk starts here.
                                                            using var cts = new CancellationTokenSource(SUSPENDPOOL_CHECK_INTERVAL);
                                                            // Linked to Token, so a shutdown ends the race too.
                                                            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, Token);
                                                            // Cancels pollTCS when no worker wins before the
                                                            // linked token fires.
                                                            using var registration = pollCts.Token.Register(() => pollTCS.TrySetCanceled());

                                                            //同时接收多个设备的请求
                                                            var tasks = _server.Clients.Values.Select(client =>
                                                            {
                                                                // One worker per client in the snapshot.
                                                                return Task.Factory.StartNew(() =>
                                                                {
                                                                    // Incomplete-read counter for this worker.
                                                                    int cc = 0;
                                                                    // The only cancellation check between attempts.
                                                                    while (!pollCts.IsCancellationRequested)
                                                                    {
                                                                        // 每隔一段时间尝试轮巡数据，直至收集到数据
                                                                        var values = PollHelper.ReadInputRegisters(commId, _pm, client, pollCts.Token).GetAwaiter().GetResult();
                                                                        //generalPoints中批量的读取了数据，这里使用StringBuffer批量的读数据
                                                                        // Exactly one key per point is required.
                                                                        var tempPack = new RawDataPack(sid, values.ToDictionary(i => i.pointId, i => (object)i.data));
                                                                        // Requires exactly one key per point of the chunk.
                                                                        if (tempPack == null || tempPack.Keys.Count != _pm.Sum(i => i.Item2.Count))
                                                                        {
                                                                            // The worker gives up after ReadRetryTimes + 2
                                                                            // incomplete reads.
                                                                            if (cc > ReadRetryTimes)
                                                                            {
                                                                                //脚本工具使用
                                                                                logger.LogWarning("{host} : Poll data is empty! has ticks {ticks},will wait to reopen poll.", host, ticks);
                                                                                // This worker gives up, and the chunk waits on
                                                                                // another client or the timeout.
                                                                                throw new Exception("Poll data is empty!");
                                                                            }
                                                                            // Logged for each incomplete attempt.
                                                                            logger.LogInformation("{host}: Poll data is empty! has ticks {ticks}", host, ticks);
                                                                            cc++;
                                                                            ticks++;
                                                                            // One second between this client's attempts.
                                                                            Thread.Sleep(1000);
                                                                            continue;
                                                                        }
                                                                        cc = 0;
                                                                        // Only the first completion counts.
                                                                        pollTCS.TrySetResult(tempPack);
                                                                        break;
                                                                    }
                                                                }, pollCts.Token);
                                                            }).ToList();

                                                            // The continuation swallows worker faults.
                                                            var allTasks = Task.WhenAll(tasks).ContinueWith(t => { return; });

                                                            // This throws when no client succeeds in time.
                                                            RawDataPack batchResult;
                                                            // The cleanup runs on both outcomes.
                                                            try
                                                            {
                                                                // Throws a cancellation when the chunk times out or
                                                                // Token is cancelled.
                                                                batchResult = await pollTCS.Task;
                                                            }
                                                            finally
                                                            {
                                                                // 超时取消通知
                                                                pollCts.Cancel();
                                                                // All workers are awaited, with faults swallowed.
                                                                await Task.WhenAll(tasks.Concat(new[] { allTasks })).ContinueWith(t => { return; });
                                                                // Disposed only after every task has completed.
                                                                tasks.ForEach(t => t.Dispose());
                                                            }
                                                            // Success only.
                                                            batchItems = batchResult;

                                                            foreach (var data in batchItems)
                                                            {
                                                                // Newer values replace older ones for the same point
                                                                // id.
                                                                rawDataPack.AddOrUpdate(data.Key, data.Value, (k, v) => data.Value);
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // This message names the comm id rather than the
                                                            // register type.
                                                            exceptions.Add(new Exception($"{host} : Poll {commId} start at address {_pm[0].Item1} with {_pm.Count} points failed!", ex));
                                                            foreach (var item in _pm.SelectMany(i => i.Item2))
                                                            {
                                                                // Assigned in one of the two branches below.
                                                                RawPointData _rawData = null;
                                                                // Failed multi-bit points keep their bit layout.
                                                                // Other types become DT_NONE.
                                                                if (item.DataType == DataType.DT_多位)
                                                                {
                                                                    // A multi-bit point keeps its bit layout when
                                                                    // BitArray is set. Otherwise null is passed for it.
                                                                    _rawData = RawPointData.From(DataType.DT_多位, null, null, item.BitArray != null ? new BitArrayBox(item.BitArray, item.BitArrayDescription2).ToItem() : null);
                                                                }
                                                                else
                                                                {
                                                                    // Other data types become DT_NONE.
                                                                    _rawData = RawPointData.From(DataType.DT_NONE, null, null, null);
                                                                }
                                                                rawDataPack.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                                batchItems.AddOrUpdate(item.PointId, _rawData, (k, v) => _rawData);
                                                            }
                                                            // A manual stop ends the chunk loop.
                                                            if (ex is BreakDoTimesException && ex.Message.Equals("Manual stop")) { break; }
                                                        }
                                                        finally
                                                        {
                                                            // This is posted to realtime whatever the result.
                                                            rtDataFlow.Post(batchItems);
                                                        }
                                                    }
                                                }
                                                // Leaves the switch after the input-register chunks.
                                                break;
                                            // Register types outside the four handled ones are
                                            // skipped without reads or posts.
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors outside the chunks are collected here, so timing, the
                                // history post and error logging still run.
                                exceptions.Add(ex);
                            }
                            // The elapsed time covers every chunk of this station's general poll,
                            // including timeouts and pauses.
                            watch.Stop();
                            // Only a station pack holding more than one point is sent to history.
                            if (rawDataPack.Keys.Count > 1)
                            {
                                // Logged only when the pack goes to history.
                                logger.LogInformation("{local}: Poll {unitid} take time {sp}", host, commId, watch.Elapsed);
                                // The second history pack this station may produce in one cycle,
                                // after the status pass.
                                dbDataFlow.Post(rawDataPack);
                            }

                            // 处理异常信息
                            if (exceptions.Count > 0)
                            {
                                // Only the Message of each collected exception is logged. Inner
                                // exceptions are left out.
                                var msg = new StringBuilder();
                                foreach (var exception in exceptions)
                                {
                                    _ = msg.AppendLine(exception.Message);
                                }
                                // Same shape as the status-pass warning, but with "poll" instead
                                // of "status poll", so the two passes can be told apart in the
                                // log.
                                logger.LogWarning("{host}: Some errors happens in poll. Poll Id:{commId} failed!{nl}{detials}", host, commId, Environment.NewLine, msg);
                            }
                        }
                        else
                        {
                            // Unlike the status pass, a lookup failure here does not affect the
                            // cleanup, because onlineIds is already settled.
                            logger.LogWarning("{local}: Not found points,pass polling.", host);
                        }
                    }

                    // Stations outside onlineIds are the ones whose status read failed or came
                    // back offline. Their monitors and realtime data are cleared here, after both
                    // passes have finished, unless a pause stopped the status pass.
                    foreach (var item in onlines.Where(_ => !statusPaused).ExceptBy(onlineIds.Distinct(), i => i.stationId))
                    {
                        // ExceptBy yields at most one station per stationId, so stations that
                        // share a stationId are cleaned through the first of them only. Deletions
                        // run one after another, and a throw leaves the rest untouched and
                        // propagates out of PollingCore after pollState is reset.
                        await realTimeDataCenter.DeleteMonitors(item.id);
                        // Runs after the monitor deletion for the same station id.
                        await realTimeDataCenter.DeleteStationRtData(item.id);
                    }
                }
                finally
                {
                    // This reset must stay in the finally block. If a poll throws and the flag
                    // stays at 1, every later call logs "busy" and never polls again.
                    pollState = 0;
                }
            }
            else
            {
                // Logged at trace level only. The returned task is already complete, so the caller
                // cannot tell a skipped cycle from a finished one.
                logger.LogTrace("Data acquisition is busy.");
            }
        }
    }
}
