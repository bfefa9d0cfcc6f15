/*
 * Describes a protocol template tied to a protocol id, with DLL file, type name, config name,
 * name, code and channel type strings tagged 1 to 7.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROTOCOL_TEMPLATE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_PROTOCOL { get; set; }
        [ProtoMember(2)]
        public String SDLLFILE { get; set; }
        [ProtoMember(3)]
        public String STYPENAME { get; set; }
        [ProtoMember(4)]
        public String SCONFIGNAME { get; set; }
        [ProtoMember(5)]
        public String SNAME { get; set; }
        [ProtoMember(6)]
        public String SCODE { get; set; }
        /// <summary>
        /// SCHANNELTYPE is also a string on KR_CHANNEL, where it uses tag 6 instead of 7.
        /// </summary>
        [ProtoMember(7)]
        public String SCHANNELTYPE { get; set; }
    }
}
