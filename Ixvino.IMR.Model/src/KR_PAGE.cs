/*
 * Describes a page owned by an upper entity, with an optional folder, a code, a name, a page type
 * and four display flags.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PAGE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public Nullable<Guid> PK_FOLDER { get; set; }

        [ProtoMember(3)]
        public String SPAGECODE { get; set; }

        [ProtoMember(4)]
        public String SPAGENAME { get; set; }

        [ProtoMember(5)]
        public KR_PAGE_SPAGETYPE SPAGETYPE { get; set; }

        /// <summary>
        /// Tags jump from 5 to 11; protobuf only needs unique numbers, but the ones in use must
        /// stay fixed, and KR_PAGE_TEMPLATE puts these same flags at 13 to 16, so a page's bytes do
        /// not read as a template.
        /// </summary>
        [ProtoMember(11)]
        public Boolean BISINDEX { get; set; }

        [ProtoMember(12)]
        public Boolean BISNAV { get; set; }

        [ProtoMember(13)]
        public Boolean BISCONTAINNAV { get; set; }

        [ProtoMember(14)]
        public Boolean BISSHOWHEADER { get; set; }
    }
}
