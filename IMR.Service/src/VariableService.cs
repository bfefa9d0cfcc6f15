/*
 * Holds the variable, device and channel lists and answers lookups and groupings over them. A
 * device variable is tied to a channel through its device's PK_CHANNEL, while a folder (internal)
 * variable uses its PK_FOLDER as the channel key. GetChannelPKByVariablePK and
 * GetProtocolVariableGroupByChannel share this convention. GetVariableByGroup splits one category
 * into fixed-size batches. The parameterless constructor leaves all three lists null, so they must
 * be assigned before any method is called.
 */
using Ixvino.IMR;
using Ixvino.IMR.Model;
using Ixvino.IMR.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IMR.Service
{
    /// <summary>
    /// 变量服务：提供【内部变量】及【变量组】的计算
    /// </summary>
    public class VariableService
    {
        #region 变量
        /// <summary>
        /// 变量列表
        /// </summary>
        public List<KR_VARIABLE> VariableList { get; set; }
        /// <summary>
        /// 通道列表
        /// </summary>
        public List<KR_CHANNEL> ChannelList { get; set; }
        /// <summary>
        /// 设备列表
        /// </summary>
        public List<KR_DEVICE> DeviceList { get; set; }
        #endregion

        #region 方法
        public VariableService()
        {
        }

        /// <summary>
        /// 构造函数：传入变量列表
        /// </summary>
        /// <param name="variableList">变量列表</param>
        /// <param name="deviceList">设备列表</param>
        /// <param name="channelList">通道列表</param>
        public VariableService(List<KR_VARIABLE> variableList, List<KR_DEVICE> deviceList, List<KR_CHANNEL> channelList)
        {
            VariableList = new List<KR_VARIABLE>();
            ChannelList = new List<KR_CHANNEL>();
            DeviceList = new List<KR_DEVICE>();

            // The arguments replace the empty lists created just above, so the service shares the
            // caller's list instances and sees any later changes to them.
            VariableList = variableList;
            ChannelList = channelList;
            DeviceList = deviceList;
        }

        /// <summary>
        /// 通过变量主键获取通道主键
        /// </summary>
        /// <param name="pk">变量主键</param>
        /// <returns>通道名</returns>
        public string GetChannelPKByVariablePK(string pk)
        {
            // pk must be a GUID string, because new Guid throws on any other format.
            var variableModel = VariableList.Find(v => v.PK == new Guid(pk));
            string channelPk = "";
            if (variableModel.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.EnumDevice)
            {
                var devicePK = VariableList.Find(v => v.PK == new Guid(pk)).PK_DEVICE;
                // A device variable resolves to a channel through its device record.
                channelPk = DeviceList.Find(d => d.PK == devicePK).PK_CHANNEL.ToString();
            }
            else if (variableModel.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.EnumValueFolder)
            {
                // Null PK_FOLDER maps to Guid.Empty, matching the grouping key used in
                // GetProtocolVariableGroupByChannel.
                channelPk = (variableModel.PK_FOLDER ?? Guid.Empty).ToString(); //如果为内部变量，则将变量组PK作为通道标识
            }

            // Any category other than device or value folder returns an empty string.
            return channelPk;
        }

        /// <summary>
        /// 按指定分类及分组内变量个数进行变量分组
        /// </summary>
        /// <param name="category">变量分类</param>
        /// <param name="numInGroup">组内变量个数</param>
        /// <returns></returns>
        public List<List<KR_VARIABLE>> GetVariableByGroup(KR_VARIABLE_SVARCATEGORY category, int numInGroup)
        {
            List<List<KR_VARIABLE>> variableGroupList = new List<List<KR_VARIABLE>>();

            try
            {
                var varList = VariableList.FindAll(row => row.SVARCATEGORY == category);
                // The sort is by SVARCODE descending, so the first group holds the highest codes.
                var sortedList = varList.OrderByDescending(row => row.SVARCODE).ToList();
                // Worked example: 12 variables with numInGroup 5 give groupNum 3 and groups of 5,
                // 5 and 2. 10 variables also give groupNum 3, and the last group is empty. A
                // numInGroup of 0 throws DivideByZeroException, which the catch below handles.
                int groupNum = (sortedList.Count() / numInGroup) + 1;
                for (int index = 0; index < groupNum; index++)
                {
                    //取每组变量
                    List<KR_VARIABLE> group = new List<KR_VARIABLE>();
                    if (index == groupNum - 1)
                    {
                        // The last group takes everything left after the full groups.
                        group = sortedList.GetRange(index * numInGroup, sortedList.Count() - index * numInGroup);
                    }
                    else
                    {
                        group = sortedList.GetRange(index * numInGroup, numInGroup);
                    }
                    variableGroupList.Add(group);
                }
            }
            catch (Exception)
            {
                // On failure, the groups built so far (possibly none) are returned and only an
                // error is logged.
                LogHelper.Error("==========>变量分组错误");
            }
            return variableGroupList;
        }

        /// <summary>
        /// 按[通道-变量]分组
        /// </summary>
        /// <returns>通道下变量列表</returns>
        public Dictionary<string, List<KR_VARIABLE>> GetProtocolVariableGroupByChannel()
        {
            Dictionary<string, List<KR_VARIABLE>> dicVariable = new Dictionary<string, List<KR_VARIABLE>>();
            //处理设备变量
            foreach (var channel in ChannelList)
            {
                var deviceVariableList = new List<KR_VARIABLE>();
                // Devices are matched to the channel by PK_CHANNEL, and their variables by
                // PK_DEVICE.
                var devices = DeviceList.FindAll(row => row.PK_CHANNEL == channel.PK);//该通道下所有设备
                foreach (var d in devices)
                {
                    var relaVar = VariableList.FindAll(row => row.PK_DEVICE == d.PK);//找到每台设备下的变量
                    foreach (var v in relaVar)
                    {
                        // A device variable is kept only if it is not flagged DR, has BISARCHIVE
                        // set, has an archive period and is not in the system category.
                        if (!v.DR && v.BISARCHIVE && v.IARCHIVEPERIOD_VALUE != null && !v.SVARCATEGORY.Equals(KR_VARIABLE_SVARCATEGORY.EnumSystem))
                        {

                            deviceVariableList.Add(v);
                        }
                    }
                }

                if (deviceVariableList.Count > 0)
                {
                    // A channel with no qualifying variable gets no entry. Keys are channel PKs as
                    // strings.
                    dicVariable.Add(channel.PK.ToString(), deviceVariableList);
                }

            }

            //处理内部变量
            List<KR_VARIABLE> varList = VariableList.FindAll(row => !row.DR && row.PK_DEVICE == null && row.SVARCATEGORY == KR_VARIABLE_SVARCATEGORY.EnumValueFolder && row.IARCHIVEPERIOD_VALUE != null && row.BISARCHIVE);
            LogHelper.Info(string.Format("归档的内部变量变量个数：=====>{0}", varList.Count));//总共有几个变量
            // Internal variables with no folder are grouped together under Guid.Empty.
            var varForGroup = varList.GroupBy(k => k.PK_FOLDER ?? Guid.Empty).ToDictionary(k => k.Key, v => v.ToList());//按变量组PK分组
            varForGroup.ToList().ForEach(kv => LogHelper.Info(string.Format("内部变量分组结果=====>通道PK：{0} 变量个数：{1}", kv.Key, kv.Value.Count)));

            // Folder keys go into the same dictionary as channel keys. Dictionary.Add throws
            // ArgumentException if a folder PK string equals a channel PK that is already present.
            varForGroup.ToList().ForEach(kv => dicVariable.Add(kv.Key.ToString(), kv.Value.ToList()));//加入字典
            return dicVariable;
        }

        #endregion
    }
}
