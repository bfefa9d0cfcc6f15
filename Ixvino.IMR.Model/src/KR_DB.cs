/*
 * Describes a database entry owned by a company, optionally tied to a project and a folder, with a
 * name, a kind and a connection string.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_DB : ModelBase
    {
        [ProtoMember(1)]
        public Guid PK_COMPANY { get; set; }

        /// <summary>
        /// A null project or folder id is written as an absent field and reads back as null.
        /// </summary>
        [ProtoMember(2)]
        public Nullable<Guid> PK_PROJECT { get; set; }

        [ProtoMember(3)]
        public Nullable<Guid> PK_FOLDER { get; set; }

        [ProtoMember(4)]
        public String SDBNAME { get; set; }

        [ProtoMember(5)]
        public KR_DB_STYPE STYPE { get; set; }

        [ProtoMember(6)]
        public String SCONNSTR { get; set; }
    }
}
