/*
 * Encrypts text for the server and decrypts its replies. Encrypt turns UTF-8 text into AES-CBC
 * ciphertext with PKCS7 padding, and ByteArrayToString turns those bytes into uppercase hex for
 * sending. Incoming hex goes the other way through StringToByteArray and Decrypt. Every call uses
 * the same fixed key and IV, so both sides must hold identical values.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LanmeRen
{
    /// <summary>
    /// Payload encryption shared with the server: AES with the fixed key and IV below, PKCS7
    /// padding, UTF-8 text, carried as hex text.
    /// </summary>
    public class aes
    {
        public enum modeType
        {
            CBC
        }

        /// <summary>
        /// The key is 32 ASCII bytes, which selects AES-256. The IV is 16 bytes, the AES block
        /// size; any other length is rejected when assigned to the cipher.
        /// </summary>
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("LanmeRenMobileKeyForPayload2017!");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("LanmeRenMobileIV");

        /// <summary>
        /// Each call builds and returns a new cipher, which Encrypt and Decrypt then own and
        /// dispose.
        /// </summary>
        private Aes CreateCipher(modeType mode)
        {
            Aes cipher = Aes.Create();
            cipher.Mode = CipherMode.CBC;
            cipher.Padding = PaddingMode.PKCS7;
            cipher.Key = Key;
            cipher.IV = IV;
            return cipher;
        }

        public byte[] Encrypt(string text, modeType mode)
        {
            using (Aes cipher = CreateCipher(mode))
            using (ICryptoTransform encryptor = cipher.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // PKCS7 pads up to the next 16-byte multiple and adds a full block when the input
                // already fits: 5 bytes of text give 16 bytes, and 16 give 32.
                return encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
        }

        public string Decrypt(byte[] data, modeType mode)
        {
            using (Aes cipher = CreateCipher(mode))
            using (ICryptoTransform decryptor = cipher.CreateDecryptor())
            {
                // A wrong key, a length that is not a multiple of 16 or corrupted bytes make
                // TransformFinalBlock throw a CryptographicException.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public string ByteArrayToString(byte[] data)
        {
            StringBuilder hex = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
                hex.AppendFormat("{0:X2}", b);
            return hex.ToString();
        }

        public byte[] StringToByteArray(string hex)
        {
            // The length is halved with truncation, so an odd-length "0AF" gives one byte, 0x0A. A
            // non-hex pair makes Convert.ToByte throw a FormatException.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return data;
        }
    }
}
