/*
 * Issues the timed Modbus RTU-over-TCP reads for one poll and lets the poll loop be paused. Each
 * read links a one-second timeout with the transceiver's Token, so whichever fires first cancels
 * the PollHelper call. WaitForPollPausedAsync holds pollState at 0 while a pause is pending, then
 * sets it to 1 and completes the waiter with false, or with true if cancelled.
 */
using Autofac;
using FluentModbus;
using ValmeTor.Models;
using Microsoft.Extensions.Logging;
using System.IO.Ports;
using System.Net.Sockets;

namespace ValmeTor.Internals
{
    partial class ModbusRtuTcpClientTransceiver : DataTransceiver
    {
        async Task<(string, RawPointData)[]> ReadCoils(int commId, List<(ushort, List<CollectionPoint>)> _pm, ModbusRtuOverTcpClient _client)
        {
            using var cts1s = new CancellationTokenSource(1000);
            // The linked token is cancelled when either the 1000 ms timer or the transceiver's
            // Token fires.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cts1s.Token, Token);

            return await PollHelper.ReadCoils(commId, _pm, _client, cts.Token);
        }

        async Task<(string, RawPointData)[]> ReadDiscreteInputs(int commId, List<(ushort, List<CollectionPoint>)> _pm, ModbusRtuOverTcpClient _client)
        {
            using var cts1s = new CancellationTokenSource(1000);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cts1s.Token, Token);

            return await PollHelper.ReadDiscreteInputs(commId, _pm, _client, cts.Token);
        }

        /// <summary>
        /// One merged batch read of the poll, by register type, with the same one-second budget.
        /// </summary>
        async Task<(string, RawPointData)[]> ReadPointsAsync(ModbusRtuOverTcpClient _client, int commId, RegisterType reg, List<(ushort, List<CollectionPoint>)> _pm)
        {
            if (reg == RegisterType.Coil) return await ReadCoils(commId, _pm, _client);
            if (reg == RegisterType.Input) return await ReadDiscreteInputs(commId, _pm, _client);
            using var cts1s = new CancellationTokenSource(1000);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cts1s.Token, Token);
            // Every register type other than Coil, Input and HoldingRegister falls through to
            // reading input registers.
            return reg == RegisterType.HoldingRegister
                ? await PollHelper.ReadHoldingRegister(commId, _pm, _client, cts.Token)
                : await PollHelper.ReadInputRegisters(commId, _pm, _client, cts.Token);
        }

        void LogPollingFailed(int commId, Exception ex, int times, RegisterType reg, List<(ushort, List<CollectionPoint>)> _pm)
        {
            // Only the first address of the batch is logged, so an empty _pm makes First throw
            // here.
            logger.LogWarning(ex, "{host}: ModbusRtuTcpClientTransceiver polling status Id:{commId} {reg}:{addr} failed by times {times}! {detials}", host, commId, reg, _pm.First().Item1, times, ex.Message);
        }

        void ReleasePollWaiter(TaskCompletionSource<bool> waiter)
        {
            // TrySetResult is a no-op on an already completed waiter, so a repeated release does
            // not throw.
            waiter.TrySetResult(true);
        }

        async Task WaitForPollPausedAsync(TaskCompletionSource<bool> waiter, CancellationTokenSource cts)
        {
            while (pollPauseSubmitState != PollPauseSubmitState.None)
            {
                // Cancellation is checked once per 100 ms round, and a true result tells the
                // waiter the pause was abandoned.
                if (cts.Token.IsCancellationRequested)
                {
                    waiter.TrySetResult(true);
                    return;
                }
                pollState = 0;
                // The delay takes no token, so a cancel can go unnoticed for up to 100 ms.
                await Task.Delay(100);
            }
            pollState = 1;
            waiter.TrySetResult(false);
        }
    }
}
