/*
 * Polls one Modbus RTU slave on a serial port and publishes what it reads as a keyed dictionary in
 * RawData. Each public polling method connects the shared ModbusRtuClient if needed, walks the
 * groups in _points by register type, and merges the keyed results into a fresh local dictionary.
 * That dictionary replaces RawData only after the pass finishes. The methods differ in which
 * register types they read, where failures are caught, whether each group goes through
 * PollHelper.Resilient with a one-second timeout, and whether they wait _pollingInterval
 * afterwards. The private helpers at the end send one batch of single-register requests per group
 * with a five-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using FluentModbus;
using ValmeTor.Interfaces;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;

#nullable enable

namespace ValmeTor.Internals
{
    /// <summary>
    /// Talks to the unit _com.commId on _com.port through one client that lives as long as the
    /// object; every polling method writes its whole result to RawData at once.
    /// </summary>
    internal class ModbusRtuSerialClientTransceiver : DataTransceiver
    {
        /// <summary>
        /// Created once and reused by every polling method; each method connects it only when
        /// IsConnected is false, so a dropped link is reopened on the next call.
        /// </summary>
        private readonly ModbusRtuClient _client;
        /// <summary>
        /// Milliseconds that the delaying variants wait after each pass, fixed at construction.
        /// </summary>
        private readonly int _pollingInterval;

        public ModbusRtuSerialClientTransceiver(IDataIOProcessor commHandle) : base(commHandle)
        {
            _client = new ModbusRtuClient();
            // Sets a floor of 100 ms on the interval: a poll of 0 or 50 gives 100, while 250 stays
            // 250.
            _pollingInterval = _com.poll <= 100 ? 100 : _com.poll;
        }

        /// <summary>
        /// Reads all four register types and catches failures per register type, so a failing type
        /// is logged and the others still reach RawData. There is no outer handler and no delay: if
        /// Connect throws, the exception reaches the caller and RawData keeps its old value.
        /// </summary>
        public async Task ModbusRtu_V571(CancellationToken token)
        {
            if (!_client.IsConnected)
            {
                _client.Connect(_com.port, new SerialParameters { BaudRate = _com.baudRate });
            }

            // Built fresh each pass and assigned only at the end, so RawData never holds a
            // half-filled pass; a key seen in two groups keeps the later value.
            var localData = new Dictionary<string, RawPointData>();

            foreach (var pm in _points)
            {
                try
                {
                    switch (pm.Key)
                    {
                        case RegisterType.Coil:
                            // ReadCoils has no catch of its own, so one failing group ends the
                            // call and also discards the coil groups it had already read.
                            var coils = await ReadCoils(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in coils)
                            {
                                // Keys carry the register type's prefix, so entries of different
                                // register types at the same address are kept apart.
                                localData[k] = v;
                            }

                            break;
                        case RegisterType.DiscreteInput:
                            var discreteInputs = await ReadDiscreteInputs(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in discreteInputs)
                            {
                                localData[k] = v;
                            }

                            break;
                        case RegisterType.InputRegister:
                            var inputRegisters = await ReadInputRegisters(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in inputRegisters)
                            {
                                localData[k] = v;
                            }

                            break;
                        case RegisterType.HoldingRegister:
                            var holdingRegisters = await ReadHoldingRegister(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in holdingRegisters)
                            {
                                localData[k] = v;
                            }

                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Logs the first address of the first group of this register type, which need
                    // not be the address that failed.
                    logger.LogWarning(ex, "{port}: PD-{commId} {reg}:{addr} 读取失败:{detials}"
                        , _com.port, _com.commId, pm.Key, pm.Value.First().First().Item1, ex.Message);
                }
            }

            RawData = localData;
        }


        /// <summary>
        /// Same per-type isolation as ModbusRtu_V571, with holding and input registers read first,
        /// but inside an outer handler and followed by a wait of _pollingInterval. Because the wait
        /// sits in finally, a failing pass waits just as long as a successful one.
        /// </summary>
        public async Task ModbusRtu_V573(CancellationToken token)
        {
            try
            {
                if (!_client.IsConnected)
                    _client.Connect(_com.port, new SerialParameters { BaudRate = _com.baudRate });

                var localData = new Dictionary<string, RawPointData>();

                foreach (var pm in _points)
                {
                    try
                    {
                        switch (pm.Key)
                        {
                            case RegisterType.HoldingRegister:
                                var holdingRegisters = await ReadHoldingRegister(_com.commId, pm.Value, _client);

                                foreach (var (k, v) in holdingRegisters)
                                {
                                    localData[k] = v;
                                }

                                break;
                            case RegisterType.InputRegister:
                                var inputRegisters = await ReadInputRegisters(_com.commId, pm.Value, _client);


                                foreach (var (k, v) in inputRegisters)
                                {
                                    localData[k] = v;
                                }

                                break;
                            case RegisterType.Coil:
                                var coils = await ReadCoils(_com.commId, pm.Value, _client);

                                foreach (var (k, v) in coils)
                                {
                                    localData[k] = v;
                                }

                                break;
                            case RegisterType.DiscreteInput:
                                var discreteInputs = await ReadDiscreteInputs(_com.commId, pm.Value, _client);

                                foreach (var (k, v) in discreteInputs)
                                {
                                    localData[k] = v;
                                }

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "{port}: PD-{commId} {reg}:{addr} 读取失败:{detials}"
                            , _com.port, _com.commId, pm.Key, pm.Value.First().First().Item1, ex.Message);
                    }
                }

                RawData = localData;
            }
            catch (Exception ex)
            {
                // Only failures outside the per-type try reach here, such as Connect throwing;
                // RawData then keeps the previous pass's data.
                logger.LogWarning(ex, "{port}: PD:{commId} 事务失败:{detials}", _com.port, _com.commId, ex.Message);
            }
            finally
            {
                // Cancelling _com.Token ends the wait early with a TaskCanceledException that
                // leaves the method, after any catch above has already run.
                await Task.Delay(_pollingInterval, _com.Token);
            }
        }

        /// <summary>
        /// Reads each group separately through PollHelper.Resilient rather than one helper call per
        /// register type, so a failure affects only that group's results; the callback logs each
        /// failure with the count PollHelper.Resilient passes it.
        /// </summary>
        public async Task ModbusRtu_V573_Resilient(CancellationToken token)
        {
            try
            {
                if (!_client.IsConnected)
                    _client.Connect(_com.port, new SerialParameters { BaudRate = _com.baudRate });

                // Copied once so every lambda below captures the same unit id for the whole pass.
                var commId = _com.commId;
                var localData = new Dictionary<string, RawPointData>();

                foreach (var pm in _points)
                {
                    // The switch expression below has no default arm, so a register type outside
                    // its four arms makes it throw; the outer catch logs that and RawData is not
                    // replaced this pass.
                    foreach (var _pm in pm.Value)
                    {
                        (string key, RawPointData rawData)[] results = pm.Key switch
                        {
                            RegisterType.HoldingRegister => await PollHelper.Resilient(async () =>
                            {
                                // A new one-second timeout is made on each call of the lambda, so
                                // every attempt gets its own budget.
                                using var s = new CancellationTokenSource(1000);
                                // Linking with Token lets either the one-second timeout or Token
                                // cancel the read.
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                // PollHelper.ReadHoldingRegister receives a single group, unlike
                                // the private ReadHoldingRegister below, which takes every group
                                // of the type.
                                return await PollHelper.ReadHoldingRegister(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                // Logs the first address of the group whose read failed, along
                                // with the failure count.
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                            RegisterType.InputRegister => await PollHelper.Resilient(async () =>
                            {
                                using var s = new CancellationTokenSource(1000);
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                return await PollHelper.ReadInputRegisters(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                            RegisterType.Coil => await PollHelper.Resilient(async () =>
                            {
                                using var s = new CancellationTokenSource(1000);
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                return await PollHelper.ReadCoils(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                            RegisterType.DiscreteInput => await PollHelper.Resilient(async () =>
                            {
                                using var s = new CancellationTokenSource(1000);
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                return await PollHelper.ReadDiscreteInputs(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                        };

                        // Entries from later groups overwrite earlier ones with the same key.
                        foreach (var (k, v) in results)
                        {
                            localData[k] = v;
                        }
                    }
                }

                RawData = localData;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{port}: PD-{commId} 事务失败:{detials}", _com.port, _com.commId, ex.Message);
            }
            finally
            {
                // Runs after success and failure alike; cancelling _com.Token here throws out of
                // the method.
                await Task.Delay(_pollingInterval, _com.Token);
            }
        }

        /// <summary>
        /// Reads only holding and input registers and has no per-type handler. An exception from
        /// ReadHoldingRegister reaches the outer catch and skips the RawData update for the whole
        /// pass. Input-register groups fail one at a time inside ReadInputRegisters instead.
        /// </summary>
        public async Task ModbusRtu_V575(CancellationToken token)
        {
            try
            {
                if (!_client.IsConnected)
                    _client.Connect(_com.port, new SerialParameters { BaudRate = _com.baudRate });

                var localData = new Dictionary<string, RawPointData>();

                foreach (var pm in _points)
                {
                    // With no default case, coil and discrete-input groups in _points are passed
                    // over without reading or logging.
                    switch (pm.Key)
                    {
                        case RegisterType.HoldingRegister:
                            var holdingRegisters = await ReadHoldingRegister(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in holdingRegisters)
                            {
                                localData[k] = v;
                            }

                            break;
                        case RegisterType.InputRegister:
                            var inputRegisters = await ReadInputRegisters(_com.commId, pm.Value, _client);

                            foreach (var (k, v) in inputRegisters)
                            {
                                localData[k] = v;
                            }

                            break;
                    }
                }

                RawData = localData;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{port}: PD-{commId} 事务失败:{detials}", _com.port, _com.commId, ex.Message);
            }
            finally
            {
                await Task.Delay(_pollingInterval, _com.Token);
            }
        }

        /// <summary>
        /// Only holding and input registers are read. Coil and discrete-input groups in _points
        /// fall to the default arm of the switch expression and are skipped.
        /// </summary>
        public async Task ModbusRtu_V575_Resilient(CancellationToken token)
        {
            try
            {
                if (!_client.IsConnected)
                    _client.Connect(_com.port, new SerialParameters { BaudRate = _com.baudRate });

                var commId = _com.commId;
                var localData = new Dictionary<string, RawPointData>();

                foreach (var pm in _points)
                {
                    foreach (var _pm in pm.Value)
                    {
                        (string key, RawPointData rawData)[] results = pm.Key switch
                        {
                            RegisterType.HoldingRegister => await PollHelper.Resilient(async () =>
                            {
                                using var s = new CancellationTokenSource(1000);
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                return await PollHelper.ReadHoldingRegister(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                // The word "status" is the only difference from the message in
                                // ModbusRtu_V573_Resilient, so log lines show which variant
                                // failed.
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling status Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                            RegisterType.InputRegister => await PollHelper.Resilient(async () =>
                            {
                                using var s = new CancellationTokenSource(1000);
                                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, Token);
                                return await PollHelper.ReadInputRegisters(commId, _pm, _client, cs.Token);
                            }, (ex, times) =>
                            {
                                logger.LogWarning(ex, "{port}: ModbusRtuSerialClientTransceiver polling status Id:{commId} {reg}:{addr} failed by times {times}! {detials}"
                                    , port, commId, pm.Key, _pm.First().Item1, times, ex.Message);
                            }),
                            _ => Array.Empty<(string key, RawPointData rawData)>(),
                        };

                        foreach (var (k, v) in results)
                        {
                            localData[k] = v;
                        }
                    }
                }

                RawData = localData;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{port}: PD-{commId} 事务失败:{detials}", _com.port, _com.commId, ex.Message);
            }
            finally
            {
                await Task.Delay(_pollingInterval, _com.Token);
            }
        }

        #region Original methods

        /// <summary>
        /// Returns keyed input-register values for every group in group order. Unlike the other
        /// three helpers it catches per group, so a failing group is logged and left out while the
        /// rest are still returned.
        /// </summary>
        private async Task<KeyValuePair<string, RawPointData>[]> ReadInputRegisters(int commId,
            List<List<(ushort, List<CollectionPoint>)>> _pm,
            ModbusRtuClient _client)
        {
            List<KeyValuePair<string, RawPointData>> kvs = new();
            foreach (var pm in _pm)
            {
                try
                {
                    // Every entry becomes its own request for one register at unit commId.
                    var requests = pm.Select(x => ((byte)commId, x.Item1, 1)).ToArray();
                    // Five seconds per group, cut short if _com.Token is cancelled first.
                    using var s = new CancellationTokenSource(5000);
                    using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, _com.Token);
                    var jp = await _client.ReadInputRegistersAsync(requests, cs.Token);
                    // Flattens all responses into one array whose i-th value is paired with the
                    // i-th entry of the group. This relies on one value per request, in request
                    // order. If fewer come back, the trailing entries get no key; if more come
                    // back, pm[i] throws and the group goes to the catch.
                    var data = jp.Response.SelectMany(x => x.Data).ToArray();
                    // Example: the group [(10, a), (11, b)] sends (id, 10, 1) and (id, 11, 1), and
                    // the two values become AI@10 and AI@11.
                    kvs.AddRange(data.Select((v, i) =>
                    {
                        var (addr, pts) = pm[i];
                        // BitConverter.GetBytes gives the value's bytes in the machine's byte
                        // order; those bytes go to ParsePointData together with the address and
                        // its point list.
                        var _rawData = RegisterType.InputRegister.ParsePointData(BitConverter.GetBytes(v), (addr, pts));
                        // Input registers use the "AI@" prefix; the other register types have
                        // their own.
                        return KeyValuePair.Create($"AI@{addr}", _rawData);
                    }));
                }
                catch (Exception ex)
                {
                    logger.LogWarning(
                       ex,
                        "{port}: PD CommId:{commId} {reg}:{addr} 事务失败:{detials}",
                        _com.port,
                        commId,
                        RegisterType.InputRegister, pm.First().Item1,
                        ex.Message);
                }
            }

            return kvs.ToArray();
        }


        /// <summary>
        /// Uses the request and pairing scheme of ReadInputRegisters with the AO@ prefix, but has
        /// no catch: an exception in any group ends the method and loses the groups already read in
        /// this call.
        /// </summary>
        private async Task<KeyValuePair<string, RawPointData>[]> ReadHoldingRegister(int commId,
            List<List<(ushort, List<CollectionPoint>)>> _pm, ModbusRtuClient _client)
        {
            List<KeyValuePair<string, RawPointData>> kvs = new();
            foreach (var pm in _pm)
            {
                // One single-register request per entry at unit commId, as in ReadInputRegisters.
                var requests = pm.Select(x => ((byte)commId, x.Item1, 1)).ToArray();

                using var s = new CancellationTokenSource(5000);
                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, _com.Token);
                var jp = await _client.ReadHoldingRegistersAsync(requests, cs.Token);
                var data = jp.Response.SelectMany(x => x.Data).ToArray();
                kvs.AddRange(data.Select((v, i) =>
                {
                    var (addr, pts) = pm[i];
                    var _rawData = RegisterType.HoldingRegister.ParsePointData(BitConverter.GetBytes(v), (addr, pts));
                    return KeyValuePair.Create($"AO@{addr}", _rawData);
                }));
            }

            return kvs.ToArray();
        }

        /// <summary>
        /// Reads coils keyed DO@address, with one single-coil request per entry and no per-group
        /// catch.
        /// </summary>
        private async Task<KeyValuePair<string, RawPointData>[]> ReadCoils(int commId,
            List<List<(ushort, List<CollectionPoint>)>> _pm, ModbusRtuClient _client)
        {
            List<KeyValuePair<string, RawPointData>> kvs = new();
            foreach (var pm in _pm)
            {
                using var s = new CancellationTokenSource(5000);
                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, _com.Token);
                // In the default unchecked context, (byte)commId keeps only the low byte, so a
                // commId of 257 addresses unit 1.
                var requests = pm.Select(x => ((byte)commId, x.Item1, 1)).ToArray();
                var jp = await _client.ReadCoilsAsync(requests, cs.Token);
                var data = jp.Response.SelectMany(x => x.Data).ToArray();
                kvs.AddRange(data.Select((v, i) =>
                {
                    var (addr, pts) = pm[i];
                    var _rawData = RegisterType.Coil.ParsePointData(BitConverter.GetBytes(v), (addr, pts));
                    return KeyValuePair.Create($"DO@{addr}", _rawData);
                }));
            }

            return kvs.ToArray();
        }

        /// <summary>
        /// Reads discrete inputs keyed DI@address, following the same scheme and failure behaviour
        /// as ReadCoils.
        /// </summary>
        private async Task<KeyValuePair<string, RawPointData>[]> ReadDiscreteInputs(int commId,
            List<List<(ushort, List<CollectionPoint>)>> _pm, ModbusRtuClient _client)
        {
            List<KeyValuePair<string, RawPointData>> kvs = new();
            foreach (var pm in _pm)
            {
                var requests = pm.Select(x => ((byte)commId, x.Item1, 1)).ToArray();
                using var s = new CancellationTokenSource(5000);
                using var cs = CancellationTokenSource.CreateLinkedTokenSource(s.Token, _com.Token);
                var jp = await _client.ReadDiscreteInputsAsync(requests, cs.Token);
                var data = jp.Response.SelectMany(x => x.Data).ToArray();
                kvs.AddRange(data.Select((v, i) =>
                {
                    var (addr, pts) = pm[i];
                    var _rawData =
                        RegisterType.DiscreteInput.ParsePointData(BitConverter.GetBytes(v), (addr, pts));
                    return KeyValuePair.Create($"DI@{addr}", _rawData);
                }));
            }

            return kvs.ToArray();
        }
        #endregion
    }
}
