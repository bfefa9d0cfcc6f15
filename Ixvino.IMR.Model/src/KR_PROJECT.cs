/*
 * Records a project within a company: a code, a name and an optional folder id, which reads back
 * as null when unset.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROJECT : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public String SPROJCODE { get; set; }

        [ProtoMember(3)]
        public String SPROJNAME { get; set; }

        [ProtoMember(4)]
        public Guid? PK_FOLDER { get; set; }
    }
}
