using Quartz;
using Quartz.Impl;
using System;

namespace IMR.Scheduler
{
    public enum TriggerTypeEnum
    {
        None ,
        Cron ,
        Simple
    }

    public class ScheduleEntity
    {
        /// <summary>
        /// job的名字
        /// </summary>
        public string JobName { get; set; }
        /// <summary>
        /// job的组
        /// </summary>
        public string JobGroup { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTimeOffset? EndTime { get; set; } = null;
        /// <summary>
        /// 起始时间
        /// </summary>
        public DateTimeOffset BeginTime { get; set; } = DateTimeOffset.Now;
        /// <summary>
        /// Cron
        /// </summary>
        public string Cron { get; set; }

        /// <summary>
        /// 循环次数
        /// </summary>
        public int? RunTimes { get; set; } = null;
        /// <summary>
        /// 循环时间间隔
        /// </summary>
        public int? IntervalSecond { get; set; }

        public TriggerTypeEnum TriggerType { get; set; }

        public string Description { get; set; }

        public ScheduleEntity() { }
    }

}
