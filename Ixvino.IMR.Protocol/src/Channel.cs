/*
 * Declares channel setting enums and the abstract Channel, which holds its devices, polling
 * settings and connection state. Config attributes tag each setting with a ChannelTypeEnum member,
 * and ChangeState is the one method that updates state, time and events together.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// Used as the Config group: base Channel settings use 协议, EthernetChannel settings use 网口 and
    /// SerialChannel settings use 串口.
    /// </summary>
    public enum ChannelTypeEnum
    {
        串口,
        网口,
        协议

    }
    public enum ParityEnum
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }
    /// <summary>
    /// 以太网协议类型
    /// </summary>
    public enum EthernetTypeEnum
    {
        UDP协议,
        TCP协议,
    }
    public enum StopBitsEnum
    {
        None = 0,
        One = 1,
        Two = 2,
        OnePointFive = 3
    }

    /// <summary>
    /// 通道：设备列表、轮询参数和连接状态，配置由各协议的 Config 程序集的子类给出
    /// </summary>
    public abstract class Channel
    {
        public Guid PK { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>();

        [Config("轮询间隔", ChannelTypeEnum.协议)]
        public int DelayMS { get; set; }

        [Config("重试次数", ChannelTypeEnum.协议)]
        public int RetryTime { get; set; }

        [Config("重连间隔", ChannelTypeEnum.协议)]
        public int RECONNECTIONTIMESLOT { get; set; }

        [Config("出错时是否清除上一次正常值", ChannelTypeEnum.协议)]
        public bool SetNullValueWhenError { get; set; }

        public bool State { get; set; }
        /// <summary>
        /// Holds 未知 until the first ChangeState call.
        /// </summary>
        public ChannelStateCode StateCode { get; set; } = ChannelStateCode.未知;
        public DateTime? Timestamp { get; set; }

        public event ChannelStateChanged StateChanged;
        public event ChannelAlived Alived;

        /// <summary>
        /// Compares before assigning, so StateChanged fires only when State or StateCode differs,
        /// while Alived fires and the local-time Timestamp refreshes on every call, repeats
        /// included.
        /// </summary>
        public void ChangeState(bool state, ChannelStateCode code)
        {
            var changed = State != state || StateCode != code;
            State = state;
            StateCode = code;
            Timestamp = DateTime.Now;
            if (changed) StateChanged?.Invoke(this);
            Alived?.Invoke(this);
        }
    }

    /// <summary>
    /// Adds the remote endpoint, grouped under 网口.
    /// </summary>
    public class EthernetChannel : Channel
    {
        [Config("远程IP", ChannelTypeEnum.网口)]
        public string SREMOTEIP { get; set; }

        [Config("远程端口", ChannelTypeEnum.网口)]
        public int SREMOTEPORT { get; set; }
    }
}
