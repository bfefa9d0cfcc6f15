using System;

namespace IMR.Service
{
    /// <summary>
    /// 公式中可调用的函数
    /// </summary>
    public static class CommonClass
    {
        /// <summary>
        /// 线性计算 v*k+b，保留 n 位小数
        /// </summary>
        public static object LinearCalc(object v, object k, object b, int n)
        {
            return Math.Round(Convert.ToDouble(v) * Convert.ToDouble(k) + Convert.ToDouble(b), n);
        }
    }
}
