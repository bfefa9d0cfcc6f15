/*
 * Registers timed jobs with the shared SchedulerCenter singleton. Start reads every KR_PROG row of
 * the four script trigger types whose DR flag is false, pairs each with its KR_PROG_CODE row, and
 * registers it as a ScheduleEntity whose interval and cron come from the row. It then adds a
 * one-second archive job. ReStartScriptJob deletes the existing script jobs and repeats the script
 * part against the path Start stored, so Start must run first. The async registrations are waited
 * on synchronously, so both methods return only after every job is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using IMR.Scheduler;
using Ixvino.IMR.Helper;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Scheduler
{
    public class Server
    {
        /// <summary>
        /// Holds the process-wide SchedulerCenter instance, so jobs added here are visible to any
        /// other code using that instance.
        /// </summary>
        private SchedulerCenter scheduler;
        /// <summary>
        /// Set by Start and reused by ReStartScriptJob; it stays null until Start has run.
        /// </summary>
        private string Dbfilepath;
        public Server()
        {
            scheduler = SchedulerCenter.Instance;
        }
        #region 计划任务
        public void Start(string dbfile)
        {
            List<KR_PROG> prog_list = new List<KR_PROG>();
            List<KR_PROG_CODE> progcode_list = new List<KR_PROG_CODE>();
            UpperDbContext updbContext = null;
            Dbfilepath = dbfile;
            LogHelper.Info("sdbfilepath：" + Dbfilepath);
            try
            {
                updbContext = new UpperDbContext(Dbfilepath);
                // Keeps rows whose DR flag is false and whose STYPE is one of the four script
                // trigger types; ToList runs the query immediately.
                prog_list = updbContext.KR_PROG.Where(row => !row.DR && (row.STYPE == KR_PROG_STYPE.ITEM_TIME_TRIGGER_SCRIPT ||
                row.STYPE == KR_PROG_STYPE.FILE_TIME_TRIGGER_SCRIPT || row.STYPE == KR_PROG_STYPE.ITEM_TRIGGER_SCRIPT || row.STYPE == KR_PROG_STYPE.FILE_TRIGGER_SCRIPT)).ToList();

                progcode_list = updbContext.KR_PROG_CODE.Where(row => !row.DR).ToList();
                foreach (KR_PROG prog in prog_list)
                {

                    // A program's code row is the KR_PROG_CODE row with the same PK; programs
                    // without one are skipped without a log entry.
                    var progcode = progcode_list.FirstOrDefault(row => row.PK == prog.PK);
                    if (progcode == null)
                        continue;
                    // SWHILEDELAY is divided by 1000 and floored at 1, so 5000 gives 5 and 300
                    // gives 1, while null leaves IntervalSecond null. Cron is built for every
                    // program but chosen as the trigger only for the file time-trigger type below.
                    ScheduleEntity schedule = new ScheduleEntity()
                    {
                        JobName = prog.SPROGCODE,
                        JobGroup = "Script",
                        IntervalSecond = prog.SWHILEDELAY == null ? null : Math.Max(1, prog.SWHILEDELAY.Value / 1000),
                        Cron = GetCronExpression(prog),
                    };
                    LogHelper.Info("Script Name: " + schedule.JobName);
                    // Other script types keep the ScheduleEntity's default TriggerType, so their
                    // Cron string is carried but not selected here.
                    if (prog.STYPE == KR_PROG_STYPE.FILE_TIME_TRIGGER_SCRIPT)
                    {
                        schedule.TriggerType = TriggerTypeEnum.Cron;
                        LogHelper.Info("CronExpression: " + schedule.Cron);
                    }
                    // Blocks until the job is added. RunSchedulerScriptAsync swallows a
                    // TaskSchedulerException, so the loop continues; any other exception ends the
                    // loop and reaches the catch below.
                    RunSchedulerScriptAsync(schedule, progcode.SCODE).GetAwaiter().GetResult();
                }


                // Added after all script jobs, with a fixed one-second interval and
                // ArchiveServer.ArchiveTimeTrigger as its callback.
                ScheduleEntity archiveSchedule = new ScheduleEntity()
                {
                    JobName = "归档变量",
                    JobGroup = "Achive",
                    IntervalSecond = 1,
                };
                LogHelper.Info("SchedulerJob Name: " + archiveSchedule.JobName);
                RunSchedulerAchiveAsync(archiveSchedule, global::IMR.Archive.ArchiveServer.ArchiveTimeTrigger).GetAwaiter().GetResult();

                updbContext.Dispose();
                GC.Collect();
            }
            catch (Exception ex)
            {
                // Every failure, including a failed database read, reaches the caller wrapped,
                // with the original kept as InnerException.
                throw new Exception("计划任务出错", ex);
            }
            finally
            {
                if (updbContext != null)
                {
                    updbContext.Dispose();
                    GC.Collect();
                }
            }

        }

        /// <summary>
        /// Rebuilds only the script jobs, from the database file Start recorded; the archive job is
        /// not added again here.
        /// </summary>
        public void ReStartScriptJob()
        {
            LogHelper.Info("从新加载C#脚本");
            List<KR_PROG> prog_list = new List<KR_PROG>();
            List<KR_PROG_CODE> progcode_list = new List<KR_PROG_CODE>();
            UpperDbContext updbContext = null;
            string sdbfilepath = Dbfilepath;
            LogHelper.Info("sdbfilepath：" + sdbfilepath);
            try
            {
                updbContext = new UpperDbContext(sdbfilepath);
                prog_list = updbContext.KR_PROG.Where(row => !row.DR && (row.STYPE == KR_PROG_STYPE.ITEM_TIME_TRIGGER_SCRIPT ||
                row.STYPE == KR_PROG_STYPE.FILE_TIME_TRIGGER_SCRIPT || row.STYPE == KR_PROG_STYPE.ITEM_TRIGGER_SCRIPT || row.STYPE == KR_PROG_STYPE.FILE_TRIGGER_SCRIPT)).ToList();

                progcode_list = updbContext.KR_PROG_CODE.Where(row => !row.DR).ToList();
                // Existing script jobs are deleted only after both queries succeed, so a failed
                // read leaves the current jobs in place.
                scheduler.DeleteScriptJobsAsync().GetAwaiter().GetResult();
                foreach (KR_PROG prog in prog_list)
                {

                    var progcode = progcode_list.FirstOrDefault(row => row.PK == prog.PK);
                    if (progcode == null)
                        continue;

                    ScheduleEntity schedule = new ScheduleEntity()
                    {
                        JobName = prog.SPROGCODE,
                        JobGroup = "Script",
                        IntervalSecond = prog.SWHILEDELAY == null ? null : Math.Max(1, prog.SWHILEDELAY.Value / 1000),
                        Cron = GetCronExpression(prog)
                    };
                    LogHelper.Info("Script Name: " + schedule.JobName);
                    if (prog.STYPE == KR_PROG_STYPE.FILE_TIME_TRIGGER_SCRIPT)
                    {
                        schedule.TriggerType = TriggerTypeEnum.Cron;
                        LogHelper.Info("CronExpression: " + schedule.Cron);
                    }
                    // Same conversion and registration as in Start; a program whose code row is
                    // missing stays unscheduled after the reload.
                    RunSchedulerScriptAsync(schedule, progcode.SCODE).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("计划任务出错", ex);
            }
            finally
            {
                if (updbContext != null)
                {
                    updbContext.Dispose();
                    GC.Collect();
                }
            }


        }
        #endregion
        #region RunScheduler
        /// <summary>
        /// 启动
        /// </summary>
        /// <returns>The scheduler.</returns>
        public async Task RunSchedulerAchiveAsync(ScheduleEntity scheduleEntity, System.Threading.TimerCallback timerCallback)
        {
            // Only TaskSchedulerException is caught, and it is written to the console rather than
            // to LogHelper; other exceptions propagate to the awaiting caller.
            try
            {
                LogHelper.Info("Running Achive Job......");
                await scheduler.AddScheduleAchiveJobAsync(scheduleEntity, timerCallback);
            }
            catch (TaskSchedulerException ex)
            {
                Console.WriteLine(ex);
            }
        }

        public async Task RunSchedulerScriptAsync(ScheduleEntity scheduleEntity, string code)
        {
            // Hands the script source text to the scheduler together with the entity; error
            // handling matches RunSchedulerAchiveAsync.
            try
            {
                LogHelper.Info("Running CSharpScript Job......");
                await scheduler.AddScheduleScriptJobAsync(scheduleEntity, code);
            }
            catch (TaskSchedulerException ex)
            {
                Console.WriteLine(ex);
            }
        }
        #endregion
        /// <summary>
        /// 生成CronExpression表达式
        /// </summary>
        /// <param name="prog"></param>
        /// <returns></returns>
        private static string GetCronExpression(KR_PROG prog)
        {
            // Fields are appended in this order: seconds, minutes, hours, day of month, month, day
            // of week. A null prog gives null, and a SPERIODTYPE matching none of the four blocks
            // gives an empty string.
            string cronExpression = "";
            if (prog is null)
                return null;

            if (string.IsNullOrEmpty(prog.SPERIODTYPE.ToString()))
                return null;
            // Example for Min: SPERIODSECOND 30, SPERIODMINUTE 5 and no SPERIODHOUR give "30 5 * *
            // * ?". Missing seconds or minutes become 0, and missing hours become *.
            if (prog.SPERIODTYPE == KR_PROG_SPERIODTYPE.Min)
            {

                //Seconds
                if (prog.SPERIODSECOND != null && !string.Empty.Equals(prog.SPERIODSECOND))
                {
                    cronExpression += prog.SPERIODSECOND.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Minutes
                if (prog.SPERIODMINUTE != null && !string.Empty.Equals(prog.SPERIODMINUTE))
                {
                    cronExpression += prog.SPERIODMINUTE.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Hours
                if (prog.SPERIODHOUR != null && !string.Empty.Equals(prog.SPERIODHOUR))
                {
                    // Multi-value fields are stored with each value followed by a pipe. "8|12|"
                    // becomes "8,12," and Remove drops the last character, giving "8,12". Remove
                    // uses the original length, which still fits because each pipe is replaced by
                    // exactly one comma.
                    cronExpression += prog.SPERIODHOUR.Replace("|", ",").Remove(prog.SPERIODHOUR.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayofMonth
                cronExpression += "* ";

                //Month
                cronExpression += "* ";

                //DayOfWeek
                cronExpression += "?";

            }
            // The Hour type follows the Min layout but adds a day-of-month list; month stays * and
            // day of week stays ?.
            if (prog.SPERIODTYPE == KR_PROG_SPERIODTYPE.Hour)
            {
                //Seconds
                if (prog.SPERIODSECOND != null && !string.Empty.Equals(prog.SPERIODSECOND))
                {
                    cronExpression += prog.SPERIODSECOND.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Minutes
                if (prog.SPERIODMINUTE != null && !string.Empty.Equals(prog.SPERIODMINUTE))
                {
                    cronExpression += prog.SPERIODMINUTE.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Hours
                if (prog.SPERIODHOUR != null && !string.Empty.Equals(prog.SPERIODHOUR))
                {
                    cronExpression += prog.SPERIODHOUR.Replace("|", ",").Remove(prog.SPERIODHOUR.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayofMonth
                if (prog.SPERIODDAY != null && !string.Empty.Equals(prog.SPERIODDAY))
                {

                    // Day 99 is rewritten to L. "99|" has length 3 and yields L without a log
                    // entry, while "1|99|" has length 5, logs an error and still yields "1,L".
                    // Contains and Replace act on the whole expression built so far, not only on
                    // the day field.
                    cronExpression += prog.SPERIODDAY.Replace("|", ",").Remove(prog.SPERIODDAY.Length - 1) + " ";
                    //最后一天
                    if (cronExpression.Contains("99"))
                    {
                        if (prog.SPERIODDAY.Length > 3)
                        {
                            LogHelper.Error(prog.SPROGCODE + "Cron错误，触发时间的每月最后一天不能和其它日期并存，计划任务不能正常运行");
                        }
                        cronExpression = cronExpression.Replace("99", "L");
                    }
                }
                else
                {
                    cronExpression += "* ";
                }

                //Month
                cronExpression += "* ";

                //DayOfWeek
                cronExpression += "?";
            }
            // The Day type sets day of month to ? and takes month and day-of-week lists instead,
            // and an empty week list gives *. Example: hour "8|" with no other fields gives "0 0 8
            // ? * *".
            if (prog.SPERIODTYPE == KR_PROG_SPERIODTYPE.Day)
            {
                //Seconds
                if (prog.SPERIODSECOND != null && !string.Empty.Equals(prog.SPERIODSECOND))
                {
                    cronExpression += prog.SPERIODSECOND.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Minutes
                if (prog.SPERIODMINUTE != null && !string.Empty.Equals(prog.SPERIODMINUTE))
                {
                    cronExpression += prog.SPERIODMINUTE.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Hours
                if (prog.SPERIODHOUR != null && !string.Empty.Equals(prog.SPERIODHOUR))
                {
                    cronExpression += prog.SPERIODHOUR.Replace("|", ",").Remove(prog.SPERIODHOUR.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayofMonth
                cronExpression += "? ";

                //Month
                if (prog.SPERIODMONTH != null && !string.Empty.Equals(prog.SPERIODMONTH))
                {
                    cronExpression += prog.SPERIODMONTH.Replace("|", ",").Remove(prog.SPERIODMONTH.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayOfWeek
                if (prog.SPERIODWEEK != null && !string.Empty.Equals(prog.SPERIODWEEK))
                {
                    cronExpression += prog.SPERIODWEEK.Replace("|", ",").Remove(prog.SPERIODWEEK.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "*";
                }
            }
            // The Week type uses the same day-of-month handling as Hour, including the 99 rule. It
            // adds a month list and always ends with ? for day of week.
            if (prog.SPERIODTYPE == KR_PROG_SPERIODTYPE.Week)
            {
                //Seconds
                if (prog.SPERIODSECOND != null && !string.Empty.Equals(prog.SPERIODSECOND))
                {
                    cronExpression += prog.SPERIODSECOND.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Minutes
                if (prog.SPERIODMINUTE != null && !string.Empty.Equals(prog.SPERIODMINUTE))
                {
                    cronExpression += prog.SPERIODMINUTE.ToString() + " ";
                }
                else
                {
                    cronExpression += "0 ";
                }

                //Hours
                if (prog.SPERIODHOUR != null && !string.Empty.Equals(prog.SPERIODHOUR))
                {
                    cronExpression += prog.SPERIODHOUR.Replace("|", ",").Remove(prog.SPERIODHOUR.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayofMonth
                if (prog.SPERIODDAY != null && !string.Empty.Equals(prog.SPERIODDAY))
                {

                    cronExpression += prog.SPERIODDAY.Replace("|", ",").Remove(prog.SPERIODDAY.Length - 1) + " ";
                    //最后一天
                    if (cronExpression.Contains("99"))
                    {
                        if (prog.SPERIODDAY.Length > 3)
                        {
                            LogHelper.Error(prog.SPROGCODE + "Cron错误，触发时间的每月最后一天不能和其它日期并存，计划任务不能正常运行");
                        }
                        cronExpression = cronExpression.Replace("99", "L");
                    }
                }
                else
                {
                    cronExpression += "* ";
                }

                //Month
                if (prog.SPERIODMONTH != null && !string.Empty.Equals(prog.SPERIODMONTH))
                {
                    cronExpression += prog.SPERIODMONTH.Replace("|", ",").Remove(prog.SPERIODMONTH.Length - 1) + " ";
                }
                else
                {
                    cronExpression += "* ";
                }

                //DayOfWeek
                cronExpression += "?";
            }
            return cronExpression;

        }

    }


}
