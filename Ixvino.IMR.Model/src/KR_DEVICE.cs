/*
 * Records a device under an upper entity and a channel, with an optional folder, a code and a
 * name, and can carry its channel record inline.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_DEVICE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        /// <summary>
        /// ForeignKey binds this id to the Channel navigation property; when Channel is loaded,
        /// serializing a device nests the channel and, through it, any loaded protocol.
        /// </summary>
        [ForeignKey("Channel")]
        [ProtoMember(2)]
        public Guid PK_CHANNEL { get; set; }

        [ProtoMember(3)]
        public Guid? PK_FOLDER { get; set; }

        [ProtoMember(4)]
        public String SDEVICECODE { get; set; }

        [ProtoMember(5)]
        public String SDEVICENAME { get; set; }

        [ProtoMember(6)]
        public KR_CHANNEL Channel { get; set; }
    }
}
