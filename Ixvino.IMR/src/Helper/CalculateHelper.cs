/*
 * Evaluates a formula string to a double after its named parameters have been replaced with their
 * values. Calculate passes the text through a fixed pipeline. First it lowercases the text and
 * substitutes parameters, then strips spaces. StrPreprocessing then shortens sin, cos and tan to
 * s, c and t and marks minus signs. ToPostfix turns the infix text into a list of doubles and
 * operator strings using an operator stack, and CalculationPostfix evaluates that list with a
 * value stack. All methods are static and share no state, each stage working only on what the
 * previous one returns, so the order matters. "#" is the rounding operator, with the number of
 * decimals on its right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace Ixvino.IMR.Helper
{
    /// <summary>
    /// 数学运算助手
    /// </summary>
    public  class CalculateHelper
    {


        /// <summary>
        /// Each stage relies on the previous one's output; for example, ToPostfix only knows the
        /// one-letter s, c and t that StrPreprocessing produces. Malformed input ends in an
        /// exception from a later stage, such as double.Parse on "1.2.3".
        /// </summary>
        public static double  Calculate(string formular,List<CalParameter> calParameters)
        {

            // The formula and each name are both lowercased, so names match regardless of case;
            // inserted values are not lowercased.
            formular = formular.ToLower();
            //构造计算参数对照表

            var sortedPar = calParameters.OrderByDescending(p => p.Name.Length);
 
            //进行参数曹成
            foreach (var parameter in sortedPar)
            {
                // Longest names go first so a short name cannot consume part of a longer one: with
                // a=1 and ab=5, "ab+a" becomes "5+1", whereas replacing "a" first would leave
                // "1b+1". Every occurrence is replaced except inside sin, cos and tan, which a name
                // longer than them is tried before.
                formular = Regex.Replace(formular, parameter.Name.Length > 3 ? Regex.Escape(parameter.Name.ToLower()) + "|(sin|cos|tan)" : "(sin|cos|tan)|" + Regex.Escape(parameter.Name.ToLower()), m => m.Groups[1].Success ? m.Value : parameter.Value);
            }

     
            //去除无效空格
            RemoveSpaces(ref formular);
            //字符串预处理
            StrPreprocessing(ref formular);
            //转后缀表达式
            List<object> postFix = ToPostfix(formular);
            //进行计算
            return CalculationPostfix(postFix);
        }

        /// <summary>
        /// Numbers are pushed onto the value stack; s, c and t pop one value and every other
        /// operator pops two. Example: 3 4 2 * + leaves 3, 8 after * and 11 after +.
        /// </summary>
        private static double CalculationPostfix(List<object> list)
        {
            var tempList = new List<double>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is double)
                {
                    tempList.Add((double)list[i]);

                }
                else
                {
                    string op = (string)list[i];
                    switch (op)
                    {
                        // The argument is taken in degrees and converted by π/180 before Math.Sin,
                        // so s30 yields 0.5.
                        case "s":
                            {
                                double temp = tempList.Last();
                                tempList.RemoveAt(tempList.Count - 1);
                                tempList.Add(Math.Sin(temp * Math.PI / 180));
                                break;
                            }
                        case "c":
                            {
                                double temp = tempList.Last();
                                tempList.RemoveAt(tempList.Count - 1);
                                tempList.Add(Math.Cos(temp * Math.PI / 180));
                                break;
                            }
                        case "t":
                            {
                                double temp = tempList.Last();
                                tempList.RemoveAt(tempList.Count - 1);
                                tempList.Add(Math.Tan(temp * Math.PI / 180));
                                break;
                            }
                        default:
                            {
                                // The first value popped is the right operand: for 10 4 -, temp1
                                // is 4 and temp2 is 10, and Operation computes 10 - 4.
                                double temp1 = tempList.Last();
                                tempList.RemoveAt(tempList.Count - 1);

                                double temp2 = tempList.Last();
                                tempList.RemoveAt(tempList.Count - 1);

                                tempList.Add(Operation(temp2, temp1, op));
                                break;
                            }
                    }
                }
            }
            // For a well-formed expression exactly one value remains at the bottom of the stack.
            // An empty postfix list throws here, and an operator with too few operands throws
            // earlier from Last().
            return tempList[0];        
        }

        /// <summary>
        /// 把预处理后的中缀表达式转换为后缀表达式
        /// </summary>
        /// <param name="infix"></param>
        /// <returns></returns>
        private static List<object> ToPostfix(string infix)
        {
            // Shunting-yard conversion. Digits build a number token and "(" is pushed. ")" moves
            // operators to the output until the matching "(", which is dropped. An incoming
            // operator first pops every stacked operator whose Grade is at least its own.
            var postfixList = new List<object>();//后缀表达式栈
            var opList = new List<string>();//运算符栈

            int length = infix.Length;//字符串长度
            // validId and validLength mark the digit run being read; a number is flushed only when
            // a non-digit arrives or the string ends.
            int validId = 0;//字符串起始下标
            int validLength = 0;//截取字符串长度

            for (int i = 0; i < length; i++)
            {
                string curChar = infix.Substring(i, 1);//当前字符
                if (IsNum(curChar))
                {
                    validLength++;
                    // A number at the very end has no following character to flush it, so it is
                    // emitted here.
                    if (i == length - 1) postfixList.Add(ParseNum(infix.Substring(validId, validLength)));//最后一个数字入栈

                }
                else
                {
                    // Any non-digit ends the current number. Characters that are neither digits
                    // nor handled below, such as a letter from an unreplaced name, do only this
                    // and are then dropped by the default case.
                    string numStr = infix.Substring(validId, validLength);//截取的数字
                    if (numStr.Length != 0) postfixList.Add(ParseNum(numStr));//字符串为非空，则为数字，直接入栈
                    validId = i + 1;//validId移动到下一个
                    validLength = 0;//截取长度清零
                }
                switch (curChar)
                {
                    case "("://入栈
                        {
                            opList.Add(curChar);
                            break;
                        }
                    case ")"://出栈直到遇到“(”
                        {
                            // If no "(" is stacked, this moves the whole operator stack to the
                            // output and stops.
                            while (opList.Count > 0)
                            {
                                if (opList.Last() != "(")
                                {
                                    postfixList.Add(opList.Last());
                                    opList.RemoveAt(opList.Count - 1);
                                }
                                else
                                {
                                    opList.RemoveAt(opList.Count - 1);
                                    break;
                                }

                            }
                            break;
                        }
                    case "+":
                    case "-":
                    case "*":
                    case "/":
                    case "%":
                    case "^":
                    case "s":
                    case "c":
                    case "t":
                    // "#" has Grade -1, so on arrival it pops every stacked operator down to "(", and once
                    // stacked nothing but ")" or the end moves it. So "1+2.345#1" becomes 1 2.345
                    // + 1 #, rounding the whole sum to one decimal.
                    case "#":
                        {
                            while (opList.Count > 0)
                            {
                                // Popping on equal grade makes each level left-associative: 8-3-2
                                // gives 8 3 - 2 - = 3, and 2^3^2 evaluates as (2^3)^2 = 64.
                                if (Priority(curChar, opList.Last()))//比较优先级确定是否出栈
                                {
                                    postfixList.Add(opList.Last());
                                    opList.RemoveAt(opList.Count - 1);
                                }
                                else
                                    break;
                            }
                            opList.Add(curChar);//入栈
                            break;
                        }
                    default:
                        break;

                }

            }
            //剩余运算符按照次序出栈
            while (opList.Count > 0)
            {
                // Leftover operators leave from the top down, so for 1+2*3 the output is 1 2 3 *
                // +.
                postfixList.Add(opList.Last());
                opList.RemoveAt(opList.Count - 1);
            }

            return postfixList;
        }

        /// <summary>
        /// 字符串预处理，可以准确识别数学中的“-”前面是否有左操作数
        /// 下划线代表负号
        /// </summary>
        /// <param name="infix"></param>
        private static void StrPreprocessing(ref string infix)
        {
            int length = infix.Length;//字符串长度
            //计算三角函数去除两个f
            while (infix.IndexOf("sin") >= 0 || infix.IndexOf("cos") >= 0 || infix.IndexOf("tan") >= 0)
            {
                // Each pass removes the two letters after the first sin, cos and tan found,
                // leaving s, c or t. The loop repeats until none remain, so "sin30+sin60" takes
                // two passes to become "s30+s60".
                int subPosition = infix.IndexOf("sin");
                if (subPosition != -1)
                    infix = infix.Remove(subPosition + 1, 2);

                subPosition = infix.IndexOf("cos");
                if (subPosition != -1)
                    infix = infix.Remove(subPosition + 1, 2);

                subPosition = infix.IndexOf("tan");
                if (subPosition != -1)
                    infix = infix.Remove(subPosition + 1, 2);

            }

            ///用下划线代表负号
            length = infix.Length;//字符串长度
            // Each "-" is rewritten as subtraction or a sign, judged only by the character just
            // before it.
            StringBuilder strBuil = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                string curChar = infix.Substring(i, 1);//当前字符
                if (curChar == "-")
                {
                    // A leading minus gets a zero in front so ToPostfix always sees a binary
                    // minus: "-5+2" becomes "0-5+2" = -3.
                    if (i == 0)//第一个字符是”-“
                    {
                        strBuil.Append("0-");
                    }
                    else
                    {
                        string preChar = infix.Substring(i - 1, 1);//前一个字符
                        // After a digit, "." or "_", the minus is subtraction and is kept.
                        if (IsNum(preChar))//如果前一个字符是数字
                        {
                            strBuil.Append(curChar);
                        }
                        else if (IsSymbol(preChar))
                        {
                            // After an operator the minus becomes "_", which IsNum counts as a digit, so
                            // "2^-1" becomes "2^_1"; ParseNum reads -1 and the result is 0.5.
                            strBuil.Append("_");
                        }
                        else//否则标记需要增添一个0
                        {
                            // Elsewhere, such as after "(", a zero is inserted: "(-3)*2" becomes
                            // "(0-3)*2" = -6.
                            strBuil.Append("0-");
                        }
                    }
                }
                else
                    strBuil.Append(curChar);
            }
            infix = strBuil.ToString();
        }

        /// <summary>
        /// 去除字符串中的空格
        /// </summary>
        /// <param name="infix"></param>
        private static void RemoveSpaces(ref string infix)
        {
            int length = infix.Length;//字符串长度
            StringBuilder strBuil = new StringBuilder();//新建字符串拼接
            // Only the plain space character is dropped; tabs and other whitespace pass through.
            int i = 0;
            while (i < length)
            {
                string curChar = infix.Substring(i, 1);//当前字符
                if (curChar == " ")//如果是空格
                {

                }
                else//否则加入到字符串中
                {
                    strBuil.Append(curChar);
                }
                i++;
            }
            infix = strBuil.ToString();
        }

        /// <summary>
        /// 计算方法
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="op"></param>
        /// <returns></returns>
        private static double Operation(double a, double b, string op)
        {
            // a is the left operand and b the right, in the order CalculationPostfix passes them.
            switch (op)
            {
                case "+":
                    return a + b;
                case "-":
                    return a - b;
                case "*":
                    return a * b;
                case "/":
                    // Double division does not throw on zero: 1/0 gives infinity and 0/0 gives
                    // NaN.
                    return a / b;
                case "%":
                    // The remainder keeps the dividend's sign: -7 % 3 is -1.
                    return a % b;
                case "^":
                    return Math.Pow(a, b);
                case "#":
                    // b becomes the decimal count through its string form, so it must be a whole
                    // number from 0 to 15: "3.14159#2" gives 3.14, while 2.5 fails in int.Parse.
                    // Midpoints round to even, so 2.5#0 gives 2.
                    return Math.Round(a, int.Parse(b.ToString()));
                default:
                    throw new Exception();
            }
        }

        /// <summary>
        /// 判断是否应当出栈
        /// 比较算符的优先级
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        private static bool Priority(string a, string b)
        {
            // Returns true, meaning "pop b", when the incoming a does not outrank the stacked b;
            // only a strictly higher grade or a stacked "(" leaves b in place.
            if (Grade(a) > Grade(b) || b == "(")
                return false;
            else
                return true;
        }

        /// <summary>
        /// 赋予操作符优先级
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static int Grade(string s)
        {
            // "(" has the lowest real grade, so arithmetic operators and functions arriving inside
            // parentheses never pop it. Functions rank highest, so s30+1 yields 30 s 1 + = 1.5.
            switch (s)
            {
                case "(":
                    return 0;
                case "+":
                case "-":
                    return 1;
                case "/":
                case "*":
                case "%":
                    return 2;
                case "^":
                    return 3;
                case "s":
                case "t":
                case "c":
                    return 4;
                case ")":
                    return 5;
                // "#" falls here with -1, below even "(".
                default:
                    return -1;
            }
        }


        /// <summary>
        /// 判断是否为有效数字
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsNum(string s)
        {
            // "_" counts as a digit so a marked negative like "_1" is read as one token, and "."
            // keeps decimals like "2.5" together.
            switch (s)
            {
                case "_":
                case "0":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                case "6":
                case "7":
                case "8":
                case "9":
                case ".":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 是否为运算符
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsSymbol(object s)
        {
            switch (s)
            {
                case "+":
                case "-":
                case "*":
                case "/":
                case "%":
                case "^":
                case "s":
                case "c":
                case "t":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 把字符串转换成数字
        /// 下划线代表负号
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        private static double ParseNum(string num)
        {
            // ToPostfix only calls this with non-empty text; a leading "_" from StrPreprocessing
            // is stripped and the parsed value negated.
            if (num.Length > 0)
            {
                if (num.Substring(0, 1) == "_") return -double.Parse(num.Substring(1, num.Length - 1));//取出数组的时候去掉标记的下划线
                else return double.Parse(num.Substring(0, num.Length));//取出数组
            }
            else throw new Exception();
        }



    }

    /// <summary>
    /// 计算参数
    /// </summary>
    public class CalParameter
    {
        /// <summary>
        /// 参数
        /// </summary>
        public string  Name;
        /// <summary>
        /// 值
        /// </summary>
        public string Value;


        /// <summary>
        /// Name is matched against the lowercased formula, and Value is inserted as raw text that
        /// is then parsed like the rest of the formula.
        /// </summary>
        public CalParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }






}
