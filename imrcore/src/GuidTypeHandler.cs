/*
 * A Dapper handler for Guid values: a byte array is passed to the Guid byte constructor, any other
 * value is parsed from its string form, and writes pass the Guid through unchanged.
 */
using System;
using System.Data;
using Dapper;

namespace Ixvino.IMR
{
    /// <summary>
    /// data.sqlite 中 Guid 的读写（文本或二进制）
    /// </summary>
    public class GuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override Guid Parse(object value)
        {
            if (value is byte[] bytes)
                return new Guid(bytes);
            return Guid.Parse(value.ToString());
        }

        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.Value = value;
        }
    }
}
