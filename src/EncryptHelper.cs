/*
 * Provides one shared AES cipher derived from a key string. SetKey hashes the UTF-8 key with
 * SHA-256 to make a 256-bit key and takes the first 16 bytes of its SHA-1 hash as the IV, using
 * ECB mode with PKCS7 padding. Until a non-null key is set, Encrypt and Decrypt return their input
 * unchanged. ChannelPackage calls them for the encrypted package types.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VoiceAssistantModel
{
    public class EncryptHelper   // This is Singleton class
    {
        private static object _instanceLock = new object();
        private static EncryptHelper _sInstance;

        private RijndaelManaged aesManage;

        public EncryptHelper()
        {
        }

        public static EncryptHelper Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new EncryptHelper();
                        }
                    }
                }

                return _sInstance;
            }
        }

        /// <summary>
        /// Replaces the cipher for all later packages in both directions, so both ends must use the
        /// same key string. A null key turns encryption off again.
        /// </summary>
        public void SetKey(string key)
        {
            if (key == null)
            {
                aesManage = null;
                return;
            }

            byte[] origBytes = System.Text.Encoding.UTF8.GetBytes(key);

            SHA256Managed sh256 = new SHA256Managed();
            byte[] keyBytes = sh256.ComputeHash(origBytes);

            SHA1Managed sh1 = new SHA1Managed();
            byte[] ivBytes = sh1.ComputeHash(origBytes);
            ivBytes = ivBytes.Take(16).ToArray();

            aesManage = new RijndaelManaged();
            aesManage.KeySize = 256;
            aesManage.Key = keyBytes;
            aesManage.BlockSize = 128;
            aesManage.IV = ivBytes;
            aesManage.Mode = System.Security.Cryptography.CipherMode.ECB;
            aesManage.Padding = PaddingMode.PKCS7;
        }

        /// <summary>
        /// length lets a caller encrypt a prefix of data; a negative value means the whole array.
        /// PKCS7 always adds 1 to 16 bytes of padding, so 20 bytes become 32, and 16 bytes also
        /// become 32.
        /// </summary>
        public byte[] Encrypt(byte[] data, int length = -1)
        {
            if (aesManage == null)
            {
                return data;
            }

            if (length < 0)
            {
                length = data.Length;
            }

            ICryptoTransform cryptTransform = aesManage.CreateEncryptor();

            byte[] encryptBytes = cryptTransform.TransformFinalBlock(data, 0, length);

            cryptTransform.Dispose();

            return encryptBytes;
        }

        /// <summary>
        /// Returns null on any failure, such as a different key or an input length that is not a
        /// multiple of 16. ChannelPackage passes that null up to the read loop.
        /// </summary>
        public byte[] Decrypt(byte[] data, int length = -1)
        {
            if (aesManage == null)
            {
                return data;
            }

            if (length < 0)
            {
                length = data.Length;
            }

            try 
            {
                using (ICryptoTransform cryptTransform = aesManage.CreateDecryptor())
                {
                    byte[] decryptBytes = cryptTransform.TransformFinalBlock(data, 0, length);

                    return decryptBytes;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
