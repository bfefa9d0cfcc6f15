/*
 * Defines a power entry with optional company, project and upper entity scope, a code, name, type,
 * category, sort order, system flag, optional parent, page URL and parameters.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_POWER : ModelBase
    {
        /// <summary>
        /// All three scope ids are nullable, so an entry may be tied to none, some or all of
        /// company, project and upper entity.
        /// </summary>
        [ProtoMember(1)]
        public Guid? PK_COMPANY { get; set; }

        [ProtoMember(2)]
        public Guid? PK_PROJECT { get; set; }

        [ProtoMember(3)]
        public Guid? PK_UPPER_ENTITY { get; set; }

        [ProtoMember(4)]
        public String SPOWERCODE { get; set; }

        [ProtoMember(5)]
        public String SPOWERNAME { get; set; }

        [ProtoMember(6)]
        public KR_POWER_STYPE STYPE { get; set; }

        [ProtoMember(7)]
        public KR_POWER_SGATEGORY SCATEGORY { get; set; }

        /// <summary>
        /// SSORT is a plain int, so entries that never set it all read as 0 and tie.
        /// </summary>
        [ProtoMember(8)]
        public Int32 SSORT { get; set; }

        [ProtoMember(9)]
        public Boolean SISSYSTEM { get; set; }

        /// <summary>
        /// A null parent marks an entry with no parent among the PK_PARENT links.
        /// </summary>
        [ProtoMember(10)]
        public Guid? PK_PARENT { get; set; }

        [ProtoMember(11)]
        public String SPAGEURL { get; set; }

        [ProtoMember(12)]
        public String SPARAMETERS { get; set; }
    }
}
