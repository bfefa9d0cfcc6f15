/*
 * Evaluates a text formula with the DynamicExpresso interpreter, binding as named parameters those
 * entries of a shared value dictionary whose keys appear in the formula text. AlivedCalculation
 * takes a snapshot of the dictionary, converts each matched value according to its declared
 * ValueTypeEnum, orders the parameters, registers a LinearCalc function and the BitConverter type,
 * and then evaluates the formula as T.
 */
using DynamicExpresso;
using Ixvino.IMR;
using Ixvino.IMR.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace IMR.Service
{
    /// <summary>
    /// 公式计算服务
    /// </summary>
    public class CalService
    {
        #region 公式计算
        /// <summary>
        /// 公式计算
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formular"></param>
        /// <param name="alldata"></param>
        /// <returns></returns>
        public static object AlivedCalculation<T>(string formular, ConcurrentDictionary<string, PData> alldata)
        {
            // Stays default(T) when no key matches. A formula that names no known variable is then
            // never evaluated and returns the boxed default, for example 0 when T is double.
            T result = default(T);

            List<KeyValuePair<string, PData>> dataItems = new List<KeyValuePair<string, PData>>();
            if (alldata != null && alldata.Count > 0)
            {
                // ToArray takes a point-in-time copy of the concurrent dictionary, so writes made
                // while the loop runs do not change which values are bound.
                dataItems.AddRange(alldata.ToArray());
            }

            try
            {
                List<Parameter> parameters = new List<Parameter>();
                foreach (var item in dataItems)
                {
                    // This is a plain substring test: a key "A1" also matches a formula that
                    // contains "A10", so both entries are bound as parameters.
                    if (formular.IndexOf(item.Key) > -1)
                    {
                        switch (item.Value.Type)
                        {
                            case ValueTypeEnum.SByte:
                            case ValueTypeEnum.Byte:
                            case ValueTypeEnum.UShort:
                            case ValueTypeEnum.Short:
                            case ValueTypeEnum.UInt32:
                            case ValueTypeEnum.Int32:
                                // Integer kinds up to 32 bits are bound as float (Single).
                                parameters.Add(new Parameter(item.Key, Convert.ToSingle(item.Value.Value)));
                                break;
                            case ValueTypeEnum.Float:
                            case ValueTypeEnum.ULong:
                            case ValueTypeEnum.Long:
                                // Float, ULong and Long values are all bound as double.
                                parameters.Add(new Parameter(item.Key, Convert.ToDouble(item.Value.Value)));
                                break;
                            case ValueTypeEnum.Bool:
                                parameters.Add(new Parameter(item.Key, Convert.ToBoolean(item.Value.Value)));
                                break;
                            default:
                                parameters.Add(new Parameter(item.Key, item.Value.Value));
                                break;
                        }
                    }
                }
                if (parameters.Count > 0)
                {
                    // Parameters are handed to the interpreter with the longest name first.
                    parameters = parameters.OrderByDescending(p => p.Name.Length).ToList();
                    var interpreter = new Interpreter();

                    //公式引入线性计算
                    interpreter.SetFunction("LinearCalc", new Func<object, object, object, int, double>((v, k, b, n) => (double)CommonClass.LinearCalc(v, k, b, n)));

                    //引入类库
                    interpreter.Reference(typeof(BitConverter));


                    result = interpreter.Eval<T>(formular, parameters.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Any conversion or evaluation failure is logged at debug level and returns null,
                // unlike the no-match path, which returns default(T).
                LogHelper.Debug($"公式计算错误：{ex.Message}，公式：{formular}");
                return null;
            }


            return result;
        }
        #endregion
    }
}
