/*
 * Pairs one channel record with its list of configuration entries so that both travel together as
 * a single protobuf message.
 */
using Ixvino.IMR.Protocol;
using ProtoBuf;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class ChannelWithConfig : ModelBase
    {
        [ProtoMember(1)]
        public KR_CHANNEL channel { get; set; }

        [ProtoMember(2)]
        public List<ConfigModel> config { get; set; }
    }
}
