/*
 * Serves a channel's alarm variables from memory. Run copies every PData from the channel's
 * devices into a list, records each one's update period, then loops until cancellation, raising
 * ReadComplete for variables that are due on the elapsed-second counter. Values arrive only
 * through AsyncWriteValue. It matches tag names to variables, stores the raw value and parses
 * booleans. It raises ValueChanged when the value or quality changes, then Alived and
 * WriteComplete. Run creates the list and dictionary the other members read, so writes made before
 * it are dropped.
 */
using System;
using System.Collections.Generic;
using Ixvino.IMR;
using System.Threading;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 报警变量集协议
    /// </summary>
    public class AlarmVariableProtocol : IProtocol, IDisposable
    {
        /// <summary>
        /// 报警变量集
        /// </summary>
        List<PData> lstdata;
        /// <summary>
        /// 推送间隔
        /// </summary>
        Dictionary<Guid, int> dicinterval;
        /// <summary>
        /// 线程启停信号
        /// </summary>
        AutoResetEvent resetevent;
        #region IProtocol
        /// <summary>
        /// 变量数据读取完成事件
        /// </summary>
        public event PDataReadComplete ReadComplete;
        /// <summary>
        /// 变量数据值发生变化事件
        /// </summary>
        public event PDataValueChanged ValueChanged;
        /// <summary>
        /// 变量数据写入完成事件
        /// </summary>
        public event PDataWriteComplete WriteComplete;
        /// <summary>
        /// 变量数据心跳
        /// </summary>
        public event PDataAlived Alived;
        /// <summary>
        /// Does nothing; variables are reported by the timed loop in RunSerial instead.
        /// </summary>
        public void AsyncReadValue()
        {
        }
        /// <summary>
        /// 异部写入变量值        
        /// </summary>
        /// <param name="stagnames">变量集变量标签名称</param>
        /// <param name="ovalues">对应值的数组 与stagnames应该对应</param>
        /// <param name="serveroperationcontext">服务请求上下文</param>        
        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            if (stagnames == null)
                return;
            if (ovalues == null)
                return;
            // Mismatched array lengths drop the whole call silently, not just the extra entries.
            if (stagnames.Length != ovalues.Length)
                return;
            // Writes made before Run, or for a channel with no variables, are ignored.
            if (lstdata == null || lstdata.Count == 0)
                return;

            for(int i=0;i< stagnames.Length;i++)
            {
                // Each tag is handled on its own; an exception for one is logged and the loop
                // moves on to the next pair.
                try
                {
                    // Find returns only the first variable with this FullName, so duplicate names
                    // update just that one.
                    PData p = lstdata.Find(row => row.FullName == stagnames[i]);
                    if (p != null && p.PK != null)
                    {
                        object ovalue = ovalues[i];
                        //设置原始值为ovalue
                        p.RawValue = ovalue;
                        // A null value still overwrites RawValue but raises no events and leaves
                        // Value and Quality untouched.
                        if (ovalue != null)
                        {
                            string svalue = ovalue.ToString();
                            switch (p.Type)
                            {                                
                                case ValueTypeEnum.BOOL:
                                    {
                                        // TryParse accepts only "true" or "false" in any letter
                                        // case; other text such as "1" leaves Value and Quality
                                        // unchanged, yet Alived and WriteComplete below still
                                        // fire. For example, writing "true" to a variable already
                                        // true with CORRECT quality raises no ValueChanged, but it
                                        // does if the quality was NOVALUE.
                                        if (bool.TryParse(svalue, out bool bvalue))
                                        {
                                            //先判断是否一样
                                            bool samevalue = bvalue.Equals(p.Value);

                                            //samequality 判断质量是否一样 如果上次质量不正确 现在来个正确的也算是不一样的 要推送一次
                                            bool samequality = p.Quality.Equals(ReturnQualityEnum.CORRECT);

                                            //设置质量
                                            p.Quality = ReturnQualityEnum.CORRECT;
                                            //不一样或者质量不通 则推送数据改变了
                                            if (!samevalue || !samequality)
                                            {
                                                //设置value  
                                                p.Value = bvalue;
                                                //数据发生了改变 触发ValueChanged事件
                                                ValueChanged?.Invoke(p);
                                            }                                          
                                        }
                                        break;
                                    }                                
                                default:
                                    {
                                        // Only types that sort below BOOL in the enum are flagged
                                        // as errors; types above it pass through with nothing set
                                        // beyond RawValue.
                                        if (p.Type < ValueTypeEnum.BOOL)
                                        {
                                            p.ErrorCode = 1;
                                            p.Message = "类型错误，报警变量只能为bool类型";
                                            p.Quality = ReturnQualityEnum.NOVALUE;
                                        }
                                        break;
                                    }
                            }                           
                            // Both events fire for every matched non-null write, whatever the type
                            // or parse result.
                            Alived?.Invoke(p);
                            WriteComplete?.Invoke(p);
                        }
                    }
                }
                catch(Exception ex)
                {
                    LogHelper.Error(ex);
                }
            }
        }
        /// <summary>
        /// 释放资源        
        /// </summary>
        public void Dispose()
        {
        }
        /// <summary>
        /// 返回变量集中所有变量       
        /// </summary>
        /// <returns>变量集中所有变量</returns>
        public PData[] GetValue()
        {
           
            // The array is a new copy of the list, but its elements are the same PData objects
            // that writes change.
            return lstdata.ToArray();
        }
                
        /// <summary>
        /// 通道ID
        /// </summary>
        public Guid ChannelPK { get; set; }
        /// <summary>
        /// 线程主方法
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="canceltoken"></param>
        public void Run(Channel channel,CancellationTokenSource canceltoken)
        {
            // Each call rebuilds both collections from the channel.
            lstdata = new List<PData>();
            dicinterval = new Dictionary<Guid, int>();
            foreach (var dev in channel.Devices)
            {
                foreach (var data in dev.Datas)
                {
                    lstdata.Add(data);
                    // The dictionary indexer overwrites, so a PK seen twice keeps the last period;
                    // a null period becomes 0, which means report every second.
                    dicinterval[data.PK] = data.IUPDATEPERIOD ?? 0;
                }
            }
            RunSerial(channel, canceltoken);
        }
        /// <summary>
        /// 线程主方法
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="canceltoken"></param>
        private void RunSerial(Channel channel, CancellationTokenSource canceltoken)
        {
            // lastsec holds the wall-clock second last acted on, so the half-second loop ticks
            // once per second change.
            int lastsec = -1;
            long seconds = 0;

            while (!canceltoken.IsCancellationRequested)
            {
                try
                {
                    int sec = DateTime.Now.Second;
                    if (lastsec != sec)
                    {
                        //计时器重置为0（一天)
                        if (seconds > 86400)
                            seconds = 0;


                        lastsec = sec;
                        foreach (var kv in dicinterval)
                        {
                            // With a period of 5, the variable is reported at ticks 0, 5, 10 and
                            // so on; the zero test comes first and so also avoids a modulo by
                            // zero.
                            if (kv.Value == 0 || seconds % kv.Value == 0)
                            {
                                // Finds the first variable with this PK.
                                PData p = lstdata.Find(row => row.PK == kv.Key);
                                if (p != null && p.PK != null)
                                    ReadComplete?.Invoke(p);

                            }
                        }

                        seconds = seconds + 1;    
                    }
                    // The half-second sleep lets each second change be seen, and the lastsec check
                    // stops the extra pass from reporting twice.
                    Thread.Sleep(500);
                }
                catch(Exception ex)
                {
                    // Errors are logged and the loop keeps running until cancellation is
                    // requested.
                    LogHelper.Error(ex);
                }
            }
        }
        #endregion
    }
}
