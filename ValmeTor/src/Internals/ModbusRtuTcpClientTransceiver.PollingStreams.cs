/*
 * Polls one register group in an endless loop over a Modbus RTU-over-TCP connection, with one
 * iterator for each function code that differ only in which PollHelper read they call. Each
 * iterator opens its own client and wraps the read in the retry policy from GetRetryAsyncPolicy.
 * On every PeriodicTimer tick it reports the batch through onNewData and also yields it to the
 * caller. Cancelling the shared Token ends every loop, while a read that still fails after its
 * retries goes to onPollingFailed and ends only that stream; the finally block disposes the client
 * on each exit path.
 */
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace ValmeTor.Internals;

internal partial class ModbusRtuTcpClientTransceiver : DataTransceiver
{
    /// <summary>
    /// pm supplies only its key, used for PollInterval and the log text, while _pm is the group
    /// actually read. The stream is lazy, so nothing connects until enumeration starts. It ends
    /// when Token is cancelled, because WaitForNextTickAsync then throws OperationCanceledException
    /// and nothing here catches it, or after the first read that runs out of retries.
    /// </summary>
    private async IAsyncEnumerable<(string id, RawPointData rawData)[]> PollingHoldingRegister_FC3(int commId, KeyValuePair<RegisterType, List<List<(ushort pt, List<CollectionPoint> points)>>> pm, List<(ushort pt, List<CollectionPoint> points)> _pm)
    {
        using var _client = new ModbusRtuOverTcpClient();

        try
        {
            // The port is held as a string and parsed at each connect, so a non-numeric or
            // out-of-range value throws here before any polling, and only the finally block runs.
            await _client.ConnectAsync(host, ushort.Parse(port), Token);

            // Fresh token sources are made on every call, so each retry attempt gets its own 1 000
            // ms budget instead of sharing one, and the linked token also trips as soon as Token
            // is cancelled.
            async Task<(string id, RawPointData rawData)[]> getData()
            {
                using var timeoutTokenSource = new CancellationTokenSource(1_000);
                using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, Token);

                return await PollHelper.ReadHoldingRegister(commId, _pm, _client, linkedCancellationTokenSource.Token);
            }

            // The callback only logs: times is the attempt count passed in by the policy, and the
            // address logged is the first register of the group.
            var policy = GetRetryAsyncPolicy((ex, times) =>
                 {
                     logger.LogWarning(ex, """
                    {host}: ModbusRtuTcpClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}
                    """, host, commId, pm.Key, _pm.First().pt, times, ex.Message);
                 });

            // The first tick comes one interval after start, so with PollInterval 500 the first
            // read happens about 500 ms in, not at once. Ticks are not queued: if a read plus the
            // consumer take longer than the interval, the next wait returns once and the loop
            // carries on.
            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pm.Key.PollInterval));
            while (await timer.WaitForNextTickAsync(Token))
            {
                (string id, RawPointData rawData)[] result;

                // C# forbids yield return inside a try that has a catch, so the batch is stored in
                // the outer variable and yielded after the try; as a result onNewData runs before
                // the consumer sees the batch.
                try
                {
                    result = await policy.ExecuteAsync(getData);
                    onNewData(result);
                }
                catch (Exception ex)
                {
                    // This is reached once the policy gives up or onNewData throws, and the break
                    // ends the stream normally, so the consumer sees completion rather than an
                    // exception.
                    onPollingFailed(ex);
                    break;
                }
                yield return result;
            }
        }
        finally
        {
            // This also runs when the consumer stops enumerating early.
            _ = _client.TryDispose();
        }
    }

    /// <summary>
    /// Same flow as the holding-register stream, but ReadCoils reads only the first entry of _pm.
    /// </summary>
    private async IAsyncEnumerable<(string id, RawPointData rawData)[]> PollingCoils_FC1(int commId, KeyValuePair<RegisterType, List<List<(ushort pt, List<CollectionPoint> points)>>> pm, List<(ushort pt, List<CollectionPoint> points)> _pm)
    {
        using var _client = new ModbusRtuOverTcpClient();

        try
        {
            await _client.ConnectAsync(host, ushort.Parse(port), Token);

            async Task<(string id, RawPointData rawData)[]> getData()
            {
                using var timeoutTokenSource = new CancellationTokenSource(1_000);
                using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, Token);

                return await PollHelper.ReadCoils(commId, _pm, _client, linkedCancellationTokenSource.Token);
            }

            var policy = GetRetryAsyncPolicy((ex, times) =>
                 {
                     logger.LogWarning(ex, """
                    {host}: ModbusRtuTcpClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}
                    """, host, commId, pm.Key, _pm.First().pt, times, ex.Message);
                 });

            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pm.Key.PollInterval));
            while (await timer.WaitForNextTickAsync(Token))
            {
                (string id, RawPointData rawData)[] result;

                try
                {
                    result = await policy.ExecuteAsync(getData);
                    onNewData(result);
                }
                catch (Exception ex)
                {
                    onPollingFailed(ex);
                    break;
                }
                yield return result;
            }
        }
        finally
        {
            _ = _client.TryDispose();
        }
    }

    /// <summary>
    /// Same flow as the coil stream, with the bits read as discrete inputs.
    /// </summary>
    private async IAsyncEnumerable<(string id, RawPointData rawData)[]> PollingDiscreteInputs_FC2(int commId, KeyValuePair<RegisterType, List<List<(ushort pt, List<CollectionPoint> points)>>> pm, List<(ushort pt, List<CollectionPoint> points)> _pm)
    {
        using var _client = new ModbusRtuOverTcpClient();

        try
        {
            await _client.ConnectAsync(host, ushort.Parse(port), Token);

            async Task<(string id, RawPointData rawData)[]> getData()
            {
                using var timeoutTokenSource = new CancellationTokenSource(1_000);
                using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, Token);

                return await PollHelper.ReadDiscreteInputs(commId, _pm, _client, linkedCancellationTokenSource.Token);
            }

            var policy = GetRetryAsyncPolicy((ex, times) =>
                 {
                     logger.LogWarning(ex, """
                    {host}: ModbusRtuTcpClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}
                    """, host, commId, pm.Key, _pm.First().pt, times, ex.Message);
                 });

            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pm.Key.PollInterval));
            while (await timer.WaitForNextTickAsync(Token))
            {
                (string id, RawPointData rawData)[] result;

                try
                {
                    result = await policy.ExecuteAsync(getData);
                    onNewData(result);
                }
                catch (Exception ex)
                {
                    onPollingFailed(ex);
                    break;
                }
                yield return result;
            }
        }
        finally
        {
            _ = _client.TryDispose();
        }
    }

    /// <summary>
    /// Same flow as the holding-register stream, with the same block-or-single-group rule applied
    /// to input registers.
    /// </summary>
    private async IAsyncEnumerable<(string id, RawPointData rawData)[]> PollingInputRegisters_FC4(int commId, KeyValuePair<RegisterType, List<List<(ushort pt, List<CollectionPoint> points)>>> pm, List<(ushort pt, List<CollectionPoint> points)> _pm)
    {
        using var _client = new ModbusRtuOverTcpClient();

        try
        {
            await _client.ConnectAsync(host, ushort.Parse(port), Token);

            async Task<(string id, RawPointData rawData)[]> getData()
            {
                using var timeoutTokenSource = new CancellationTokenSource(1_000);
                using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutTokenSource.Token, Token);

                return await PollHelper.ReadInputRegisters(commId, _pm, _client, linkedCancellationTokenSource.Token);
            }

            var policy = GetRetryAsyncPolicy((ex, times) =>
                 {
                     logger.LogWarning(ex, """
                    {host}: ModbusRtuTcpClientTransceiver polling Id:{commId} {reg}:{addr} failed by times {times}! {detials}
                    """, host, commId, pm.Key, _pm.First().pt, times, ex.Message);
                 });

            var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pm.Key.PollInterval));
            while (await timer.WaitForNextTickAsync(Token))
            {
                (string id, RawPointData rawData)[] result;

                try
                {
                    result = await policy.ExecuteAsync(getData);
                    onNewData(result);
                }
                catch (Exception ex)
                {
                    onPollingFailed(ex);
                    break;
                }
                yield return result;
            }
        }
        finally
        {
            _ = _client.TryDispose();
        }
    }

}
