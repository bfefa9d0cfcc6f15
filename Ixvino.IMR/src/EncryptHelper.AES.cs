/*
 * Encrypts and decrypts strings with AES-256 in CBC mode and returns ciphertext as Base64. Both
 * methods derive key and IV the same way. The passphrase is hashed with SHA-256 and fed to PBKDF2
 * with a fixed salt and 1000 iterations. The first 32 bytes become the key and the next 16 the IV.
 * Because nothing random enters, Decode can reverse Encode given only the passphrase.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixvino.IMR
{
    public class AESEncrypt
    {
        /// <summary>
        /// 加密 sValue 当前需加密的值 sKey 加密密钥
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="sKey"></param>
        /// <returns></returns>
        public static string Encode(string sValue, string sKey)
        {
            byte[] bytesToBeEncrypted = Encoding.UTF8.GetBytes(sValue);

            //hash for the password
            var bytesPasswordKey = Encoding.UTF8.GetBytes(sKey);

            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;

                    bytesPasswordKey = SHA256.Create().ComputeHash(bytesPasswordKey);

                    // The salt must match the one in Decode byte for byte, or the derived key and
                    // IV differ.
                    var salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(bytesPasswordKey, salt, 1000);

                    // KeySize 256 and BlockSize 128 give 32 key bytes and 16 IV bytes, drawn in
                    // order from one derivation stream.
                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);

                    aes.Mode = CipherMode.CBC;

                    using (ICryptoTransform cryptoTransform = aes.CreateEncryptor())
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        byte[] encrptedContents;

                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytesToBeEncrypted, 0, bytesToBeEncrypted.Length);

                            //Need all final block

                            cryptoStream.Dispose();
                        }

                        // The CryptoStream was disposed above, which writes the final padded
                        // block; reading the MemoryStream before that would lose it. For example,
                        // 13 bytes of plaintext pad to 16 and encode as 24 Base64 characters.
                        encrptedContents = memoryStream.ToArray();

                        return Convert.ToBase64String(encrptedContents);
                    }


                }
            }



            catch (Exception ex)
            {
                // Any failure is logged and turned into an empty string, so callers must treat an
                // empty result as failure.
                LogHelper.Error(ex);
                return "";
            }
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="sKey"></param>
        /// <returns></returns>
        public static string Decode(string sValue, string sKey)
        {
            // This conversion sits outside the try, so invalid Base64 throws to the caller instead
            // of returning an empty string.
            byte[] bytesToBeDecrypted = Convert.FromBase64String(sValue);

            //hash
            byte[] bytesPasswordKey = Encoding.UTF8.GetBytes(sKey);
            byte[] salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.BlockSize = 128;

                    bytesPasswordKey = SHA256.Create().ComputeHash(bytesPasswordKey);

                    Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(bytesPasswordKey, salt, 1000);

                    aes.Key = key.GetBytes(aes.KeySize / 8);
                    aes.IV = key.GetBytes(aes.BlockSize / 8);

                    aes.Mode = CipherMode.CBC;

                    using (ICryptoTransform cryptoTransform = aes.CreateDecryptor())
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        byte[] plainTextContents;

                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytesToBeDecrypted, 0, bytesToBeDecrypted.Length);

                            cryptoStream.Dispose(); //Need all final block
                        }

                        plainTextContents = memoryStream.ToArray();

                        return Encoding.UTF8.GetString(plainTextContents);
                    }
                }
            }
            catch (Exception ex)
            {
                // Decryption errors, such as bad padding from a wrong passphrase or altered data,
                // are logged and give an empty string.
                LogHelper.Error(ex);
                return "";
            }
        }
    }
}
