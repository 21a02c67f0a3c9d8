using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Utility
{
    /// <summary>
    /// Static helpers for MD5 hex digests, password-based AES string encryption and RSA byte
    /// encryption. All state is static, so SetSecretString changes the secret for every caller in
    /// the process.
    /// </summary>
    public static class CryptLib
    {
        /// <summary>
        /// Secret used by EnCrypt and DeCrypt. Text encrypted under one value can only be decrypted
        /// under the same value, so it must be set before the first EnCrypt whose output another
        /// side has to read.
        /// </summary>
        private static string m_secretString = "123456789"; //Valore di default che viene cambiato dall'applicazione che la importa.

        /// <summary>
        /// Fixed salt for every key derivation. Together with the secret it fully determines the
        /// AES key, so changing it makes all earlier ciphertext unreadable. Rfc2898DeriveBytes
        /// rejects salts shorter than 8 bytes.
        /// </summary>
        static byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");
        static Log m_log;

        /// <summary>
        /// Returns 32 lowercase hex characters, one pair for each of the 16 digest bytes. The text
        /// goes through Encoding.Default, which depends on the runtime and the system code page, so
        /// non-ASCII input can hash differently on another machine. Null input throws.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            byte[] data = md5Hasher.ComputeHash(Encoding.Default.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" keeps the leading zero, e.g. 0x0A becomes "0a", so the result length is
                // always 32.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Hashes the bytes as given. The result matches the string overload only when the bytes
        /// came from Encoding.Default.
        /// </summary>
        public static string getMd5Hash(byte[] input)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Compute the hash of the input bytes.
            byte[] data = md5Hasher.ComputeHash(input);
            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        } //getMd5Hash

        public static void SetSecretString(string secretCode)
        {
            m_secretString = secretCode;
        }

        /// <summary>
        /// Encrypts with the current secret, then decrypts the result again as a round-trip check.
        /// A mismatch is only logged and the ciphertext is still returned. Any exception, including
        /// null or empty input, is logged and gives "". A successful result is never empty, so ""
        /// always means failure.
        /// </summary>
        public static string EnCrypt(string str)
        {
            try
            {
                string ret = EncryptStringAES(str, m_secretString);
                string str2 = DecryptStringAES(ret, m_secretString);
                if (str2 != str)
                {
                    // A new Log is built per failure, and its constructor may delete an oversized
                    // log file.
                    m_log = new Log("CRYPT", "");
                    m_log.Error("EnCrypt. Error: compression error");
                }
                return ret;
            }
            catch (Exception e)
            {
                m_log = new Log("CRYPT", "");
                m_log.Error("EnCrypt. Error: " + e.ToString());
                return "";
            }
        }//EnCrypt

        /// <summary>
        /// Logs the input and returns "" on any exception: null or empty input, bad Base64, a
        /// malformed IV header or a padding error. A wrong secret can also decrypt without error
        /// into wrong text.
        /// </summary>
        public static string DeCrypt(string encodedString)
        {
            try
            {
                string ret = DecryptStringAES(encodedString, m_secretString);
                return ret;
            }
            catch (Exception e)
            {
                m_log = new Log("CRYPT", "");
                m_log.Error("EnCrypt. Encoded string <" + encodedString + "> Error: " + e.ToString());
                return "";
            }
        }//DeCrypt

        /// <summary>
        /// Needs only the public key parts. Returns null on any failure, including data longer than
        /// the key allows. With a 2048-bit key that limit is 256 - 11 = 245 bytes for PKCS#1 v1.5,
        /// or 256 - 42 = 214 bytes with OAEP.
        /// </summary>
        static byte[] RSAEncrypt(byte[] DataToEncrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding)
        {
            try
            {
                byte[] encryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    //Import the RSA Key information. This only needs
                    //toinclude the public key information.
                    RSA.ImportParameters(RSAKeyInfo);

                    //Encrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.  
                    encryptedData = RSA.Encrypt(DataToEncrypt, DoOAEPPadding);
                }
                return encryptedData;
            }
            catch
            {
                return null;
            }

        }//RSAEncrypt

        /// <summary>
        /// The key must include the private parts, and DoOAEPPadding must match the value used to
        /// encrypt. Returns null on any failure.
        /// </summary>
        static public byte[] RSADecrypt(byte[] DataToDecrypt, RSAParameters RSAKeyInfo, bool DoOAEPPadding)
        {
            try
            {
                byte[] decryptedData;
                //Create a new instance of RSACryptoServiceProvider.
                using (RSACryptoServiceProvider RSA = new RSACryptoServiceProvider())
                {
                    //Import the RSA Key information. This needs
                    //to include the private key information.
                    RSA.ImportParameters(RSAKeyInfo);

                    //Decrypt the passed byte array and specify OAEP padding.  
                    //OAEP padding is only available on Microsoft Windows XP or
                    //later.  
                    decryptedData = RSA.Decrypt(DataToDecrypt, DoOAEPPadding);
                }
                return decryptedData;
            }
            catch
            {
                return null;
            }
        }//RSADecrypt

        /// <summary>
        /// Output is Base64 of [4-byte IV length][IV][ciphertext]. The key comes from
        /// Rfc2898DeriveBytes with its default iteration count and hash, so DecryptStringAES must
        /// derive it the same way. A fresh random IV is made per call, so the same input gives
        /// different output each time. Null or empty plainText or secret throws
        /// ArgumentNullException.
        /// </summary>
        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                throw new ArgumentNullException("plainText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            string outStr = null;
            RijndaelManaged aesAlg = null;

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // Create a RijndaelManaged object
                aesAlg = new RijndaelManaged();
                // RijndaelManaged defaults to a 256-bit key, so 32 bytes are taken. Both methods
                // must take the same count from a fresh derivation to get the same key.
                aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // prepend the IV
                    msEncrypt.Write(BitConverter.GetBytes(aesAlg.IV.Length), 0, sizeof(int));
                    // Size example: "abc" is 3 UTF-8 bytes, padded to one 16-byte block, giving 4
                    // + 16 + 16 = 36 bytes. Base64 turns these into 48 characters.
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                    }
                    // Runs after the CryptoStream is disposed, which flushes the final padded
                    // block. ToArray still works on the MemoryStream that this disposal closed.
                    outStr = Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                {
                    aesAlg.Clear();
                }
            }

            // Return the encrypted bytes from the memory stream.
            return outStr;
        }//EncryptStringAES

        /// ------------------------------------------------------------------------------------  
        /// <summary>  
        /// Decrypt a string with RijndaelManaged. Key size: 256 bit  
        /// </summary>  
        /// <param name="cipherText">Text to be decrypted</param>  
        /// <param name="sharedSecret">A password used to generate a key for decryption.</param> 
        /// <returns>Decrypted text.</returns>  
        /// ------------------------------------------------------------------------------------  
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                throw new ArgumentNullException("cipherText");
            }

            if (string.IsNullOrEmpty(sharedSecret))
            {
                throw new ArgumentNullException("sharedSecret");
            }

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged aesAlg = null;

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            try
            {
                // generate the key from the shared secret and the salt
                Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(sharedSecret, _salt);

                // Create the streams used for decryption.                
                using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(cipherText)))
                {
                    // Create a RijndaelManaged object
                    // with the specified key and IV.
                    aesAlg = new RijndaelManaged();
                    // Must match the key size and derivation used in EncryptStringAES.
                    aesAlg.Key = key.GetBytes(aesAlg.KeySize / 8);
                    // Get the initialization vector from the encrypted stream
                    aesAlg.IV = ReadByteArray(msDecrypt);
                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                    // Reads from the current position, i.e. the bytes after the IV header. A wrong
                    // key either throws CryptographicException on the padding or yields wrong
                    // text.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {

                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }

            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (aesAlg != null)
                {
                    aesAlg.Clear();
                }
            }

            return plaintext;
        }//DecryptStringAES

        /// <summary>
        /// Reads a 4-byte length followed by that many bytes. Negative lengths, or lengths beyond
        /// the remaining bytes, are rejected before allocating. The stream must be seekable, and
        /// each Read is expected to fill its buffer, which holds for MemoryStream.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {

            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            // Uses machine byte order, like the writer. On little-endian systems the bytes 10 00
            // 00 00 give 16.
            int length = BitConverter.ToInt32(rawLength, 0);
            if (length < 0 || length > s.Length - s.Position)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[length];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }//ReadByteArray

    }//CryptLib
}
