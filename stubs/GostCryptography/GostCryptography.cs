// Stand-in for the GostCryptography library and the CryptoPro CSP under it (neither is served here): the GOST
// algorithms are BouncyCastle's; a key container is the file <thumbprint>.key (PKCS#8) in LocalApplicationData/GostCsp.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace GostCryptography.Cryptography
{
    public static class GostCryptoConfig
    {
        public const string SignName = "GOST3410_2012_256";
        public const string SignUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";
        public const string HashName = "GOST3411_2012_256";
        public const string HashXmlDsigName = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
        public const string HashOid = "1.2.643.7.1.1.2.2";

        public static void Initialize()
        {
            CryptoConfig.AddAlgorithm(typeof(Gost3411_2012_256HashAlgorithm), HashXmlDsigName);
            CryptoConfig.AddAlgorithm(typeof(Gost3410_2012_256SignatureDescription), SignUrl);
        }
    }

    public class Gost3411_2012_256HashAlgorithm : HashAlgorithm
    {
        private readonly Gost3411_2012_256Digest _digest = new Gost3411_2012_256Digest();

        public override void Initialize() => _digest.Reset();

        protected override void HashCore(byte[] array, int ibStart, int cbSize) => _digest.BlockUpdate(array, ibStart, cbSize);

        protected override byte[] HashFinal() => DigestUtilities.DoFinal(_digest);
    }

    public class Gost3410_2012_256SignatureDescription : SignatureDescription
    {
        public Gost3410_2012_256SignatureDescription()
        {
            KeyAlgorithm = typeof(Gost3410_2012_256AsymmetricAlgorithm).AssemblyQualifiedName;
            DigestAlgorithm = typeof(Gost3411_2012_256HashAlgorithm).AssemblyQualifiedName;
            FormatterAlgorithm = typeof(GostSignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(GostSignatureDeformatter).AssemblyQualifiedName;
        }
    }

    public class GostSignatureFormatter : AsymmetricSignatureFormatter
    {
        private Gost3410_2012_256AsymmetricAlgorithm _key;

        public override void SetKey(AsymmetricAlgorithm key) => _key = (Gost3410_2012_256AsymmetricAlgorithm)key;

        public override void SetHashAlgorithm(string strName)
        {
        }

        // s || r, 32 bytes each
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            var signer = new ECGost3410Signer();
            signer.Init(true, _key.PrivateKey);
            var rs = signer.GenerateSignature(rgbHash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[1]), BigIntegers.AsUnsignedByteArray(32, rs[0]));
        }
    }

    public class GostSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private Gost3410_2012_256AsymmetricAlgorithm _key;

        public override void SetKey(AsymmetricAlgorithm key) => _key = (Gost3410_2012_256AsymmetricAlgorithm)key;

        public override void SetHashAlgorithm(string strName)
        {
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            var signer = new ECGost3410Signer();
            signer.Init(false, _key.PublicKey);
            return signer.VerifySignature(rgbHash, new BigInteger(1, rgbSignature, 32, 32), new BigInteger(1, rgbSignature, 0, 32));
        }
    }

    public class Gost3410_2012_256AsymmetricAlgorithm(ECPublicKeyParameters publicKey, ECPrivateKeyParameters privateKey) : AsymmetricAlgorithm
    {
        public ECPublicKeyParameters PublicKey { get; } = publicKey;
        public ECPrivateKeyParameters PrivateKey { get; } = privateKey;

        public override string SignatureAlgorithm => GostCryptoConfig.SignUrl;

        // The session key under GOST 28147-89 ECB with the VKO key, then its MAC: 32 + 4 bytes
        public byte[] WrapKey(Gost3410_2012_256AsymmetricAlgorithm peer, byte[] ukm, byte[] sessionKey)
        {
            var kek = AgreeKey(peer, ukm);
            return Arrays.Concatenate(Gost28147.Run("ECB", true, kek, null, sessionKey), Gost28147.Mac(kek, ukm, sessionKey));
        }

        public byte[] UnwrapKey(Gost3410_2012_256AsymmetricAlgorithm peer, byte[] ukm, byte[] wrappedKey)
        {
            var kek = AgreeKey(peer, ukm);
            var sessionKey = Gost28147.Run("ECB", false, kek, null, Arrays.CopyOfRange(wrappedKey, 0, 32));
            if (!Arrays.FixedTimeEquals(Gost28147.Mac(kek, ukm, sessionKey), Arrays.CopyOfRange(wrappedKey, 32, wrappedKey.Length)))
                throw new CryptographicException("Session key MAC mismatch: wrong key");
            return sessionKey;
        }

        private byte[] AgreeKey(Gost3410_2012_256AsymmetricAlgorithm peer, byte[] ukm)
        {
            var agreement = new ECVkoAgreement(new Gost3411_2012_256Digest());
            agreement.Init(new ParametersWithUkm(PrivateKey, ukm));
            var kek = new byte[agreement.AgreementSize];
            agreement.CalculateAgreement(peer.PublicKey, kek, 0);
            return kek;
        }
    }

    public static class Gost28147
    {
        // mode CFB (data, with IV) or ECB (keys)
        public static byte[] Run(string mode, bool encrypt, byte[] key, byte[] iv, byte[] data)
        {
            var cipher = CipherUtilities.GetCipher($"GOST28147/{mode}/NoPadding");
            ICipherParameters parameters = new ParametersWithSBox(new KeyParameter(key), Gost28147Engine.GetSBox("E-A"));
            cipher.Init(encrypt, iv == null ? parameters : new ParametersWithIV(parameters, iv));
            return cipher.DoFinal(data);
        }

        internal static byte[] Mac(byte[] key, byte[] iv, byte[] data)
        {
            var mac = new Gost28147Mac();
            mac.Init(new ParametersWithIV(new KeyParameter(key), iv));
            mac.BlockUpdate(data, 0, data.Length);
            return MacUtilities.DoFinal(mac);
        }
    }

    public static class X509CertificateHelper
    {
        // The key container's path, or null when there is none
        public static string GetPrivateKeyInfo(X509Certificate2 certificate)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostCsp", certificate.Thumbprint + ".key");
            return File.Exists(path) ? path : null;
        }

        public static Gost3410_2012_256AsymmetricAlgorithm GetPublicKeyAlgorithm(X509Certificate2 certificate) =>
            new Gost3410_2012_256AsymmetricAlgorithm(PublicKey(certificate), null);

        public static Gost3410_2012_256AsymmetricAlgorithm GetPrivateKeyAlgorithm(X509Certificate2 certificate)
        {
            var path = GetPrivateKeyInfo(certificate) ?? throw new CryptographicException($"No key container for {certificate.Subject}");
            return new Gost3410_2012_256AsymmetricAlgorithm(PublicKey(certificate), (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(path)));
        }

        private static ECPublicKeyParameters PublicKey(X509Certificate2 certificate) =>
            (ECPublicKeyParameters)new X509CertificateParser().ReadCertificate(certificate.RawData).GetPublicKey();
    }
}

namespace GostCryptography.Xml
{
    public class GostSignedXml : SignedXml
    {
        public GostSignedXml(XmlDocument document)
            : base(document)
        {
            GostCryptoConfig.Initialize();
        }

        public Func<XmlDocument, string, XmlElement> GetIdElementHandler { get; set; }

        public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
            GetIdElementHandler?.Invoke(document, idValue) ?? base.GetIdElement(document, idValue);
    }
}
