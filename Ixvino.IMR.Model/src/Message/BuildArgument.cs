/*
 * Bundles an upper-entity key, a session id, and lists of program and program-code records as a
 * protobuf-net contract under tags 1 to 4.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public class BuildArgument
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public List<KR_PROG> Progs { get; set; }

        [ProtoMember(3)]
        public List<KR_PROG_CODE> ProgCodes { get; set; }

        [ProtoMember(4)]
        public Guid SessionID { get; set; }
    }
}
