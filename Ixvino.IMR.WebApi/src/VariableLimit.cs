/*
 * Looks up the global-variable length limit for one entity key and returns 1024 when no matching
 * non-deleted row exists.
 */
using System;
using System.Linq;
using Ixvino.IMR.Model;

namespace Ixvino.IMR.WebApi
{
	/// <summary>
	/// 全局变量的长度限制,没单位的全局变量使用该长度限制
	/// </summary>
	public class VariableLimit : BaseApi
	{
		/// <summary>
		/// 获取全局变量的长度限制
		/// </summary>
		/// <param name="upperEntityPk">单位Pk</param>
		/// <returns></returns>
		public int getVariableLimit(Guid upperEntityPk)
		{
			if(upperEntityPk == Guid.Empty)
			{
				throw new Exception("缺少参数upperEntityPk");
			}
			// DR false skips soft-deleted rows, and SingleOrDefault throws if more than one active
			// row shares this key.
			var line = db.KR_UPPER_ENTITY_LIMIT.SingleOrDefault(row => row.PK_UPPER_ENTITY == upperEntityPk && row.DR == false); 

			if (line != null)
			{
				return line.VAR_LIMIT;
			}
			//默认1024
			return 1024;

		}

	}
}
