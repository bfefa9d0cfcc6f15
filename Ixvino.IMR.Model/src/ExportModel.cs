/*
 * Gathers pages with their content, events and variables into four protobuf-tagged lists, so a set
 * of pages can be written and read as one message.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    public class ExportModel
    {
        /// <summary>
        /// These lists use tags 9, 17, 18 and 15 in DeployModel but 1 to 4 here, so bytes of one
        /// message do not read as the other.
        /// </summary>
        [ProtoMember(1)]
        public List<KR_PAGE> KR_PAGE { get; set; }

        [ProtoMember(2)]
        public List<KR_PAGE_CONTENT> KR_PAGE_CONTENT { get; set; }

        [ProtoMember(3)]
        public List<KR_PAGE_EVENT> KR_PAGE_EVENT { get; set; }

        [ProtoMember(4)]
        public List<KR_VARIABLE> KR_VARIABLE { get; set; }
    }
}
