/*
 * Quartz job that publishes a chart-sampling event through MessagePipe each time it fires;
 * DisallowConcurrentExecution keeps Quartz from overlapping runs of it.
 */
using ValmeTor.Events;

using MessagePipe;

using Microsoft.Extensions.Logging;

using Quartz;

namespace ValmeTor.Jobs;

[DisallowConcurrentExecution]
class ChartSamplingJob(ILogger<ChartSamplingJob> logger, IAsyncPublisher<ChartSamplingEventArgs> samplingPublisher) : BaseJob(logger)
{
    /// <summary>
    /// Every run publishes this same static instance.
    /// </summary>
    static ChartSamplingEventArgs argsPlacement = new ChartSamplingEventArgs();
    readonly IAsyncPublisher<ChartSamplingEventArgs> samplingPublisher = samplingPublisher?? throw new ArgumentNullException(nameof(samplingPublisher));

    protected override async Task OnExecute()
    {
        await samplingPublisher.PublishAsync(argsPlacement);
    }
}
