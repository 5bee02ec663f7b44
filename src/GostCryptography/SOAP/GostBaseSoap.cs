/*
 * Encrypts and decrypts the Body of a SOAP envelope in the XML Encryption layout with GOST
 * algorithms. EncryptMsg draws a random 32-byte session key and wraps it for the receiver with a
 * key agreed from the sender's private key, the receiver's public key and a random 8-byte UKM. It
 * then encrypts the Body content in CFB mode. DecryptMsg reads the same pieces back in the same
 * order. Both methods pick their own certificate through the static GostCertificatesDispatcher, so
 * that certificate must be in the current user's Personal store with a reachable private key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using GostCryptography.Cryptography;

namespace GostCryptography.SOAP
{
    /// <summary>
    /// Shared base for both directions and for GostSignXmlHelper: the EncryptionMethod URIs, the
    /// provider-name check and small XML and random helpers.
    /// </summary>
    public class GostBaseSoap
    {
        protected const string Gost28147Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";
        protected const string TransportGost2012Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";

        private static readonly string[] Providers = { "Crypto-Pro GOST R 34.10-2012 KC1 CSP", "Crypto-Pro GOST R 34.10-2012 KC2 CSP" };

        public static void SetProvider(string name)
        {
            // Only the two listed names pass, compared case-sensitively. Any other name throws
            // ArgumentException before any certificate is looked up.
            if (!Providers.Contains(name))
                throw new ArgumentException($"Unknown crypto provider: {name}");
        }

        /// <summary>
        /// Returns the first element child of the root whose local name matches and whose namespace
        /// equals the root's, so it works with whichever SOAP envelope namespace the message uses.
        /// It returns null when there is no such child.
        /// </summary>
        internal static XmlElement FindEnvelopeChild(XmlDocument document, string localName) =>
            document.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(e => e.LocalName == localName && e.NamespaceURI == document.DocumentElement.NamespaceURI);

        protected static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            // A new generator is created on each call. Its bytes become session keys, UKMs and
            // IVs.
            RandomNumberGenerator.Create().GetBytes(bytes);
            return bytes;
        }
    }

    public class GostEncryptSoap(TextWriter debug) : GostBaseSoap
    {
        public string EncryptMsg(string cryptoProvider, string receiverCert, string senderCert, string message)
        {
            SetProvider(cryptoProvider);
            GostCertificatesDispatcher.Initialize(senderCert);
            var sender = GostCertificatesDispatcher.GetCertificate();
            var receiver = GostCertificatesDispatcher.Parse(receiverCert);
            debug.WriteLine($"sender: {sender.Subject}, receiver: {receiver.Subject}");

            var document = new XmlDocument();
            document.LoadXml(message);
            var body = FindEnvelopeChild(document, "Body");

            // The UKM and the IV are 8 bytes each, which is the length DecryptMsg strips off the
            // front of each CipherValue.
            var sessionKey = RandomBytes(32);
            var ukm = RandomBytes(8);
            var iv = RandomBytes(8);
            var wrappedKey = X509CertificateHelper.GetPrivateKeyAlgorithm(sender)
                .WrapKey(X509CertificateHelper.GetPublicKeyAlgorithm(receiver), ukm, sessionKey);
            // The CipherValue holds the UKM followed by the wrapped key. KeyInfo carries the
            // sender's certificate so the receiver can repeat the key agreement.
            var encryptedKey = new EncryptedKey
            {
                EncryptionMethod = new EncryptionMethod(TransportGost2012Url),
                CipherData = new CipherData(ukm.Concat(wrappedKey).ToArray())
            };
            encryptedKey.KeyInfo.AddClause(new KeyInfoX509Data(sender));

            // The CipherValue holds the 8-byte IV followed by the CFB ciphertext of Body's inner
            // XML, encoded as UTF-8.
            var encryptedData = new EncryptedData
            {
                Type = EncryptedXml.XmlEncElementContentUrl,
                EncryptionMethod = new EncryptionMethod(Gost28147Url),
                CipherData = new CipherData(iv.Concat(Gost28147.Run("CFB", true, sessionKey, iv, Encoding.UTF8.GetBytes(body.InnerXml))).ToArray())
            };
            encryptedData.KeyInfo.AddClause(new KeyInfoEncryptedKey(encryptedKey));
            // With content set to true, only Body's children are replaced by EncryptedData, and
            // the Body element itself stays in clear. A message without a Body gives null here,
            // and this call throws.
            EncryptedXml.ReplaceElement(body, encryptedData, true);
            return document.OuterXml;
        }
    }

    public class GostDecryptSoap : GostBaseSoap
    {
        /// <summary>
        /// Mirrors EncryptMsg: the receiver's own certificate supplies the private key, and the
        /// sender's certificate is read from the message.
        /// </summary>
        public string DecryptMsg(string cryptoProvider, string receiverCert, string message)
        {
            SetProvider(cryptoProvider);
            GostCertificatesDispatcher.Initialize(receiverCert);
            var receiverKey = X509CertificateHelper.GetPrivateKeyAlgorithm(GostCertificatesDispatcher.GetCertificate());

            var document = new XmlDocument();
            document.LoadXml(message);
            // Takes the first xmlenc EncryptedData anywhere in the document. If there is none, the
            // indexer yields null and LoadXml throws.
            var element = (XmlElement)document.GetElementsByTagName("EncryptedData", EncryptedXml.XmlEncNamespaceUrl)[0];
            var encryptedData = new EncryptedData();
            encryptedData.LoadXml(element);
            var encryptedKey = encryptedData.KeyInfo.OfType<KeyInfoEncryptedKey>().First().EncryptedKey;
            // This is the certificate EncryptMsg placed in the EncryptedKey's KeyInfo. Its public
            // key is needed to repeat the agreement.
            var sender = (X509Certificate2)encryptedKey.KeyInfo.OfType<KeyInfoX509Data>().First().Certificates[0];

            var keyValue = encryptedKey.CipherData.CipherValue;
            // The first 8 bytes are the UKM and the rest is the wrapped key, in the order
            // EncryptMsg wrote them.
            var sessionKey = receiverKey.UnwrapKey(X509CertificateHelper.GetPublicKeyAlgorithm(sender), keyValue.Take(8).ToArray(), keyValue.Skip(8).ToArray());
            var dataValue = encryptedData.CipherData.CipherValue;
            // The first 8 bytes of the data are the IV. ReplaceData decodes the plaintext with
            // EncryptedXml's default UTF-8 encoding, which matches the encoding used when
            // encrypting. It then puts the resulting nodes where EncryptedData was.
            new EncryptedXml().ReplaceData(element, Gost28147.Run("CFB", false, sessionKey, dataValue.Take(8).ToArray(), dataValue.Skip(8).ToArray()));
            return document.OuterXml;
        }
    }
}
