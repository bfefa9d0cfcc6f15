/*
 * Quartz job that reads a TimerCallback from its job data and calls it with the trigger's UTC fire
 * time, logging any exception instead of rethrowing it.
 */
using Ixvino.IMR;

using Quartz;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace IMR.Scheduler
{
    [DisallowConcurrentExecution]
    public class AchiveJob : IJob
    {
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                TimerCallback timerCallback = (TimerCallback)(context.JobDetail.JobDataMap.Get("timercallback"));
                // The fire time reaches the callback as its state object, boxed as a
                // DateTimeOffset.
                timerCallback?.Invoke(context.FireTimeUtc);
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
        }
     }
}
