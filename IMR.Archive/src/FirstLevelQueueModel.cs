/*
 * Plain data holders for the archive queues. A first-level node gathers key-value records that
 * share one timestamp, and each record carries a Guid key, a float value and its archive mode. A
 * second-level node pairs a single timestamp with a single float value.
 */
using Ixvino.IMR.Model;
using System;
using System.Collections.Generic;

namespace IMR.Archive
{
    /// <summary>
    /// 一级队列节点数据
    /// </summary>
    public class FirstLevelQueueModel
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        public long TimeStamp { get; set; }
        /// <summary>
        /// 存档数据，时间戳相同的变量记录
        /// </summary>
        public List<ArchiveKVModel> PDatas { get; set; }

        public FirstLevelQueueModel()
        {
            // Starts with an empty list so callers can add records right after construction
            // without a null check.
            this.PDatas = new List<ArchiveKVModel>();
        }
    }

    /// <summary>
    /// 存档key-value类
    /// </summary>
    public class ArchiveKVModel
    {
        public Guid Key { get; set; }
        public float Value { get; set; }
        /// <summary>
        /// 存档模式
        /// </summary>
        public KR_VARIABLE_SARCHIVEMODE ArchiveMode { get; set; }

        /// <summary>
        /// Stores the three arguments as given, with no checks.
        /// </summary>
        public ArchiveKVModel(Guid key, float value, KR_VARIABLE_SARCHIVEMODE archiveMode)
        {
            this.Key = key;
            this.Value = value;
            this.ArchiveMode = archiveMode;
        }
    }



    /// <summary>
    /// 二级队列数据节点
    /// </summary>
    public class QueueDataObject
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        public long TimeStamp { get; set; }
        /// <summary>
        /// 数值
        /// </summary>
        public float Value { get; set; }


        public QueueDataObject(long timeStamp, float value)
        {
            this.TimeStamp = timeStamp;
            this.Value = value;
        }
    }
}
