/*
 * Binds a piece of code to a page cell: the owning entity and page, the event kind, the cell id
 * and the code text.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;


namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PAGE_EVENT : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public Guid PK_PAGE { get; set; }

        [ProtoMember(3)]
        public KR_PAGE_EVENT_STYPE STYPE { get; set; }

        /// <summary>
        /// These tags run one higher than in KR_PAGE_TEMPLATE_EVENT, which has no entity id.
        /// </summary>
        [ProtoMember(4)]
        public Guid SCELLID { get; set; }

        [ProtoMember(5)]
        public String SCODE { get; set; }
    }
}
