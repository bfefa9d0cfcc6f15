/*
 * Monitors whether hosts answer pings and publishes each result as a boolean data point. Run
 * gathers the points of every detection device on an Ethernet channel and starts a background loop
 * for each device. Each loop pings every configured address in turn, and SetPDataValue writes true
 * or false into the matching points. SetPDataValue raises Alived on every update and ValueChanged
 * only when the value differs. All loops share the cancellation source that Run stores, and stop
 * when it is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Ixvino.IMR.Protocol.Connnection.Config;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    ///  连接状态监测协议实现类
    /// </summary>
    public class ConnectionDetectionProtocol : IProtocol, IDisposable
    {
        /// <summary>
        /// Flat list of all devices' points, rebuilt by each Run. The loops update these same PData
        /// objects, so GetValue copies show their latest values, while it returns null before Run.
        /// </summary>
        private List<PData> Datas;
        /// <summary>
        /// Shared by every detection loop, for both the loop condition and the wait between rounds.
        /// </summary>
        private CancellationTokenSource CancelToken;
        public Guid ChannelPK { get; set; }
        public event PDataValueChanged ValueChanged;

        public event PDataWriteComplete WriteComplete;

        public event PDataReadComplete ReadComplete;

        public event PDataAlived Alived;

        public void AsyncReadValue()
        {
            throw new NotImplementedException();
        }

        public void AsyncWriteValue(string[] stagnames, object[] ovalues, object serveroperationcontext)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }

        public PData[] GetValue()
        {
            return Datas?.ToArray();
        }

        public void Run(Channel channel, CancellationTokenSource canceltoken)
        {
            CancelToken = canceltoken;

            Datas = new List<PData>();
            if (channel is ConnectionDetectionEthernetChannel)
            {
                var ethernetchannel = (ConnectionDetectionEthernetChannel)channel;
                foreach (Device device in ethernetchannel.Devices)
                {
                    if (device is ConncctionDetectionDevice)
                    {
                        {
                            var mydevice = (ConncctionDetectionDevice)device;
                            Datas.AddRange(mydevice.Datas);
                            try
                            {
                                // Each device gets its own loop on the thread pool. The try/catch
                                // covers only scheduling the task, so exceptions thrown inside
                                // RunDetection are not logged here.
                                Task.Run(() => {
                                    RunDetection(ethernetchannel, mydevice);
                                });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error(ex.Message);
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// 实现循环监测
        /// </summary>
        /// <param name="ethernetchannel"></param>
        /// <param name="detectionDevice"></param>
        private void RunDetection(ConnectionDetectionEthernetChannel ethernetchannel, ConncctionDetectionDevice detectionDevice)
        {
            string remoteip = ethernetchannel.SREMOTEIP;
            var ipList = new List<string>();
            if (remoteip.Contains(","))
            {
                //如果地址是以，作为分隔符
                ipList = remoteip.Split(",").ToList();
            }
            else
            {
                ipList.Add(remoteip);
            }

            // One Ping instance is reused for every address and round, and is disposed when the
            // loop exits.
            using var ping = new Ping();
            // A single PValue is reused, and its fields are overwritten for each address before it
            // is passed on.
            var pv = new PValue();

            while (!CancelToken.IsCancellationRequested)
            {
                foreach (string address in ipList)
                {
                    PingReply pingReply = null;
                    try
                    {
                        // The second argument is the ping timeout in milliseconds. If Send throws,
                        // pingReply stays null, which takes the false branch below.
                        pingReply = ping.Send(address, ethernetchannel.RECONNECTIONTIMESLOT);
                    }
                    catch (Exception ex)
                    {
                        //地址无法解析等，按ping不通处理
                        LogHelper.Error(ex.Message);
                    }

                    pv.Address = address;
                    // Quality is Good whether or not the host answered. Reachability is carried
                    // only by Value.
                    pv.Quality = ReturnQualityEnum.Good;
                    pv.Type = ValueTypeEnum.Bool;
                    
                    
                    //如果ping通将设备连接状态置为true
                    if (pingReply?.Status == IPStatus.Success)
                    {
                        
                        pv.Value = true;
                        var pvs = new PValue[] { pv };
                        this.SetPDataValue(detectionDevice.Datas, pvs);
                    }
                    //如果ping不通将设备连接状态置为false
                    else
                    {
                        pv.Value = false;
                        var pvs = new PValue[] { pv };
                        this.SetPDataValue(detectionDevice.Datas, pvs);
                    }
                }
                // Waits DelayMS between rounds but returns early once cancellation is signalled,
                // so stopping does not wait out the delay.
                CancelToken.Token.WaitHandle.WaitOne(ethernetchannel.DelayMS);
            }
        }

        private void SetPDataValue(List<PData> Pdatas, PValue[] values)
        {
            foreach (PValue pv in values)
            {
                // Points must match on both address and type, so a point with the same address but
                // a non-Bool type is left unchanged.
                if (Pdatas.Exists(row => row.Address == pv.Address))
                {
                    {
                        foreach (var data in Pdatas)
                        {
                            if (data.Address == pv.Address && data.Type == pv.Type)
                            {
                                var ischanged = false;
                                // Compares against RawValue, so a point whose raw value starts as
                                // null reports a change on its first successful or failed ping.
                                if (!Equals(data.RawValue, pv.Value))
                                {
                                    ischanged = true;
                                    data.Value = pv.Value ?? false;
                                    data.RawValue = pv.Value;
                                }
                                data.Quality = pv.Quality;
                                data.ErrorCode = pv.ErrorCode;
                                // The timestamp is refreshed on every ping, whether or not the
                                // value changed.
                                data.Timestamp = DateTime.Now;

                                Alived?.Invoke(data);

                                if (ischanged)
                                {
                                    ValueChanged?.Invoke(data);
                                }
                            }
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Carries one reading into SetPDataValue: the address used for matching, the value, its type,
    /// quality and error code. ErrorCode is not set in this file, so it stays 0.
    /// </summary>
    public class PValue
    {
        /// <summary>
        /// 值类型
        /// </summary>
        public ValueTypeEnum Type { get; set; }
        public string Address { get; set; }
        public object Value { get; set; }
        public int ErrorCode { get; set; }
        public ReturnQualityEnum Quality { get; set; }
    }
}
