/*
 * Holds template content for a company with the same fields and tags 2 to 11 as KR_PAGE_CONTENT;
 * only tag 1 differs, a company id instead of an upper entity id.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PAGE_TEMPLATE_CONTENT : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public String SPAGECONTENT { get; set; }

        [ProtoMember(3)]
        public String SRENDERDONEEVENTCODE { get; set; }

        [ProtoMember(4)]
        public String SFUNCTIONCODE { get; set; }

        /// <summary>
        /// Height and width are plain ints, so an unset size reads as 0.
        /// </summary>
        [ProtoMember(5)]
        public Int32 NHEIGHT { get; set; }

        [ProtoMember(6)]
        public Int32 NWIDTH { get; set; }

        [ProtoMember(7)]
        public String SCSSCODE { get; set; }

        [ProtoMember(8)]
        public KR_PAGE_CONTENT_SBGTYPE? SBGTYPE { get; set; }

        [ProtoMember(9)]
        public String SBGCOLOR { get; set; }

        [ProtoMember(10)]
        public String SBGIMAGE { get; set; }

        [ProtoMember(11)]
        public KR_PAGE_CONTENT_SBGIMAGESTYLE? SBGIMAGESTYLE { get; set; }
    }
}
