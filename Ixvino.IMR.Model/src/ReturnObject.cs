/*
 * Wraps a call's result as an untyped value together with any exception it raised.
 */
using System;

namespace Ixvino.IMR.Model
{
    public class ReturnObject
    {
        /// <summary>
        /// 返回的结果对象
        /// </summary>
        public object Value { get; set; }
        /// <summary>
        /// 异常对象
        /// </summary>
        public Exception Exception { get; set; }
    }
}
