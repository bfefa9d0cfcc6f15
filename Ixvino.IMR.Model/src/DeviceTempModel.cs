/*
 * Carries one device's name, code and memo together with its protocol configuration entries and
 * its variable records, tagged 1 to 5 for protobuf.
 */
using Ixvino.IMR.Protocol;
using ProtoBuf;
using System.Collections.Generic;

namespace Ixvino.IMR.Model
{
    public class DeviceTempModel
    {
        [ProtoMember(1)]
        public string SDEVICENAME { get; set; }

        [ProtoMember(2)]
        public string SDEVICECODE { get; set; }

        [ProtoMember(3)]
        public string SMEMO { get; set; }

        [ProtoMember(4)]
        public List<ConfigModel> deviceProtocolConfig { get; set; }

        [ProtoMember(5)]
        public List<KR_VARIABLE> variables { get; set; }
    }
}
