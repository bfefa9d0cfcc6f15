/*
 * Carries device records with an upper-entity key, a session id and a message Guid as a
 * protobuf-net contract under tags 1 to 4.
 */
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model.Message
{
    [ProtoContract]
    public class SimDeviceArgument
    {
        [ProtoMember(1)]
        public KR_DEVICE[] Devices { get; set; }

        [ProtoMember(2)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(3)]
        public Guid SessionID { get; set; }

        [ProtoMember(4)]
        public Guid MessageGuid { get; set; }
    }
}
