/*
 * Adds a WS-Security header to a SOAP envelope and signs one element of it with a GOST XML-DSig
 * signature. The methods form a sequence that shares state through fields. AppendSecurity parses
 * the request and adds wsse:Security with the certificate as a BinarySecurityToken, and SetIdRef
 * marks the element to sign with wsu:Id. SetMessageToSign takes the document, SignMessage appends
 * ds:Signature inside Security, and GetMessage returns the result. SignMessage depends on all
 * three earlier calls, and the document it is given must be the one AppendSecurity returned, since
 * both the Security element and the signed element belong to it.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Cryptography;
using GostCryptography.Xml;

namespace GostCryptography.SOAP
{
    public class GostSignXmlHelper
    {
        private const string WsseNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WsuNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string X509TokenType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        private const string Base64BinaryEncoding = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        private readonly string _id;
        private readonly string _actor;
        private readonly X509Certificate2 _certificate;
        /// <summary>
        /// Generated fresh for each instance. The BinarySecurityToken's wsu:Id and the URI in the
        /// signature's SecurityTokenReference both use this value, so they always match.
        /// </summary>
        private readonly string _tokenId = "CertId-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Debug output is discarded until SetDebug is called with true.
        /// </summary>
        private TextWriter _debug = TextWriter.Null;
        private XmlElement _security;
        private XmlElement _signedElement;
        private XmlDocument _message;

        public GostSignXmlHelper(string id, string actor, string xPath, X509Certificate2 certificate)
        {
            _id = id;
            _actor = actor;
            _certificate = certificate;
        }

        public void SetDebug(bool ifDebug, TextWriter debug) => _debug = ifDebug ? debug : TextWriter.Null;

        public XmlDocument AppendSecurity(string request)
        {
            var document = new XmlDocument();
            document.LoadXml(request);
            var envelope = document.DocumentElement;
            var header = GostBaseSoap.FindEnvelopeChild(document, "Header");
            // A missing Header is created as the envelope's first child, using the envelope's
            // prefix and namespace.
            if (header == null)
                header = (XmlElement)envelope.PrependChild(document.CreateElement(envelope.Prefix, "Header", envelope.NamespaceURI));

            _security = document.CreateElement("wsse", "Security", WsseNamespace);
            // The actor attribute takes the envelope's prefix and namespace. A null actor is
            // written as an empty value.
            _security.Attributes.Append(document.CreateAttribute(envelope.Prefix, "actor", envelope.NamespaceURI)).Value = _actor ?? "";
            var token = (XmlElement)_security.AppendChild(document.CreateElement("wsse", "BinarySecurityToken", WsseNamespace));
            token.SetAttribute("EncodingType", Base64BinaryEncoding);
            token.SetAttribute("ValueType", X509TokenType);
            SetWsuId(token, _tokenId);
            token.InnerText = Convert.ToBase64String(_certificate.RawData);
            // Security is prepended, so it comes before any header entries that were already
            // present.
            header.PrependChild(_security);
            return document;
        }

        public XmlDocument SetIdRef(XmlDocument document, string xPath)
        {
            var namespaces = new XmlNamespaceManager(document.NameTable);
            // Only prefixed xmlns declarations on the root element are registered; the default
            // namespace has no prefix and is skipped. XPath expressions must therefore use
            // prefixes declared on the root.
            foreach (XmlAttribute attribute in document.DocumentElement.Attributes)
                if (attribute.Prefix == "xmlns")
                    namespaces.AddNamespace(attribute.LocalName, attribute.Value);
            // A missing node, or one that is not an element, throws XmlException.
            _signedElement = document.SelectSingleNode(xPath, namespaces) as XmlElement
                ?? throw new XmlException($"No element to sign at {xPath}");
            SetWsuId(_signedElement, _id);
            _debug.WriteLine($"wsu:Id={_id} set on {_signedElement.Name}");
            return document;
        }

        public void SetMessageToSign(XmlDocument message) => _message = message;

        public void SignMessage()
        {
            var signedXml = new GostSignedXml(_message)
            {
                SigningKey = X509CertificateHelper.GetPrivateKeyAlgorithm(_certificate),
                GetIdElementHandler = (_, value) => value == _id ? _signedElement : null
            };
            // Exclusive C14N is used both for SignedInfo and for the referenced element, together
            // with the GOST signature and digest URIs from GostCryptoConfig.
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = GostCryptoConfig.SignUrl;
            var reference = new Reference("#" + _id) { DigestMethod = GostCryptoConfig.HashXmlDsigName };
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);

            // KeyInfo points to the BinarySecurityToken by its wsu:Id instead of embedding the
            // certificate a second time.
            var tokenReference = _message.CreateElement("wsse", "SecurityTokenReference", WsseNamespace);
            var tokenUri = (XmlElement)tokenReference.AppendChild(_message.CreateElement("wsse", "Reference", WsseNamespace));
            tokenUri.SetAttribute("URI", "#" + _tokenId);
            tokenUri.SetAttribute("ValueType", X509TokenType);
            signedXml.KeyInfo.AddClause(new KeyInfoNode(tokenReference));

            signedXml.ComputeSignature();
            // The signature is appended after the BinarySecurityToken. AppendChild throws if
            // _security belongs to a different document than _message.
            _security.AppendChild(_message.ImportNode(signedXml.GetXml(), true));
        }

        public XmlDocument GetMessage() => _message;

        private static void SetWsuId(XmlElement element, string id) =>
            element.Attributes.Append(element.OwnerDocument.CreateAttribute("wsu:Id", WsuNamespace)).Value = id;
    }
}
