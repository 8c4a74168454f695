using System;
using System.Text;
using PCLCrypto;

namespace FensaZo.Shared.BL.Packages
{
    /// <summary>
    /// Hashes text (e.g. the stored password) with a PCLCrypto algorithm; the result is lower-case
    /// hex of the UTF-8 bytes' hash.
    /// </summary>
    public static class Hash
    {
        public static string GetHash(string text, HashAlgorithm algorithm)
        {
            var provider = WinRTCrypto.HashAlgorithmProvider.OpenAlgorithm(algorithm);
            var hash = provider.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
