/*
 * Holds the byte-level routines for PVK keys: random salt generation, two salted 32-byte key
 * digests, a data transform driven by a key and salt, and a CRC-32 checksum. The digest and
 * transform methods first expand the key string into bytes using the salt, and the methods share
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace ModManagerGUI.Services
{
    public class SecurityService
    {
        /// <summary>
        /// Fills 16 bytes from the cryptographic random generator. The result is meant as the salt
        /// argument of the other methods.
        /// </summary>
        public byte[] GenerateSalt()
        {
            byte[] salt = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            return salt;
        }

        /// <summary>
        /// Concatenates the UTF-8 key, the fixed text "LOAD_KEY_SALT" and the salt. Each output
        /// byte i is the XOR over all positions j of (byte)(b[j]*(i+1) + j%256). For example, with
        /// b=[1,2] and i=0: 1 XOR 3 = 2.
        /// </summary>
        public byte[] CalculateLoadKeyHash(string loadKey, byte[] salt)
        {
            byte[] output = new byte[32];
            List<byte> keyBytes = new List<byte>();

            // 将密钥转换为字节 - 直接UTF8编码
            keyBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(loadKey));

            // 添加固定盐值
            string fixedSalt = "LOAD_KEY_SALT";
            keyBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(fixedSalt));

            // 添加随机盐值
            keyBytes.AddRange(salt);

            // 调试输出
            Console.WriteLine("=== CalculateLoadKeyHash ===");
            Console.WriteLine($"Lkey长度: {loadKey.Length}");

            // 生成32字节哈希
            for (int i = 0; i < 32; i++)
            {
                output[i] = 0;
                for (int j = 0; j < keyBytes.Count; j++)
                {
                    byte sum = (byte)(keyBytes[j] * (i + 1) + j % 256);
                    output[i] = (byte)(output[i] ^ sum);
                }
            }

            Console.WriteLine($"计算出的哈希: {BitConverter.ToString(output).Replace("-", " ")}");
            return output;
        }

        /// <summary>
        /// Uses the same concatenation with "DECRYPT_KEY_SALT". Each term is b[j] + i*j + (count %
        /// 256), truncated to a byte. For example, with b=[1,2] and i=1: (1+0+2)=3 XOR (2+1+2)=5
        /// gives 6.
        /// </summary>
        public byte[] CalculateDecryptKeyHash(string decryptKey, byte[] salt)
        {
            byte[] output = new byte[32];
            List<byte> keyBytes = new List<byte>();

            // 将密钥转换为字节 - 直接UTF8编码
            keyBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(decryptKey));

            // 添加固定盐值
            string fixedSalt = "DECRYPT_KEY_SALT";
            keyBytes.AddRange(System.Text.Encoding.UTF8.GetBytes(fixedSalt));

            // 添加随机盐值
            keyBytes.AddRange(salt);

            // 调试输出
            Console.WriteLine("=== CalculateDecryptKeyHash ===");
            Console.WriteLine($"Ckey长度: {decryptKey.Length}");
            Console.WriteLine($"加盐后密钥总长度: {keyBytes.Count}");

            // 生成32字节哈希
            for (int i = 0; i < 32; i++)
            {
                output[i] = 0;
                for (int j = 0; j < keyBytes.Count; j++)
                {
                    byte sum = (byte)(keyBytes[j] + i * j + keyBytes.Count % 256);
                    output[i] = (byte)(output[i] ^ sum);
                }
            }

            Console.WriteLine($"计算出的解密密钥哈希: {BitConverter.ToString(output).Replace("-", " ")}");
            return output;
        }

        /// <summary>
        /// Returns the input array itself when the key or data is null or empty.
        /// </summary>
        public byte[] EncryptDecryptData(byte[] data, string key, byte[] salt)
        {
            if (string.IsNullOrEmpty(key) || data == null || data.Length == 0)
                return data;

            // 生成32字节密钥
            byte[] keyBytes = new byte[32];
            string currentKey = key;

            // Runs 1000 rounds. Each round rebuilds 32 key bytes from the current key characters,
            // the cycled salt and the loop indices, then decodes those bytes as UTF-8 to form the
            // next round's key string.
            for (int i = 0; i < 1000; i++)
            {
                for (int j = 0; j < 32; j++)
                {
                    keyBytes[j] = 0;
                    for (int k = 0; k < currentKey.Length; k++)
                    {
                        keyBytes[j] = (byte)(keyBytes[j] ^ (currentKey[k] + salt[j % salt.Length] + i + j + k));
                    }
                }
                currentKey = System.Text.Encoding.UTF8.GetString(keyBytes);
            }

            // 加密/解密数据
            byte[] result = new byte[data.Length];
            // XORs each data byte with the key bytes, repeating every 32 bytes, then swaps the two
            // nibbles, so 0x1F becomes 0xF1.
            for (int i = 0; i < data.Length; i++)
            {
                result[i] = (byte)(data[i] ^ keyBytes[i % keyBytes.Length]);
                result[i] = (byte)((result[i] >> 4) | (result[i] << 4));
            }

            return result;
        }

        // 计算CRC32
        public static uint CalculateCrc32(byte[] data)
        {
            if (data == null || data.Length == 0)
                return 0;

            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc = crc ^ b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0)
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc = crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
