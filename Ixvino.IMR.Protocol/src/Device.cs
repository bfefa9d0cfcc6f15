/*
 * Declares an empty generic IGroup base and the abstract Device, which holds a device's point list
 * and communication state. Device.ChangeState works like Channel.ChangeState: StateChanged fires
 * only when State or StateCode differs, and Alived fires on every call.
 */
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Protocol.Interface
{
    public abstract class IGroup<T>
    {
    }
}

namespace Ixvino.IMR.Protocol
{
    public enum HighLowPosition
    {
        AB = 1,
        BA = 2,
        ABCD = 3,
        CDAB = 4,
        DCBA = 5,
        BADC = 6,
        ABCDEFGH = 7,
        GHEFCDAB = 8,
        BADCFEHG = 9,
        HGFEDCBA = 10

    }

    /// <summary>
    /// 设备：点位列表和通讯状态，配置由各协议的 Config 程序集的子类给出
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// Nullable, unlike Channel.PK; PDeviceMessage reads its Value, which throws when no key is
        /// set.
        /// </summary>
        public Guid? PK_Device { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public List<PData> Datas { get; set; } = new List<PData>();
        public bool State { get; set; }
        public DeviceStateCode StateCode { get; set; } = DeviceStateCode.未知;
        public DateTime? Timestamp { get; set; }

        public event DeviceStateChanged StateChanged;
        public event DeviceAlived Alived;

        public void ChangeState(bool state, DeviceStateCode code)
        {
            var changed = State != state || StateCode != code;
            State = state;
            StateCode = code;
            // Set on every call, so it marks the latest report, not the latest change.
            Timestamp = DateTime.Now;
            if (changed) StateChanged?.Invoke(this);
            Alived?.Invoke(this);
        }
    }



}
