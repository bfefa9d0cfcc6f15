/*
 * Holds one device's Modbus settings and turns its point list into batched read requests.
 * CreateGroupMap splits Datas by the first character of each address into four read function
 * codes. MakeGroup then sorts each set by the numeric rest of the address and cuts it into windows
 * at most PDU addresses wide. Each window is stored in GroupMap under a "start,offset,size" key,
 * and the map is rebuilt on every CreateGroupMap call.
 */
using Ixvino.IMR.DataService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvino.IMR.Protocol
{
    public class ModbusDevice : Device
    {
        /// <summary>
        /// Maps function code to window key to the points read in that window; only MakeGroup fills
        /// it.
        /// </summary>
        private Dictionary<ReadFunctionCodeEnum, Dictionary<string, List<PData>>> groupMap;
        /// <summary>
        ///  16位整型解码顺序 
        /// </summary>
        [Config("16位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer16HL { get; set; } = DataFormat.CDAB;
        /// <summary>
        ///  32位整型解码顺序 
        /// </summary>
        [Config("32位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer32HL { get; set; } = DataFormat.ABCD;
        /// <summary>
        ///  64位整型解码顺序 
        /// </summary>
        [Config("64位整型解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Integer64HL { get; set; } = DataFormat.ABCD;
        /// <summary>
        ///  32位浮点解码顺序 
        /// </summary>
        [Config("32位浮点解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Floating32HL { get; set; } = DataFormat.ABCD;
        /// <summary>
        ///  64位浮点解码顺序 
        /// </summary>
        [Config("64位浮点解码顺序", ChannelTypeEnum.协议)]
        public DataFormat Floating64HL { get; set; } = DataFormat.ABCD;

        /// <summary>
        /// Width of one read window in address units: a window starting at 1 takes addresses below
        /// 65. It must be positive so each window holds at least its first point.
        /// </summary>
        public int PDU { get; set; } = 64;
        public ModbusDevice()
        {
            // Starts empty so GroupMap is not null before CreateGroupMap runs.
            this.groupMap = new Dictionary<ReadFunctionCodeEnum, Dictionary<string, List<PData>>>();
        }

        /// <summary>
        /// 站号
        /// </summary>
        [ConfigAttribute("站号", ChannelTypeEnum.协议)]
        public string StationString
        {
            get;
            set;
        }
        /// <summary>
        /// 站号类型
        /// </summary>
        [ConfigAttribute("站号类型", ChannelTypeEnum.协议)]
        public StationStringTypeEnum StationStringType
        {
            get;
            set;
        }

        /// <summary>
        /// 读功能码
        /// </summary>
        [Config("读取功能码", ChannelTypeEnum.协议)]
        public ReadFunctionCodeEnum ReadFunctionCode
        {
            get;
            set;
        }
        /// <summary>
        /// 写功能码
        /// </summary>
        [Config("写入取功能码", ChannelTypeEnum.协议)]
        public WriteFunctionCodeEnum WriteFunctionCode
        {
            get;
            set;
        }
        /// <summary>
        /// PLC地址类型
        /// </summary>
        [Config("地址类型", ChannelTypeEnum.协议)]
        public AddressTypeEnum AddressType
        {
            get;
            set;
        }
        /// <summary>
        /// 读取方式
        /// </summary>
        [Config("读取方式", ChannelTypeEnum.协议)]
        public ReadPatternEnum ReadPattern
        {
            get;
            set;
        }
        /// <summary>
        /// 轮询间隔
        /// </summary>
        [Config("设备变量轮询间隔", ChannelTypeEnum.协议)]
        public int DelayMS
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the field itself; a reference taken before CreateGroupMap keeps pointing at the
        /// replaced map.
        /// </summary>
        public Dictionary<ReadFunctionCodeEnum, Dictionary<string, List<PData>>> GroupMap { get { return groupMap; } }

        public void CreateGroupMap()
        {
            // A fresh map is needed on each call, since GroupMap.Add would throw for a function
            // code already present.
            groupMap = new Dictionary<ReadFunctionCodeEnum, Dictionary<string, List<PData>>>();
            //线圈状态 01 开头
            var coilPDatas = this.Datas.Where(d => d.Address.IndexOf("0") == 0).ToList();
            // Points are matched by their first address character only: 0 coils, 1 discrete
            // inputs, 3 input registers, 4 holding registers. Any other leading character leaves a
            // point out of every group.
            MakeGroup(coilPDatas, ReadFunctionCodeEnum.读线圈状态01);//读线圈 
            //离散输入状态 02 开头
            var discreteInputPDatas = this.Datas.Where(d => d.Address.IndexOf("1") == 0).ToList();
            MakeGroup(discreteInputPDatas, ReadFunctionCodeEnum.读离散输入状态02);//读离散
            //输入寄存器 04 开头
            var inputRegisterPDatas = this.Datas.Where(d => d.Address.IndexOf("3") == 0).ToList();
            MakeGroup(inputRegisterPDatas, ReadFunctionCodeEnum.读输入寄存器04);//读输入寄存器
            //保持寄存器 03 开头
            var holdingRegisterPDatas = this.Datas.Where(d => d.Address.IndexOf("4") == 0).ToList();
            MakeGroup(holdingRegisterPDatas, ReadFunctionCodeEnum.读保持寄存器03);//读保持寄存器
        }
        private void MakeGroup(List<PData> readFunctionPDatas, ReadFunctionCodeEnum functionCode)
        {
            // An empty set adds no entry, so GroupMap has keys only for function codes with
            // points.
            if (readFunctionPDatas.Count > 0)
            {

                //保持寄存器读取
                //保存当前读取的起始地址
                //先排序
                readFunctionPDatas = readFunctionPDatas.OrderBy(d => Convert.ToSingle(d.Address.Substring(1, d.Address.Length - 1))).ToList();
                //Dictionary 用来保存所有批量读取的标签
                //Key 分3段起始地址，偏移量，类型。分割
                //值为PData列表

                var startAddress = Convert.ToSingle(readFunctionPDatas[0].Address.Substring(1, readFunctionPDatas[0].Address.Length - 1));
                // startIndex is the first point not yet placed in a window. startAddress holds
                // that point's numeric address until it becomes the window limit.
                var startIndex = 0;
                var isMakeGroup = true;
                Dictionary<string, List<PData>> keyValuePairs = new Dictionary<string, List<PData>>();
                do
                {
                    List<PData> list = new List<PData>();
                    // Window start is the integer part of the first point's address, so 40005.3
                    // gives start 5.
                    var Address = ((int)startAddress).ToString();
                    string Offset = "";

                    //每组读取的最大地址
                    startAddress = PDU + (startAddress);
                    // Because the points are sorted, those below the limit form a run from
                    // startIndex. With PDU 64 and points 40001 Int16, 40010 Floating and 40100
                    // Int16, the first window takes 40001 and 40010.
                    list = readFunctionPDatas.GetRange(startIndex, readFunctionPDatas.Count() - startIndex).Where(d => Convert.ToSingle(d.Address.Substring(1, d.Address.Length - 1)) < startAddress).ToList();
                    string Type = "";
                    // Size in bytes comes from the last point's type only; the Floating at 40010
                    // gives 4.
                    switch (list[list.Count - 1].Type)
                    {
                        case ValueTypeEnum.Boolean:
                        case ValueTypeEnum.SByte:
                        case ValueTypeEnum.Byte:
                            Type = "1";//字节1byte
                            break;
                        case ValueTypeEnum.Int16:
                        case ValueTypeEnum.UInt16:
                            Type = "2";//单字2byte
                            break;
                        case ValueTypeEnum.Int32:
                        case ValueTypeEnum.UInt32:
                        case ValueTypeEnum.Floating:
                            Type = "4";//双字4byte
                            break;
                        case ValueTypeEnum.DOUBLE:
                        case ValueTypeEnum.LONG:
                        case ValueTypeEnum.ULONG:
                            Type = "8";//四字8byte
                            break;
                        default:
                            Type = "1";//字节1byte
                            break;
                    }
                    if (list.Count() == 1)
                    {
                        Offset = "0";
                    }
                    else
                    {
                        // Offset is the distance from the window start to the last point's
                        // register, dropping any bit suffix after a dot. Start 1 with last 40010
                        // gives 9, and so does 40010.2.
                        if (int.TryParse(list[list.Count - 1].Address, out int add))
                        {
                            Offset = (Convert.ToInt32((list[list.Count - 1].Address.Substring(1))) - int.Parse(Address)).ToString();
                        }
                        else
                        {
                            Offset = (Convert.ToInt32((list[list.Count - 1].Address.Split(".")[0].Substring(1))) - int.Parse(Address)).ToString();
                        }

                    }
                    // Each next start is at least the previous limit, so keys never repeat and Add
                    // does not throw; the example yields "1,9,4" then "100,0,2".
                    var Key = $"{Address},{Offset},{Type}";
                    keyValuePairs.Add(Key, list);

                    //准备下一组
                    startIndex += list.Count();

                    // The next window begins at the first unplaced point, not at the old limit, so
                    // gaps between addresses create no empty windows.
                    if (startIndex < readFunctionPDatas.Count())
                    {
                        startAddress = Convert.ToSingle(readFunctionPDatas[startIndex].Address.Substring(1, readFunctionPDatas[startIndex].Address.Length - 1));
                    }
                    else
                    {
                        isMakeGroup = false;
                    }
                } while (isMakeGroup);

                GroupMap.Add(functionCode, keyValuePairs);
            }
        }
    }

}
