/*
 * Stores one block of code text for an upper entity, tagged 1 and 2 for protobuf.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;
using System.Linq.Expressions;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROG_CODE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public String SCODE { get; set; }
    }
}
