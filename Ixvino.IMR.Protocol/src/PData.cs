/*
 * Declares point value types and categories, and PData, which carries a point's definition and its
 * latest reading. ValueTypeEnum gives many spellings the same numbers, so parsing any of them
 * yields one value; PDataMessage copies a PData for sending.
 */
using System;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// Aliases share values, so ToString on such a value may return any of its names; compare by
    /// value, not by name.
    /// </summary>
    public enum ValueTypeEnum
    {
        WORD = 0,
        DWORD = 1,
        FLOAT = 2,

        IEEE754 = 3,
        DATE = 4,
        STRING = 5,
        BOOL = 6,
        DOUBLE = 7,
        SHORT = 8,
        INT = 9,
        ULONG = 10,
        LONG = 11,
        UINT8 = 12,
        INT8 = 13,

        // 其他文件中的写法
        Bool = BOOL, Boolean = BOOL, BOOLEAN = BOOL, Bit = BOOL, TypeAlertBool = BOOL, Byte = UINT8, BYTE = UINT8, SByte = INT8, Sbyte = INT8,
        UShort = WORD, Ushort = WORD, UInt16 = WORD, Short = SHORT, Int16 = SHORT, SmallInt = SHORT, UInt32 = DWORD, Uint = DWORD, UINT = DWORD,
        Int = INT, Int32 = INT, ULong = ULONG, Ulong = ULONG, Long = LONG, Float = FLOAT, Floating = FLOAT, Real = FLOAT, Double = DOUBLE, Date = DATE, Char = STRING
    }

    /// <summary>
    /// 协议相关数据：协议变量，内部变量，报警标示变量
    /// </summary>
    public enum VARCATEGORY
    {
        协议变量 = 1,
        内部变量 =2 ,
        报警变量 = 3
    }

    /// <summary>
    /// 一个点位的数据：定义（由部署的变量填入）和当前值
    /// </summary>
    public class PData
    {
        public Guid PK { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Address { get; set; }
        public ValueTypeEnum Type { get; set; }
        public VARCATEGORY Category { get; set; }
        public string Formular { get; set; }
        public string AlarmMessage { get; set; }
        public string RelieveMessage { get; set; }
        public ArchiveModeEnum SARCHIVEMODE { get; set; }
        public int? IUPDATEPERIOD { get; set; }
        /// <summary>
        /// PDataMessage sends Value and CalcValue through ToString; RawValue is not sent.
        /// </summary>
        public object Value { get; set; }
        public object RawValue { get; set; }
        public object CalcValue { get; set; }
        public ReturnQualityEnum Quality { get; set; } = ReturnQualityEnum.UNKNOWN;
        /// <summary>
        /// When null, PDataMessage uses the current local time instead.
        /// </summary>
        public DateTime? Timestamp { get; set; }
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }
}
