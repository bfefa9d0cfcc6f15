/*
 * Bundles the deployment tables into one protobuf message: twenty-four lists, one per record type,
 * tagged 1 through 24 in declaration order. Companies, projects, users, roles, departments and
 * powers sit beside channels, devices, variables, pages, programs and widgets, so a single
 * serialize or deserialize call moves the whole set.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    /// <summary>
    /// The tag numbers are each list's identity on the wire, so renumbering or reusing one would
    /// make payloads written earlier load into the wrong list.
    /// </summary>
    [ProtoContract]
    public class DeployModel
    {
        /// <summary>
        /// An empty list and a null list both write no bytes, so after a round trip either one
        /// comes back as null.
        /// </summary>
        [ProtoMember(1)]
        public List<KR_UPPER_ENTITY> KR_UPPER_ENTITY { get; set; }

        [ProtoMember(2)]
        public List<KR_COMPANY> KR_COMPANY { get; set; }

        [ProtoMember(3)]
        public List<KR_PROJECT> KR_PROJECT { get; set; }

        [ProtoMember(4)]
        public List<KR_UPPER> KR_UPPER { get; set; }

        [ProtoMember(5)]
        public List<KR_USER> KR_USER { get; set; }

        [ProtoMember(6)]
        public List<KR_ROLE> KR_ROLE { get; set; }

        [ProtoMember(7)]
        public List<KR_USER_ROLE> KR_USER_ROLE { get; set; }

        [ProtoMember(8)]
        public List<KR_USER_PROJECT> KR_USER_PROJECT { get; set; }

        [ProtoMember(9)]
        public List<KR_PAGE> KR_PAGE { get; set; }

        [ProtoMember(10)]
        public List<KR_FOLDER> KR_FOLDER { get; set; }

        [ProtoMember(11)]
        public List<KR_DB> KR_DB { get; set; }

        [ProtoMember(12)]
        public List<KR_CHANNEL> KR_CHANNEL { get; set; }

        [ProtoMember(13)]
        public List<KR_PROTOCOL_CONFIG> KR_PROTOCOL_CONFIG { get; set; }

        [ProtoMember(14)]
        public List<KR_DEVICE> KR_DEVICE { get; set; }

        [ProtoMember(15)]
        public List<KR_VARIABLE> KR_VARIABLE { get; set; }

        [ProtoMember(16)]
        public List<KR_PROTOCOL> KR_PROTOCOL { get; set; }

        [ProtoMember(17)]
        public List<KR_PAGE_CONTENT> KR_PAGE_CONTENT { get; set; }

        [ProtoMember(18)]
        public List<KR_PAGE_EVENT> KR_PAGE_EVENT { get; set; }

        [ProtoMember(19)]
        public List<KR_PROG> KR_PROG { get; set; }

        [ProtoMember(20)]
        public List<KR_PROG_CODE> KR_PROG_CODE { get; set; }

        [ProtoMember(21)]
        public List<KR_POWER> KR_POWER { get; set; }

        [ProtoMember(22)]
        public List<KR_ROLE_POWER> KR_ROLE_POWER { get; set; }

        [ProtoMember(23)]
        public List<KR_DEPARTMENT> KR_DEPARTMENT { get; set; }

        [ProtoMember(24)]
        public List<KR_WIDGET> KR_WIDGET { get; set; }
    }
}
