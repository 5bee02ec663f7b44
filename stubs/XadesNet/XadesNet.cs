// Stand-in for the XadesNet library (not served here), the members that MchdCryptoServer calls: an enveloped
// XAdES-BES signature and its upgrade to XAdES-T with an RFC 3161 time stamp.
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Cryptography;
using GostCryptography.Xml;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using XadesNet.Clients;
using XadesNet.Crypto;
using XadesNet.Signature;
using XadesNet.Signature.Parameters;
using XadesNet.Upgraders.Parameters;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace XadesNet.Crypto
{
    public class SignatureMethod
    {
        public SignatureMethod(string name, string uri) => Uri = uri;

        public string Uri { get; }
    }

    public class DigestMethod
    {
        public DigestMethod(string name, string uri, string oid)
        {
            Uri = uri;
            Oid = oid;
        }

        public string Uri { get; }
        public string Oid { get; }

        internal HashAlgorithm CreateHash() => (HashAlgorithm)CryptoConfig.CreateFromName(Uri);
    }

    public class Signer
    {
        public Signer(X509Certificate2 certificate) => Certificate = certificate;

        public X509Certificate2 Certificate { get; }
    }
}

namespace XadesNet.Signature
{
    public class SignatureDocument
    {
        public XmlDocument Document { get; set; }
    }
}

namespace XadesNet.Signature.Parameters
{
    public enum SignaturePackaging
    {
        ENVELOPED
    }

    public class SignatureParameters
    {
        public SignatureMethod SignatureMethod { get; set; }
        public DigestMethod DigestMethod { get; set; }
        public SignaturePackaging SignaturePackaging { get; set; }
        public Signer Signer { get; set; }
    }
}

namespace XadesNet
{
    public class XadesService
    {
        internal const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
        internal const string Namespaces = "xmlns:xades=\"" + XadesNamespace + "\" xmlns:ds=\"" + SignedXml.XmlDsigNamespaceUrl + "\"";

        public SignatureDocument Sign(Stream input, SignatureParameters parameters)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(input);
            var certificate = parameters.Signer.Certificate;
            var digestMethod = parameters.DigestMethod.Uri;
            var id = Guid.NewGuid().ToString("N");

            var qualifying = document.CreateElement("xades:QualifyingProperties", XadesNamespace);
            qualifying.SetAttribute("Target", "#Signature-" + id);
            qualifying.InnerXml = $"<xades:SignedProperties {Namespaces} Id=\"SignedProperties-{id}\"><xades:SignedSignatureProperties>"
                + $"<xades:SigningTime>{XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)}</xades:SigningTime>"
                + $"<xades:SigningCertificate><xades:Cert><xades:CertDigest><ds:DigestMethod Algorithm=\"{digestMethod}\" /><ds:DigestValue>"
                + Convert.ToBase64String(parameters.DigestMethod.CreateHash().ComputeHash(certificate.RawData)) + "</ds:DigestValue></xades:CertDigest>"
                + $"<xades:IssuerSerial><ds:X509IssuerName>{SecurityElement.Escape(certificate.Issuer)}</ds:X509IssuerName><ds:X509SerialNumber>"
                + new BigInteger(certificate.SerialNumber, 16) + "</ds:X509SerialNumber></xades:IssuerSerial></xades:Cert></xades:SigningCertificate>"
                + "</xades:SignedSignatureProperties></xades:SignedProperties>";

            var signedXml = new GostSignedXml(document)
            {
                SigningKey = X509CertificateHelper.GetPrivateKeyAlgorithm(certificate),
                GetIdElementHandler = (_, value) => value == "SignedProperties-" + id ? (XmlElement)qualifying.FirstChild : null
            };
            signedXml.Signature.Id = "Signature-" + id;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = parameters.SignatureMethod.Uri;
            var documentReference = new Reference("") { DigestMethod = digestMethod };
            documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            documentReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(documentReference);
            var propertiesReference = new Reference("#SignedProperties-" + id) { DigestMethod = digestMethod, Type = "http://uri.etsi.org/01903#SignedProperties" };
            propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(propertiesReference);
            signedXml.AddObject(new DataObject(null, null, null, qualifying));
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();

            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return new SignatureDocument { Document = document };
        }
    }
}

namespace XadesNet.Clients
{
    public class TimeStampClientProxy
    {
        public bool UserProxy { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UserProxyAuth { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class TimeStampClient(string url, TimeStampClientProxy proxy)
    {
        public byte[] GetTimeStamp(byte[] hash, string digestOid)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(digestOid, hash, new BigInteger(64, new SecureRandom()));

            var webProxy = proxy.UserProxy ? new WebProxy(proxy.Host, proxy.Port) : null;
            if (proxy.UserProxyAuth)
                webProxy?.Credentials = new NetworkCredential(proxy.Username, proxy.Password);
            using var client = new HttpClient(new HttpClientHandler { UseProxy = proxy.UserProxy, Proxy = webProxy });
            var content = new ByteArrayContent(request.GetEncoded());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
            var httpResponse = client.PostAsync(url, content).GetAwaiter().GetResult().EnsureSuccessStatusCode();
            var response = new TimeStampResponse(httpResponse.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            response.Validate(request);
            return response.TimeStampToken?.GetEncoded() ?? throw new TspException($"Time stamp refused: {response.GetStatusString()}");
        }
    }
}

namespace XadesNet.Upgraders.Parameters
{
    public class UpgradeParameters
    {
        public DigestMethod DigestMethod { get; set; }
        public TimeStampClient TimeStampClient { get; set; }
    }
}

namespace XadesNet.Upgraders
{
    public enum SignatureFormat
    {
        XadesT
    }

    public class XadesUpgraderService
    {
        // XAdES-T: a time stamp on the canonical ds:SignatureValue, in xades:UnsignedProperties
        public void Upgrade(SignatureDocument signatureDocument, SignatureFormat signatureFormat, UpgradeParameters parameters)
        {
            var signature = (XmlElement)signatureDocument.Document.DocumentElement.LastChild;
            var signatureValue = new XmlDocument();
            signatureValue.LoadXml(signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl].OuterXml);
            var transform = new XmlDsigExcC14NTransform();
            transform.LoadInput(signatureValue);
            var hash = transform.GetDigestedOutput(parameters.DigestMethod.CreateHash());
            var token = parameters.TimeStampClient.GetTimeStamp(hash, parameters.DigestMethod.Oid);

            var unsigned = signature.OwnerDocument.CreateDocumentFragment();
            unsigned.InnerXml = $"<xades:UnsignedProperties {XadesService.Namespaces}><xades:UnsignedSignatureProperties><xades:SignatureTimeStamp>"
                + $"<ds:CanonicalizationMethod Algorithm=\"{SignedXml.XmlDsigExcC14NTransformUrl}\" /><xades:EncapsulatedTimeStamp>{Convert.ToBase64String(token)}"
                + "</xades:EncapsulatedTimeStamp></xades:SignatureTimeStamp></xades:UnsignedSignatureProperties></xades:UnsignedProperties>";
            signature.GetElementsByTagName("QualifyingProperties", XadesService.XadesNamespace)[0].AppendChild(unsigned);
        }
    }
}
