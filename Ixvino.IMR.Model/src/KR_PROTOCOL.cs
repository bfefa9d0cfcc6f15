/*
 * Describes a protocol with an optional owning company, a name, a DLL file name and a type name,
 * all held as strings.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROTOCOL : ModelBase
    {
        [ProtoMember(1)]
        public Guid? PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public String SPROTOCOLNAME { get; set; }

        [ProtoMember(3)]
        public String SDLLFILE { get; set; }

        [ProtoMember(4)]
        public String STYPENAME { get; set; }
    }
}
