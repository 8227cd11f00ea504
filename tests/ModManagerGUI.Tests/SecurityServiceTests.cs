/*
 * Tests SecurityService through its public calls: salts are 16 random bytes, key hashes are 32
 * bytes tied to both key and salt, CRC32 matches the standard, and an empty key returns the input
 * unchanged.
 */
using System.Text;
using ModManagerGUI.Services;
using Xunit;

namespace ModManagerGUI.Tests
{
    public class SecurityServiceTests
    {
        private readonly SecurityService security = new SecurityService();

        [Fact]
        public void KeyHashesMatchOnlyTheSameKeyAndSalt()
        {
            byte[] salt = security.GenerateSalt();
            byte[] otherSalt = security.GenerateSalt();
            Assert.Equal(16, salt.Length);
            // Two fresh salts must differ, so salts are not a fixed value.
            Assert.NotEqual(salt, otherSalt);

            byte[] loadHash = security.CalculateLoadKeyHash("lkey123", salt);
            Assert.Equal(32, loadHash.Length);
            Assert.Equal(loadHash, security.CalculateLoadKeyHash("lkey123", salt));
            Assert.NotEqual(loadHash, security.CalculateLoadKeyHash("lkey124", salt));
            // Same key with another salt must give another hash, proving the salt is mixed in.
            Assert.NotEqual(loadHash, security.CalculateLoadKeyHash("lkey123", otherSalt));

            byte[] decryptHash = security.CalculateDecryptKeyHash("lkey123", salt);
            Assert.Equal(32, decryptHash.Length);
            Assert.Equal(decryptHash, security.CalculateDecryptKeyHash("lkey123", salt));
            Assert.NotEqual(decryptHash, security.CalculateDecryptKeyHash("ckey123", salt));
            Assert.NotEqual(decryptHash, security.CalculateDecryptKeyHash("lkey123", otherSalt));
            // 加载密钥和解密密钥的哈希互不通用
            Assert.NotEqual(loadHash, decryptHash);
        }

        [Fact]
        public void Crc32IsTheStandardChecksumAndZeroForNoData()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII text 123456789.
            Assert.Equal(0xCBF43926u, SecurityService.CalculateCrc32(Encoding.ASCII.GetBytes("123456789")));
            Assert.Equal(0u, SecurityService.CalculateCrc32(new byte[0]));
            // Null input must yield 0 like empty input rather than throw.
            Assert.Equal(0u, SecurityService.CalculateCrc32(null));
        }

        [Fact]
        public void NoKeyLeavesDataAsItIs()
        {
            byte[] data = { 1, 2, 3 };
            // Assert.Same checks reference identity, so the very same array must come back, not a
            // copy.
            Assert.Same(data, security.EncryptDecryptData(data, "", security.GenerateSalt()));
            // A non-empty key must change the bytes.
            Assert.NotEqual(data, security.EncryptDecryptData(data, "ckey", security.GenerateSalt()));
        }
    }
}
