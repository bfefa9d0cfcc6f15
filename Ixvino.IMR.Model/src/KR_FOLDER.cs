/*
 * Represents a folder in a tree: it always names a company and a parent, and may also point at a
 * project, upper entity, channel or device, with user and role flags and an optional kind.
 */
using ProtoBuf;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_FOLDER : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public Guid? PK_PROJECT { get; set; }

        [ProtoMember(3)]
        public Guid? PK_UPPER_ENTITY { get; set; }

        [ProtoMember(4)]
        public Guid? PK_CHANNEL { get; set; }

        [ProtoMember(5)]
        public Guid? PK_DEVICE { get; set; }

        [ProtoMember(6)]
        public Boolean BISUSER { get; set; }

        [ProtoMember(7)]
        public Boolean BISROLE { get; set; }

        [ProtoMember(8)]
        public String SFOLDERNAME { get; set; }

        /// <summary>
        /// Unlike the other links, the parent id is a plain Guid, so every folder carries one; how
        /// a top-level folder is marked is not decided in this class.
        /// </summary>
        [ProtoMember(9)]
        public Guid PK_PARENT { get; set; }

        [ProtoMember(10)]
        public FOLDER_STYPE? STYPE { get; set; }
    }
}
