/*
 * Quartz job that takes the compiled script delegate from its job data and awaits it. Errors,
 * including those thrown inside the script, are logged at info level.
 */
using Ixvino.IMR;

using Microsoft.CodeAnalysis.Scripting;

using Quartz;

using System;
using System.Threading.Tasks;

namespace IMR.Scheduler
{
    [DisallowConcurrentExecution]
    public class ScriptJob : IJob
    {
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                ScriptRunner<bool> runner=(ScriptRunner<bool>) (context.JobDetail.JobDataMap.Get("code"));
                // The script's bool result is not used.
                await runner.Invoke();
            }
            catch (Exception e)
            {
                LogHelper.Info(e.Message);
            }
        }          
    }
}
