/*
 * Defines protobuf-net requests that carry one variable value or a batch of values for an upper
 * entity. WriteMessage holds a dynamic result with a quality string and a Guid.
 */
using ProtoBuf;
using System;

namespace Ixvino.IMR.Model.Message
{ [ProtoContract]
    public class WriteArgument
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }
        [ProtoMember(2)]
        public string VariableCode { get; set; }

        /// <summary>
        /// The value travels as a string whatever the variable's type.
        /// </summary>
        [ProtoMember(3)]
        public string VariableValue { get; set; }
        [ProtoMember(4)]
        public Guid SessionID { get; set; }

        [ProtoMember(5)]
        public Guid MessageGuid { get; set; }



    }

    [ProtoContract]
    public class BatchWriteArgument
    {
        [ProtoMember(1)]
        public Guid PK_UPPER_ENTITY { get; set; }
        /// <summary>
        /// Codes and values sit in two separate arrays, and nothing here checks that their lengths
        /// agree.
        /// </summary>
        [ProtoMember(2)]
        public string[] VariableCodes { get; set; }

        [ProtoMember(3)]
        public string[] VariableValues { get; set; }
        [ProtoMember(4)]
        public Guid SessionID { get; set; }

        [ProtoMember(5)]
        public Guid MessageGuid { get; set; }



    }

    public class WriteMessage
    {
        public dynamic Result { get; set; }

        public string Quality { get; set; }

        public Guid Guid { get; set; }
    }
}
