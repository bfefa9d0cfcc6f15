/*
 * Stores a company: full and short name, contact, phone, two spelling fields and an integer limit,
 * tagged 1 to 7 for protobuf.
 */
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_COMPANY : ModelBase
    {
        [ProtoMember(1)]
        public String SCOMPANYNAME { get; set; }

        [ProtoMember(2)]
        public String SSHORTNAME { get; set; }

        [ProtoMember(3)]
        public String SCONTACT { get; set; }

        [ProtoMember(4)]
        public String STEL { get; set; }

        [ProtoMember(5)]
        public String SNAMESPELL { get; set; }

        [ProtoMember(6)]
        public String SSHORTSPELL { get; set; }

        /// <summary>
        /// SRTLIMIT is a plain Int32, so a message without tag 7 reads it as 0 rather than as a
        /// missing value.
        /// </summary>
        [ProtoMember(7)]
        public Int32 SRTLIMIT { get; set; }

    }
}
