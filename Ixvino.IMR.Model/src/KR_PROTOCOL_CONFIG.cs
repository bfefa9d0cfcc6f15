/*
 * Holds a single configuration string, the only property this class declares.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROTOCOL_CONFIG : ModelBase
    {
        [ProtoMember(1)]
        public String SCONFIG { get; set; }
    }
}
