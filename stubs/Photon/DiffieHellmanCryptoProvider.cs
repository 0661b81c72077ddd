// Stand-in for Photon's encryption provider: Diffie-Hellman over the 1024-bit MODP group of RFC 2409
// (generator 2) and AES-CBC keyed with the SHA-256 of the shared secret; each message carries its IV.
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace Photon.SocketServer.Security
{
    public class DiffieHellmanCryptoProvider
    {
        private static readonly BigInteger Prime = BigInteger.Parse(
            "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", NumberStyles.HexNumber);

        private readonly BigInteger _secret;
        private byte[] _key;

        public byte[] PublicKey { get; }

        public DiffieHellmanCryptoProvider()
        {
            _secret = new BigInteger(RandomNumberGenerator.GetBytes(40), isUnsigned: true);
            PublicKey = BigInteger.ModPow(2, _secret, Prime).ToByteArray(isUnsigned: true, isBigEndian: true);
        }

        public void DeriveSharedKey(byte[] otherPartyPublicKey)
        {
            var other = new BigInteger(otherPartyPublicKey, isUnsigned: true, isBigEndian: true);
            var shared = BigInteger.ModPow(other, _secret, Prime).ToByteArray(isUnsigned: true, isBigEndian: true);
            _key = SHA256.HashData(shared);
        }

        public byte[] Encrypt(byte[] data, int offset, int count)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            var iv = RandomNumberGenerator.GetBytes(16);
            var cipher = aes.EncryptCbc(data.AsSpan(offset, count), iv);
            var result = new byte[16 + cipher.Length];
            iv.CopyTo(result, 0);
            cipher.CopyTo(result, 16);
            return result;
        }

        public byte[] Decrypt(byte[] data, int offset, int count)
        {
            using var aes = Aes.Create();
            aes.Key = _key;
            return aes.DecryptCbc(data.AsSpan(offset + 16, count - 16), data.AsSpan(offset, 16));
        }
    }
}
