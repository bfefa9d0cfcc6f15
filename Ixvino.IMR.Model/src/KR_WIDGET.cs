/*
 * Describes a reusable screen widget, with its script and stylesheet text stored as strings, a
 * type, a numeric category with a sort position, an icon and a flag. Widgets shared by all tenants
 * and widgets owned by one tenant have the same shape and differ only in PK_COMPANY.
 */
using System;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// 可重用组件
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_WIDGET : ModelBase
    {
        /// <summary>
        /// 归属租户，如果是系统内置组件，则为空
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public Guid? PK_COMPANY
        {
            get; set;
        }
        /// <summary>
        /// 组件名称
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string NAME
        {
            get; set;
        }
        /// <summary>
        /// 名称编码
        /// </summary>
        [ProtoBuf.ProtoMember(3)]
        public string CODE
        {
            get; set;
        }
        /// <summary>
        /// 组件的JS内容
        /// </summary>
        [ProtoBuf.ProtoMember(4)]
        public string CONTENT
        {
            get; set;
        }
        /// <summary>
        /// 组件的CSS内容
        /// </summary>
        [ProtoBuf.ProtoMember(5)]
        public string CSSCONTENT
        {
            get; set;
        }
        /// <summary>
        /// 组件类型
        /// </summary>
        [ProtoBuf.ProtoMember(6)]
        public WIDGETTYPE TYPE
        {
            get; set;
        }
        /// <summary>
        /// 组件分类
        /// </summary>
        [ProtoBuf.ProtoMember(7)]
        public int CATEGORY
        {
            // A plain int rather than an enum, so any number is accepted; CATEGOGYSORT orders
            // widgets inside that category.
            get; set;
        }
        /// <summary>
        /// 组件分类排序
        /// </summary>
        [ProtoBuf.ProtoMember(8)]
        public int CATEGOGYSORT
        {
            get; set;
        }
        /// <summary>
        /// 组件图标
        /// </summary>
        [ProtoBuf.ProtoMember(9)]
        public string IMAGE
        {
            get; set;
        }
        /// <summary>
        /// Serialised as member 10; as a bool it is false in a new instance.
        /// </summary>
        [ProtoBuf.ProtoMember(10)]
        public bool ISAVAIABLE
        {
            get; set;
        }
    }
}
