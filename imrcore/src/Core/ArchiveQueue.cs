/*
 * Holds the per-variable batch that waits to be archived, where each sampled value becomes a small
 * BSON document with a time offset "d" and a stored value "v", appended to WaitBatchDatas. In
 * DIFFERENCE mode the stored value is the change since the previous good reading, which is tracked
 * in PreValue. Fail rolls PreValue back for the last appended point. The constructor records the
 * first point, later points come through ChanageWaitDatas, and ClearWaitDatas empties the batch
 * but keeps MinTimeStamp.
 */
using System;

using Ixvino.IMR.Helper;
using Ixvino.IMR.Protocol;

using MongoDB.Bson;

namespace Ixvino.IMR.Core
{
    public class ArchiveQueue
    {
        /// <summary>
        /// 实时数据
        /// </summary>
        public PData ArchiveData { get; set; }
        /// <summary>
        /// 归档的时间
        /// </summary>
        public DateTime ArchiveTime { get; set; }
    }

    public class BatchArchiveModel
    {
        /// <summary>
        /// 集合名称：变量全名_PK数据
        /// </summary>
        public string CollectionName { get; set; } = null;

        public string PFullName { get; set; } = null;

        /// <summary>
        /// 变量唯一主键 (#重要属性#)
        /// </summary>
        public Guid PDataPK { get; set; }

        public BsonArray WaitBatchDatas { get; set; }

        public long WaitMintimeStamp { get; set; } = 0;
        public long WaitMaxtimeStamp { get; set; } = 0;

        /// <summary>
        /// Set once from the first point and not reset by ClearWaitDatas, so every "d" offset is
        /// measured from the very first archived timestamp.
        /// </summary>
        public long MinTimeStamp { get; set; } = 0;

        public bool IsReset { get; set; } = true;

        /// <summary>
        /// 数据类型（当无法加载pdata时，有意义）
        /// </summary>
        public ValueTypeEnum PType { get; set; }

        double preValue;
        /// <summary>
        /// 变量值 (瞬时量1、累积量2)
        /// </summary>
        public double PreValue { get => preValue; set => preValue = value; }


        /// <summary>
        /// 是不是第一次（当新的量进行第一次时候，数据值异常突变）
        /// </summary>
        public bool IsFirst { get; set; } = true;

        /// <summary>
        /// 数据归档方式
        /// </summary>
        public ArchiveModeEnum ArchiveMode { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="pdata">（#重要属性#）</param>
        public BatchArchiveModel(PData pdata, DateTime time)
        {
            CollectionName = String.Format("{0}_{1}", pdata.FullName, pdata.PK);
            PFullName = pdata.FullName;
            WaitBatchDatas = new BsonArray();
            WaitMintimeStamp = 0;
            WaitMaxtimeStamp = 0;
            PType = pdata.Type;

            PDataPK = pdata.PK;
            ArchiveMode = pdata.SARCHIVEMODE;
            IsReset = false;
            ChanageWaitDatas(pdata, time);
        }

        public void ClearWaitDatas()
        {
            this.WaitMintimeStamp = 0;
            this.WaitMaxtimeStamp = 0;
            this.WaitBatchDatas.Clear();
        }

        /// <summary>
        /// Restores PreValue to its value before the last appended point. In DIFFERENCE mode the
        /// last "v" is the reading minus the old PreValue, and ChanageWaitDatas then set PreValue
        /// to the reading, so subtracting gives the old value back: old 120.5, reading 123, stored
        /// 2.5, and 123 − 2.5 = 120.5. Needs at least one waiting entry.
        /// </summary>
        public void Fail()
        {
            if (ArchiveMode == ArchiveModeEnum.DIFFERENCE)
            {
                if (WaitBatchDatas[WaitBatchDatas.Count - 1]["v"] != BsonNull.Value)
                {

                    double result = 0d;

                    if (double.TryParse(WaitBatchDatas[WaitBatchDatas.Count - 1]["v"].ToString(), out result))
                    {
                        this.PreValue = this.PreValue - result;
                    }
                    else
                    {
                        LogHelper.Error("变量：{2}  上一次值记录更新失败，preValue为 {0} ，批量插入的变量值为：{1} （循环内计算）",
                                           preValue,
                                           WaitBatchDatas[WaitBatchDatas.Count - 1]["v"].ToString(),
                                           this.PFullName);
                    }

                }

            }
        }

        public void ChanageWaitDatas(PData pdata, DateTime time)
        {
            long timeStamp = DateTimeHelper.ConvertTimeStamp(time);
            this.WaitMaxtimeStamp = timeStamp;
            if (WaitMintimeStamp == 0)
            {
                WaitMintimeStamp = timeStamp;
            }

            if (MinTimeStamp == 0)
            {
                MinTimeStamp = WaitMintimeStamp;
            }

            // Starts from the raw reading; ConvertValue may replace it with a numeric difference
            // or with null.
            BsonValue value = BsonValue.Create(pdata.CalcValue);

            BsonValue cloneValue = ConvertValue(pdata, ref value);
            // Offset of this point from MinTimeStamp: MinTimeStamp 1000 and timeStamp 1300 give d
            // = 300, and the very first point gets 0.
            var id = MinTimeStamp == 0 ? 0 : timeStamp - MinTimeStamp;
            BsonDocument doc = new BsonDocument
            {
                {"d",id},
                {"v",value??BsonNull.Value}
            };
            WaitBatchDatas.Add(doc);
            // PreValue advances to the raw reading only after the document is built, so the
            // difference above was taken against the previous reading. A failed parse leaves
            // preValue at 0, as double.TryParse sets it.
            if (pdata.Quality.Equals(ReturnQualityEnum.Normal) && pdata.CalcValue != null)
            {
                if (pdata.SARCHIVEMODE == ArchiveModeEnum.DIFFERENCE)
                {
                    if (!double.TryParse(pdata.CalcValue.ToString(), out preValue))
                    {
                        LogHelper.Error("上一次值记录更新失败，preValue为 {0} ，批量插入的变量值为：{1} （循环内计算）", preValue, pdata.CalcValue);
                    }
                }

            }
        }

        /// <summary>
        /// Sets newValue to the value to store. Boolean, byte and string readings keep their raw
        /// value. Other types become the reading minus PreValue in DIFFERENCE mode, or the reading
        /// itself as a double otherwise, since previous stays 0; for example, PreValue 120.5 and
        /// reading 123 give 2.5. A non-numeric reading, a quality other than Normal, or a null
        /// CalcValue or Value gives null.
        /// </summary>
        private BsonValue ConvertValue(PData pdata, ref BsonValue newValue)
        {
            BsonValue value = 0;
            double previous = 0;

            if (pdata.SARCHIVEMODE == ArchiveModeEnum.DIFFERENCE)
            {
                previous = this.PreValue;
            }

            if (pdata.CalcValue != null && pdata.Value != null)
            {
                switch (pdata.Type)
                {//根据类型决定存储方式，对于boolean单独处理，对于数字采用值
                    case ValueTypeEnum.BOOLEAN:
                    case ValueTypeEnum.BYTE:
                    case ValueTypeEnum.STRING:
                        break;
                    default:
                        decimal decvalue = 0;
                        if (decimal.TryParse(pdata.CalcValue.ToString(), out decvalue) && pdata.Quality.Equals(ReturnQualityEnum.Normal))
                        {
                            value = BsonValue.Create(Convert.ToDouble(decvalue - Convert.ToDecimal(previous)));
                            newValue = value.DeepClone();
                        }
                        else
                        {
                            newValue = null;
                        }
                        break;
                }
            }
            else
            {
                newValue = null;//值为null，值不存入内存缓存
            }

            return value;

        }
    }
}
