/*
 * Turns strings into Base64 text and back with RijndaelManaged, using a key and IV held in static
 * fields. Because of that, any instance can read what another wrote, and the same text always
 * encrypts to the same output. The string overloads convert through UTF-8 and Base64 and call the
 * byte overloads. Those run Transform with the encryptor or decryptor created once in the
 * constructor.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace RocketLauncher.Updater.Util
{
    public class SimpleAES
    {
        /// <summary>
        /// 32 bytes select a 256-bit key, and the 16-byte vector matches the 128-bit block size.
        /// </summary>
        private static byte[] key = new byte[32] {
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
        };
        private static byte[] vector = new byte[16] {
            0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0x00
        };

        private ICryptoTransform encryptor;
        private ICryptoTransform decryptor;
        private UTF8Encoding encoder;

        public SimpleAES()
        {
            RijndaelManaged rm = new RijndaelManaged();
            encryptor = rm.CreateEncryptor(key, vector);
            decryptor = rm.CreateDecryptor(key, vector);
            encoder = new UTF8Encoding();
        }

        public string Encrypt(string unencrypted)
        {
            return Convert.ToBase64String(Encrypt(encoder.GetBytes(unencrypted)));
        }

        public string Decrypt(string encrypted)
        {
            return encoder.GetString(Decrypt(Convert.FromBase64String(encrypted)));
        }

        public byte[] Encrypt(byte[] buffer)
        {
            return Transform(buffer, encryptor);
        }

        public byte[] Decrypt(byte[] buffer)
        {
            return Transform(buffer, decryptor);
        }

        /// <summary>
        /// Disposing the CryptoStream flushes the final padded block into the MemoryStream, so
        /// ToArray has to come after the using block; a closed MemoryStream still returns its
        /// bytes.
        /// </summary>
        protected byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            MemoryStream stream = new MemoryStream();
            using (CryptoStream cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
            {
                cs.Write(buffer, 0, buffer.Length);
            }
            return stream.ToArray();
        }
    }
}
