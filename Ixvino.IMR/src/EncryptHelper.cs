/*
 * Generates activation codes and encrypts or decrypts text with a fixed passphrase through
 * AESEncrypt, which logs failures and returns an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixvino.IMR
{
    public class EncryptHelper
    {
        /// <summary>
        /// Every method here passes this passphrase to AESEncrypt, so codes and stored data decode
        /// only with this same value.
        /// </summary>
        const string DesKeyStr = "YOUR_ENCRYPTION_KEY";
        
        /// <summary>
        /// Decodes Base64 to UTF-8 text; invalid Base64 makes Convert.FromBase64String throw.
        /// </summary>
        public static string Base64Decode(string Base64String)
        {
            byte[] bytes;
            bytes = Convert.FromBase64String(Base64String);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// 生成激活码
        /// </summary>
        /// <returns></returns>
        public static string CreatActivationCode()
        {
            StringBuilder sb = new StringBuilder();
            
            {
                //使用Aes加密的后缀才有R G M I
                string tempstr = DateTime.Now.Ticks.ToString();
                // A tick count of 18 digits encrypts to 32 bytes, which is 44 Base64 characters
                // ending in one padding sign.
                var tempstr2 = AESEncrypt.Encode(tempstr, DesKeyStr);

                // Mapping the Base64 symbols to letters leaves only letters and digits to pick
                // from.
                tempstr2 = tempstr2.Replace("+", "I").Replace("/", "M").Replace("=", "R");

                //截取替换后的字符串生成序列号
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    byte[] randomBytes = new byte[4];
                    for (int j = 0; j < 5; j++)
                    {
                        for (int i = 0; i < 5; i++)
                        {
                            random.GetBytes(randomBytes);
                            // 25 picks in five groups of five, joined by four dashes, give a
                            // 29-character code, which is upper-cased at the end.
                            sb.Append(tempstr2[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)Math.Max(1, tempstr2.Length - 1))]);
                        }
                        if (j < 4)
                        {
                            sb.Append("-");
                        }
                    }
                }
            }
            return sb.ToString().ToUpper();
        }

        /// <summary>
        /// 加密核心数据
        /// </summary>
        /// <param name="coreInfo"></param>
        /// <returns></returns>
        public static string EncodeCoreInfo(string coreInfo)
        {
            // Null or empty input returns an empty string without encrypting.
            if (string.IsNullOrEmpty(coreInfo))
            {
                return "";
            }
            return AESEncrypt.Encode(coreInfo, DesKeyStr);
        }

        /// <summary>
        /// 解密核心数据
        /// </summary>
        /// <param name="coreInfo"></param>
        /// <returns></returns>
        public static string DecodeCoreInfo(string coreInfo)
        {
            if (string.IsNullOrEmpty(coreInfo))
            {
                return "";
            }
            return AESEncrypt.Decode(coreInfo, DesKeyStr);
        }
    }
}
