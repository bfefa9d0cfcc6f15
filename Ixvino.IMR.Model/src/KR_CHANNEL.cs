/*
 * Holds one channel record: its protocol id, owning upper entity, optional folder, code, name and
 * type, plus the protocol record itself as a navigation property.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_CHANNEL : ModelBase
    {
        /// <summary>
        /// The ForeignKey attribute binds this id to the Protocol navigation property below, so the
        /// two must refer to the same record.
        /// </summary>
        [ForeignKey("Protocol")]
        [ProtoMember(1)]
        public Guid PK_PROTOCOL { get; set; }

        [ProtoMember(2)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(3)]
        public Guid? PK_FOLDER { get; set; }

        [ProtoMember(4)]
        public string SCHANNELCODE { get; set; }

        [ProtoMember(5)]
        public string SCHANNELNAME { get; set; }

        [ProtoMember(6)]
        public string SCHANNELTYPE { get; set; }

        /// <summary>
        /// Because the navigation property has tag 7, a loaded protocol is written inside the
        /// channel; when it is null, only the id in tag 1 goes out.
        /// </summary>
        [ProtoMember(7)]

        public KR_PROTOCOL Protocol { get; set; }
    }
}
