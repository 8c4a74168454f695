// Stand-in for the PCLCrypto package: the HashAlgorithm enum and the hash provider the
// project's Hash helper uses, computed with System.Security.Cryptography.
using System;

namespace PCLCrypto
{
    public enum HashAlgorithm
    {
        Md5,
        Sha1,
        Sha256,
        Sha384,
        Sha512,
    }

    public interface IHashAlgorithmProvider
    {
        HashAlgorithm Algorithm { get; }

        int HashLength { get; }

        byte[] HashData(byte[] data);
    }

    public static class WinRTCrypto
    {
        public static IHashAlgorithmProviderFactory HashAlgorithmProvider { get; } = new HashAlgorithmProviderFactory();
    }

    public interface IHashAlgorithmProviderFactory
    {
        IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm);
    }

    internal class HashAlgorithmProviderFactory : IHashAlgorithmProviderFactory
    {
        public IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm)
        {
            return new HashAlgorithmProvider(algorithm);
        }
    }

    internal class HashAlgorithmProvider : IHashAlgorithmProvider
    {
        public HashAlgorithmProvider(HashAlgorithm algorithm)
        {
            Algorithm = algorithm;
        }

        public HashAlgorithm Algorithm { get; }

        public int HashLength
        {
            get
            {
                using (var h = Create())
                {
                    return h.HashSize / 8;
                }
            }
        }

        public byte[] HashData(byte[] data)
        {
            using (var h = Create())
            {
                return h.ComputeHash(data ?? new byte[0]);
            }
        }

        private System.Security.Cryptography.HashAlgorithm Create()
        {
            switch (Algorithm)
            {
                case HashAlgorithm.Md5:
                    return System.Security.Cryptography.MD5.Create();
                case HashAlgorithm.Sha1:
                    return System.Security.Cryptography.SHA1.Create();
                case HashAlgorithm.Sha256:
                    return System.Security.Cryptography.SHA256.Create();
                case HashAlgorithm.Sha384:
                    return System.Security.Cryptography.SHA384.Create();
                case HashAlgorithm.Sha512:
                    return System.Security.Cryptography.SHA512.Create();
                default:
                    throw new ArgumentOutOfRangeException(nameof(Algorithm));
            }
        }
    }
}
