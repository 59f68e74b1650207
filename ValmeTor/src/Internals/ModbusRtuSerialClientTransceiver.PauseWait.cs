using System;
using System.Threading;
using System.Threading.Tasks;
using FluentModbus;

namespace ValmeTor.Internals;

/// <summary>
/// RTU的数据收发模块
/// </summary>
internal partial class ModbusRtuSerialClientTransceiver : DataTransceiver
{
    private async Task<bool> WaitPollPauseSubmitState()
    {
        // Whichever of the one-second delay or this five-second timeout completes the waiter first
        // sets the result; TrySetResult ignores the later one.
        using var cts = new CancellationTokenSource(5_000);
        var waiter = new TaskCompletionSource<bool>();
        using var register = cts.Token.Register(() => waiter.TrySetResult(false));

        if (this.pollPauseSubmitState != PollPauseSubmitState.None) // submit
        {
            // The poll pass gives up the link while a pause is submitted, so SuspendPool and the
            // control reads and writes after it can claim pollState.
            this.pollState = 0;
            var pauseTask = Task.Run(async () =>
            {
                await Task.Delay(1_000);
                waiter.TrySetResult(true);
            });

            var submitted = await waiter.Task;
            await pauseTask;
            return submitted;
        }

        // With no submission pending, this returns false at once without waiting.
        waiter.TrySetResult(false);
        return await waiter.Task;
    }
}
