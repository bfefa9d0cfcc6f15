/*
 * Holds a list of variables with an optional channel key and an optional device key; the category
 * it reports is read from the first variable alone, so the list must be set and non-empty before
 * that property is read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Ixvino.IMR.Database;

namespace Ixvino.IMR.Core
{
    public class VariableWriteGroup
    {

        /// <summary>
        /// 通道ID
        /// </summary>
        public Guid? ChannelPK { get; set; }

        /// <summary>
        /// 设备ID
        /// </summary>
        public Guid? DevicePK { get; set; }

        /// <summary>
        /// 变量
        /// </summary>
        public List<Model.KR_VARIABLE> Variables { get; set; }

        /// <summary>
        /// 变量类型
        /// </summary>
        public Model.KR_VARIABLE_SVARCATEGORY Varcategory { get { return this.Variables[0].SVARCATEGORY; } }
    }
}
