/*
 * Names variables by code instead of Guid and adds a message Guid. The tag numbers, not the
 * declaration order, decide where each field sits on the wire.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public class LessSimDataArgumentWithMessageID
    {
        [ProtoMember(1)]
        public List<string> VariableCodes { get; set; }

        [ProtoMember(3)]
        public Guid MessageGuid { get; set; }


        [ProtoMember(2)]
        public int IntervalTime { set; get; } = 1;


    }
}
