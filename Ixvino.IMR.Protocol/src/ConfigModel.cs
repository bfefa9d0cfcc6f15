/*
 * Protobuf contract for one protocol configuration item: a display label, the target property
 * name, value and channel type strings, the value as text, and an optional list of text/value
 * choices.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// 协议配置项：一个带 [Config] 的属性及其取值，按 PropertyName 填回通道或设备
    /// </summary>
    [ProtoContract]
    public class ConfigModel
    {
        /// <summary>
        /// The ProtoMember numbers are the wire tags, so changing one makes previously serialized
        /// items read into the wrong field.
        /// </summary>
        [ProtoMember(1)]
        public string Label { get; set; }
        [ProtoMember(2)]
        public string PropertyName { get; set; }
        [ProtoMember(3)]
        public string ValueType { get; set; }
        [ProtoMember(4)]
        public string ChannelType { get; set; }
        [ProtoMember(5)]
        public string Value { get; set; }
        [ProtoMember(6)]
        public List<SelectItem> SelectItems { get; set; }

        [ProtoContract]
        public class SelectItem
        {
            [ProtoMember(1)]
            public string Text { get; set; }
            [ProtoMember(2)]
            public string Value { get; set; }
        }
    }
}
