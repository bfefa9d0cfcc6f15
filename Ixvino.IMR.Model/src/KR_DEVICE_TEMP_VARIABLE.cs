/*
 * Defines one variable of a device template, linked by the template id, with its type, code, name,
 * address, formula, archive settings, update period and a SOPCUAPATH string.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_DEVICE_TEMP_VARIABLE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_DEVICE_TEMP { get; set; }

        [ProtoMember(2)]
        public KR_VARIABLE_SVARTYPE SVARTYPE { get; set; }

        [ProtoMember(3)]
        public String SVARCODE { get; set; }

        [ProtoMember(4)]
        public String SVARNAME { get; set; }

        [ProtoMember(5)]
        public String SVARADDRESS { get; set; }

        [ProtoMember(6)]
        public String SFORMULA { get; set; }

        [ProtoMember(7)]
        public Boolean BISARCHIVE { get; set; }

        /// <summary>
        /// IARCHIVEPERIOD_VALUE and IUPDATEPERIOD are nullable ints, so leaving them unset is
        /// different from setting 0; the period's unit is held separately in SARCHIVEPERIOD_TYPE.
        /// </summary>
        [ProtoMember(8)]
        public Nullable<Int32> IARCHIVEPERIOD_VALUE { get; set; }

        [ProtoMember(9)]
        public KR_VARIABLE_SARCHIVEPERIOD_TYPE SARCHIVEPERIOD_TYPE { get; set; }

        [ProtoMember(10)]
        public KR_VARIABLE_SARCHIVEMODE SARCHIVEMODE { get; set; }

        [ProtoMember(11)]
        public Nullable<Int32> IUPDATEPERIOD { get; set; }

        [ProtoMember(12)]
        public String SOPCUAPATH { get; set; }
    }
}
