/*
 * Describes a program owned by an upper entity: code, info, an enable flag and a type, plus
 * optional condition, period and delay settings that may be left unset.
 */
using System;
using ProtoBuf;
using ProtoBuf.Meta;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.Model
{
    [ProtoContract]
    public class KR_PROG : ModelBase
    {
        [ProtoMember(1)]
        public Guid? PK_FOLDER { get; set; }

        [ProtoMember(2)]
        public Guid PK_UPPER_ENTITY { get; set; }

        [ProtoMember(3)]
        public String SPROGCODE { get; set; }

        [ProtoMember(4)]
        public String SPROGINFO { get; set; }

        /// <summary>
        /// BENABLE is a plain bool, so a message without tag 5 reads it as false.
        /// </summary>
        [ProtoMember(5)]
        public Boolean BENABLE { get; set; }

        [ProtoMember(6)]
        public KR_PROG_STYPE STYPE { get; set; }

        /// <summary>
        /// Every condition and period field from here on is nullable or a string, so any subset can
        /// stay unset and still comes back null after a round trip.
        /// </summary>
        [ProtoMember(7)]
        public KR_PROG_SCONDITIONTYPE? SCONDITIONTYPE { get; set; }

        [ProtoMember(8)]
        public KR_PROG_SCONDITIONTIME? SCONDITIONTIME { get; set; }

        [ProtoMember(9)]
        public Int32? SCONDITIONTIMEDELAY { get; set; }

        /// <summary>
        /// A nullable DateTime; protobuf-net writes it only when it has a value.
        /// </summary>
        [ProtoMember(10)]
        public DateTime? SCONDITIONTIMESTATIC { get; set; }

        [ProtoMember(11)]
        public String SCONDITIONVARCODE { get; set; }

        [ProtoMember(12)]
        public KR_PROG_SPERIODTYPE? SPERIODTYPE { get; set; }

        /// <summary>
        /// Month, week, day and hour are stored as strings, while minute and second are nullable
        /// ints, so code reading a schedule has to handle the two forms differently.
        /// </summary>
        [ProtoMember(13)]
        public String SPERIODMONTH { get; set; }

        [ProtoMember(14)]
        public String SPERIODWEEK { get; set; }

        [ProtoMember(15)]
        public String SPERIODDAY { get; set; }

        [ProtoMember(16)]
        public String SPERIODHOUR { get; set; }

        [ProtoMember(17)]
        public Int32? SPERIODMINUTE { get; set; }

        [ProtoMember(18)]
        public Int32? SPERIODSECOND { get; set; }

        [ProtoMember(19)]
        public Int32? SWHILEDELAY { get; set; }
    }
}
