using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace K2Data
{
    #region K2Token
    /// <summary>
    /// The token that the token server gives all its clients, and the encryption keyed by it.
    /// </summary>
    public static class K2Token
    {
        #region Refresh
        /// <summary>
        /// Gets a token from api/Token. True only on a success status with a token that is not
        /// blank; otherwise false with an empty token.
        /// </summary>
        public static bool Refresh(K2ServerSettings Server, out string Token, K2ServiceLog Log, ILogger Logger)
        {
            Token = string.Empty;

            try
            {
                string Body = Server.Get("api/Token", Log, Logger, "K2Token", "Refresh");
                if (Body == null)
                {
                    return false;
                }

                string Result = JsonConvert.DeserializeObject<string>(Body);
                if (string.IsNullOrWhiteSpace(Result))
                {
                    K2ServiceLog.LogError(Log, Logger, "K2Token", "Refresh", K2Translate.noToken());
                    return false;
                }

                Token = Result;
                return true;
            }
            catch (Exception e)
            {
                K2ServiceLog.LogException(Log, Logger, "K2Token", "Refresh", e);
                return false;
            }
        }
        #endregion Refresh

        #region Encryption
        /// <summary>
        /// AES-256-CBC keyed by the SHA-256 of the token, with a random IV before the cipher text,
        /// in Base64. Null or empty stays as it is.
        /// </summary>
        public static string Encrypt(string Value, string Token)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return Value;
            }

            using (Aes Cipher = NewCipher(Token))
            {
                Cipher.GenerateIV();
                using (ICryptoTransform Encryptor = Cipher.CreateEncryptor())
                {
                    byte[] Plain = Encoding.UTF8.GetBytes(Value);
                    byte[] Encrypted = Encryptor.TransformFinalBlock(Plain, 0, Plain.Length);
                    byte[] Result = new byte[Cipher.IV.Length + Encrypted.Length];
                    Cipher.IV.CopyTo(Result, 0);
                    Encrypted.CopyTo(Result, Cipher.IV.Length);
                    return Convert.ToBase64String(Result);
                }
            }
        }

        /// <summary>
        /// The reverse of Encrypt.
        /// </summary>
        public static string Decrypt(string Value, string Token)
        {
            if (string.IsNullOrEmpty(Value))
            {
                return Value;
            }

            byte[] Data = Convert.FromBase64String(Value);
            using (Aes Cipher = NewCipher(Token))
            {
                byte[] IV = new byte[Cipher.BlockSize / 8];
                Array.Copy(Data, IV, IV.Length);
                Cipher.IV = IV;
                using (ICryptoTransform Decryptor = Cipher.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(Decryptor.TransformFinalBlock(Data, IV.Length, Data.Length - IV.Length));
                }
            }
        }

        private static Aes NewCipher(string Token)
        {
            Aes Cipher = Aes.Create();
            Cipher.Mode = CipherMode.CBC;
            Cipher.Padding = PaddingMode.PKCS7;
            using (SHA256 Hash = SHA256.Create())
            {
                Cipher.Key = Hash.ComputeHash(Encoding.UTF8.GetBytes(Token ?? string.Empty));
            }
            return Cipher;
        }
        #endregion Encryption
    }
    #endregion K2Token
}
