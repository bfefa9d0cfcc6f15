/*
 * Slimmer result shapes for archived data: the key is a string, each point is just a timestamp and
 * a value, and the value list starts empty.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    public class ArchiveDataMessageSmall<T>
    {
        /// <summary>
        /// 数据的时间间隔
        /// </summary>
        public List<string> Interval { get; set; }
        /// <summary>
        /// 归档数据
        /// </summary>
        public List<ResponseArchiveSmall<T>> Result { get; set; }

        /// <summary>
        /// 异常信息
        /// </summary>
        public Exception Ex { get; set; }
        public Guid Guid { get; set; }
    }

    public class ResponseArchiveSmall<T>
    {
        public string PK
        {
            get; set;
        }
        public string SVARCODE
        {
            get; set;
        }
        public List<T> Value
        {
            // Ready to Add to without a null check, unlike ResponseArchive.
            get; set;
        } = new List<T>();
    }

    /// <summary>
    /// Has no parameterless constructor, so it is only built through the two-argument constructor
    /// below.
    /// </summary>
    public class ArchiveStructSmall
    {
        public DateTimeOffset key
        {
            get; set;
        }
        public object Value
        {
            get; set;
        }

        public ArchiveStructSmall(DateTimeOffset key, object value)
        {
            this.key = key;
            this.Value = value;
        }
    }
}
