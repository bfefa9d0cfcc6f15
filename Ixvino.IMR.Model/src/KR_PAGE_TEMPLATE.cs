/*
 * Describes a page template owned by a company: code, name, image, page type, a category number,
 * visibility, public and share flags, the page display flags and an optional link to a page.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PAGE_TEMPLATE : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public Nullable<Guid> PK_FOLDER { get; set; }

        [ProtoMember(3)]
        public String SPAGECODE { get; set; }

        [ProtoMember(4)]
        public String SPAGENAME { get; set; }

        [ProtoMember(5)]
        public String SPAGEIMAGE { get; set; }

        [ProtoMember(6)]
        public KR_PAGE_SPAGETYPE SPAGETYPE { get; set; }

        [ProtoMember(7)]
        public Int32 SPAGECATEGORY { get; set; }

        /// <summary>
        /// Tags skip 8 to 10, and the display flags here use 13 to 16 where KR_PAGE uses 11 to 14,
        /// so copying between the two types must go field by field.
        /// </summary>
        [ProtoMember(11)]
        public Boolean BISVISIBLE { get; set; }

        [ProtoMember(12)]
        public Boolean BISPUBLIC { get; set; }

        [ProtoMember(13)]
        public Boolean BISINDEX { get; set; }

        [ProtoMember(14)]
        public Boolean BISNAV { get; set; }

        [ProtoMember(15)]
        public Boolean BISCONTAINNAV { get; set; }

        [ProtoMember(16)]
        public Boolean BISSHOWHEADER { get; set; }

        /// <summary>
        /// PK_PAGE is nullable, so a template need not point at any page.
        /// </summary>
        [ProtoMember(17)]
        public Nullable<Guid> PK_PAGE { get; set; }

        [ProtoMember(18)]
        public Boolean BISSHARE { get; set; }
    }
}
