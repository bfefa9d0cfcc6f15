/*
 * Describes a device definition for a company and a protocol: name, brand, type, model, a
 * configuration string and a public flag.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_DEVICE_TEMP : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public Guid PK_PROTOCOL { get; set; }

        [ProtoMember(3)]
        public String STEMPNAME { get; set; }

        [ProtoMember(4)]
        public String STEMPBRAND { get; set; }

        [ProtoMember(5)]
        public String STEMPTYPE { get; set; }

        [ProtoMember(6)]
        public String STEMPMODEL { get; set; }

        /// <summary>
        /// The configuration is kept as one string; nothing in this class parses or checks it.
        /// </summary>
        [ProtoMember(7)]
        public String SCONFIG { get; set; }

        /// <summary>
        /// ISPUBLIC is a plain bool, so a message without tag 8 reads it as false.
        /// </summary>
        [ProtoMember(8)]
        public Boolean ISPUBLIC { get; set; }
    }
}
