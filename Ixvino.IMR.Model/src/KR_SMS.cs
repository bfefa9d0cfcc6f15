/*
 * Pairs a phone number with a code as a ModelBase-derived protobuf contract.
 */
namespace Ixvino.IMR.Model
{
    /// <summary>
    /// Its PK, timestamps and deleted flag come from ModelBase.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class KR_SMS : ModelBase
    {
        /// <summary>
        /// 手机号码
        /// </summary>
        [ProtoBuf.ProtoMember(1)]
        public string PHONE
        {
            get; set;
        }
        /// <summary>
        /// 验证码
        /// </summary>
        [ProtoBuf.ProtoMember(2)]
        public string SMSCODE
        {
            get; set;
        }
    }
}
