/*
 * Carries variable records or codes for an upper entity, plus session and message ids, an
 * interval, a calculated-value flag and a simulation kind.
 */
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public  class SimDataArgument
    {
        [ProtoMember(1)]
        public KR_VARIABLE[] Variables { get; set; }

        [ProtoMember(2)]
        public Guid PK_UPPER_ENTITY { get; set; }
        [ProtoMember(3)]
        public bool IsCalcValue { set; get; }

        [ProtoMember(4)]
         public Guid SessionID { get; set; }

        [ProtoMember(5)]
        public Guid MessageGuid { get; set; }

        [ProtoMember(6)]
        public int IntervalTime { set; get; } = 1;

        /// <summary>
        /// Starts as SIMDATA (1); without the initialiser it would be 0, which names no member.
        /// </summary>
        [ProtoMember(7)]
        public SIMDATAType SimDataType { set; get; } = SIMDATAType.SIMDATA;

        [ProtoMember(8)]
        public string[]  VariableCodes { set; get; }

       
        


    }
}
