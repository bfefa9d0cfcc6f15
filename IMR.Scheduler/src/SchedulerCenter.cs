/*
 * Keeps one lazily created Quartz scheduler behind a static instance and schedules two kinds of
 * jobs on it. One kind runs a TimerCallback and the other runs compiled C# script text. Each add
 * method builds a job keyed by the entity's JobName and JobGroup, picks a cron or simple trigger
 * from TriggerType, and schedules the pair. Any exception is caught and reported as a false
 * result. Script jobs replace an existing job with the same key, and DeleteScriptJobsAsync clears
 * the "Script" group.
 */
using Ixvino.IMR;

using Microsoft.CodeAnalysis.CSharp.Scripting;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace IMR.Scheduler
{
    public class SchedulerCenter
    {
        /// <summary>
        /// Set once by the static constructor, so every caller shares the same scheduler.
        /// </summary>
        public static  readonly SchedulerCenter Instance;
        static SchedulerCenter()
        {
            Instance = new SchedulerCenter();
        }

        /// <summary>
        /// Null until the Scheduler getter first runs; after that the getter returns this same
        /// instance.
        /// </summary>
        IScheduler _scheduler;

        IScheduler Scheduler
        {
            get
            {
                if (_scheduler != null)
                    return _scheduler;

                NameValueCollection properties = new NameValueCollection();
                // A pool of 10 threads limits how many jobs can run at the same moment.
                properties["quartz.threadPool.ThreadCount"] = "10";
                StdSchedulerFactory factory = new StdSchedulerFactory(properties);
                // Blocks on the factory task so the getter can stay synchronous.
                _scheduler = factory.GetScheduler().Result;
                _scheduler.Start();
                return _scheduler;
            }
        }
        /// <summary>
        /// 添加一个计划任务
        /// </summary>
        public async Task<bool> AddScheduleAchiveJobAsync(ScheduleEntity entity, TimerCallback timerCallback)
        {
            try
            {
                JobKey jobKey = new JobKey(entity.JobName, entity.JobGroup);
                // The key "timercallback" must match the key AchiveJob reads back.
                Dictionary<string, TimerCallback> timercallDic = new Dictionary<string, TimerCallback> { { "timercallback", timerCallback } };
                IJobDetail job = JobBuilder.CreateForAsync<AchiveJob>()
                  .SetJobData(new JobDataMap(timercallDic))
                  .WithDescription(entity.Description)
                  .WithIdentity(entity.JobName, entity.JobGroup)
                  .Build();
                ITrigger achiveTrigger;
                // Any other TriggerType, including None, gets a simple trigger.
                if (entity.TriggerType == TriggerTypeEnum.Cron)
                {
                    achiveTrigger = CreateCronTrigger(entity);
                }
                else
                {
                    achiveTrigger = CreateSimpleTrigger(entity);
                }
                // Quartz rejects a job key that is already stored, so adding the same name and
                // group twice makes this method return false.
                await Instance.Scheduler.ScheduleJob(job, achiveTrigger);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// 添加一个脚本计划任务
        /// </summary>
        public async Task<bool> AddScheduleScriptJobAsync(ScheduleEntity entity,string code)
        {
            try
            {
                JobKey jobKey = new JobKey(entity.JobName, entity.JobGroup);
                // Deleting the existing job first lets a call with the same name and group replace
                // the earlier script.
                if (await this.Scheduler.CheckExists(jobKey))
                {
                    Console.WriteLine("删除计划任务组{0}的任务{1}", entity.JobGroup, entity.JobName);
                    await Instance.Scheduler.DeleteJob(jobKey);
                }

                // construct job info
                ISchedulerFactory factory = new StdSchedulerFactory();
                IScheduler scheduler = await factory.GetScheduler();
                
                // The text of script.csx from the application folder is placed before the caller's
                // code. If the file is missing, this throws and the method returns false.
                string dllRef = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "script.csx"));
                string runningCode = dllRef + code;
                var script = CSharpScript.Create<bool>(runningCode);
                // CreateDelegate compiles the script now, so compile errors surface here and give
                // a false result. Code that fails to compile is never scheduled.
                var runner = script.CreateDelegate();
                // The key "code" must match the key ScriptJob reads back.
                Dictionary<string, Microsoft.CodeAnalysis.Scripting.ScriptRunner<bool>> codeDir = new Dictionary<string, Microsoft.CodeAnalysis.Scripting.ScriptRunner<bool>> { { "code", runner } };
                IJobDetail job = JobBuilder.CreateForAsync<ScriptJob>()
                    .SetJobData(new JobDataMap(codeDir))
                    .WithDescription(entity.Description)
                    .WithIdentity(entity.JobName, entity.JobGroup)
                    .Build();
                ITrigger scriptTrigger;
                if (entity.TriggerType == TriggerTypeEnum.Cron)
                {
                    scriptTrigger = CreateCronTrigger(entity);
                }
                else
                {
                    scriptTrigger = CreateSimpleTrigger(entity);
                }
                await Instance.Scheduler.ScheduleJob(job, scriptTrigger);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 删除全部脚本计划任务
        /// </summary>
        public async Task DeleteScriptJobsAsync()
        {
            // Only jobs added with JobGroup "Script" are removed; jobs in other groups stay
            // scheduled.
            await Scheduler.DeleteJobs(await Scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals("Script")));
        }

        private ITrigger CreateCronTrigger(ScheduleEntity entity)
        {
            // The trigger shares the job's name and group. A null EndTime means no end, and an
            // invalid Cron string throws, which the caller reports as false.
            return TriggerBuilder.Create()
                .WithIdentity(entity.JobName, entity.JobGroup)
                .StartAt(entity.BeginTime)
                .EndAt(entity.EndTime)
                .WithCronSchedule(entity.Cron)
                .ForJob(entity.JobName, entity.JobGroup)
                .Build();
        }

        private ITrigger CreateSimpleTrigger(ScheduleEntity entity)
        {
            // Quartz's repeat count does not include the first fire. For example, RunTimes 3 gives
            // 4 runs. Null or zero RunTimes repeats forever, and a null IntervalSecond throws on
            // Value.
            if (entity.RunTimes != null && entity.RunTimes > 0)
            {

                return TriggerBuilder.Create()
                    .WithIdentity(entity.JobName, entity.JobGroup)
                    .StartAt(entity.BeginTime)
                    .EndAt(entity.EndTime)
                    .WithSimpleSchedule(x => x.WithIntervalInSeconds(entity.IntervalSecond.Value)
                    .WithRepeatCount(entity.RunTimes.Value))
                    .ForJob(entity.JobName, entity.JobGroup)
                    .Build();
            }
            else
            {
                return TriggerBuilder.Create()
                .WithIdentity(entity.JobName, entity.JobGroup)
                .StartAt(entity.BeginTime)
                .EndAt(entity.EndTime)
                .WithSimpleSchedule(x => x.WithIntervalInSeconds(entity.IntervalSecond.Value)
                .RepeatForever())
                .ForJob(entity.JobName, entity.JobGroup)
                .Build();

            }
        }
    }
}
