/*
 * Pauses a Modbus TCP client's polling by atomically claiming a pause-request flag and a poll
 * lock, both fields shared with polling code, then setting the Modbus status; a helper waits up to
 * five seconds for a pending pause.
 */
#nullable disable

using CoreLib.Exceptions;
using CoreLib.Utils;
using FluentModbus;
using ValmeTor.Models;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ValmeTor.Internals
{
    internal partial class ModbusRtuTcpClientTransceiver : DataTransceiver
    {
        internal override async Task SuspendPool(bool io, CancellationToken cancellationToken)
        {
            // && binds tighter than ||, so it throws on either null or when both connection checks
            // fail.
            if (mbTcpClient is null || client is null || !(client?.IsConnected ?? false) &&
                client?.Socket?.IsConnected() != true)
            {
                throw new VerifyException(Resources.Language.Resources.Err_Tcp_Client_Not_Connected);
            }

            // Gives readWritePasueTimes + 1 tries, 10 ms apart while another request is pending.
            for (int i = 0; i <= readWritePasueTimes; ++i)
            {
                if (Interlocked.Exchange(ref pollPauseSubmitState, PollPauseSubmitState.Request) != PollPauseSubmitState.None)
                {
                    await Task.Delay(10, cancellationToken);
                    continue;
                }

                // An exchange returning 0 means this call took the poll lock, released on the next
                // line.
                while (Interlocked.Exchange(ref pollState, 1) == 1)
                {
                    await Task.Delay(10, cancellationToken);
                }

                pollState = 0;
                mbTcpClient.ModbusStatus = io ? ModbusStatus.Stopping : ModbusStatus.Stopped;
                // Waits until either connection check reports connected.
                while (!(client?.IsConnected ?? false) && client?.Socket?.IsConnected() != true)
                {
                    await Task.Delay(SUSPENDPOOL_CHECK_INTERVAL, cancellationToken);
                }

                return;
            }

            throw new InvalidOperationException("Data acquisition is busy.");
        }

        private async Task<bool> WaitPollPauseSubmitState()
        {
            // After 5000 ms waiter is cancelled, so awaiting it throws rather than hanging.
            using var cts = new CancellationTokenSource(5000);
            var waiter = new TaskCompletionSource<bool>();
            using var registration = cts.Token.Register(() => waiter.TrySetCanceled());

            // Without a pending request it returns false at once.
            if (pollPauseSubmitState != PollPauseSubmitState.None)
            {
                var waitTask = Task.Run(() => WaitForPollPausedAsync(waiter, cts));
                var result = await waiter.Task;
                await waitTask;
                return result;
            }

            waiter.TrySetResult(false);
            return await waiter.Task;
        }
    }
}
