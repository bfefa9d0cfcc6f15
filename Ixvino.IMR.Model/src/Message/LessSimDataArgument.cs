/*
 * Lists variable Guids and an interval as a protobuf-net contract, with IntervalTime starting at 1
 * unless it is set.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public class LessSimDataArgument
    {
        [ProtoMember(1)]
        public List<Guid> Variables { get; set; }

        

        [ProtoMember(2)]
        public int IntervalTime { set; get; } = 1;

        
    }
}
