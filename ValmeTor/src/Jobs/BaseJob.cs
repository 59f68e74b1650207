/*
 * Common base for the Quartz jobs: Execute logs a start message, hands control to the subclass's
 * OnExecute and, in a finally block, logs the stopwatch's elapsed time, even when OnExecute
 * throws.
 */
using System.Diagnostics;

using Microsoft.Extensions.Logging;

using Quartz;

namespace ValmeTor.Jobs;
abstract class BaseJob(ILogger logger) : IJob
{
    protected readonly ILogger logger = logger?? throw new ArgumentNullException(nameof(logger));

    public Task Execute(IJobExecutionContext context)
    {
        var sw=new Stopwatch();
        sw.Start();
        logger.LogInformation($"Job is executing. ");
        try{
            return OnExecute();
        }finally{
            sw.Stop();
            logger.LogInformation($"Job is executed {{elapsed}}.",sw.Elapsed);
        }
    }

    protected abstract Task OnExecute();
}
