namespace ScheduleLink.Core.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// A public key the build accepts licence signatures from: the offline key signs files sent by hand, the web key
    /// files issued online.
    /// </summary>
    public sealed class TrustedKey
    {
        /// <summary>
        /// The keys this build trusts. This is an unkeyed test build: it carries no production key, so no licence
        /// file verifies and every one is refused.
        /// </summary>
        internal static readonly IReadOnlyList<TrustedKey> Built = new TrustedKey[0];

        private readonly string _publicKeyXml;

        private TrustedKey(KeyRole role, string keyId, string publicKeyXml)
        {
            Role = role;
            KeyId = keyId;
            _publicKeyXml = publicKeyXml;
        }

        public KeyRole Role { get; }

        public string KeyId { get; }

        /// <summary>True when the signature is this key's RSA PKCS#1 SHA-256 signature over the data.</summary>
        internal bool Verifies(byte[] data, byte[] signature)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(_publicKeyXml);
                return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
