/*
 * Runs an xUnit suite against CryptoServer01 through IInterface01, where every call returns a JSON
 * envelope that the helpers unpack or assert as a failure. A static constructor starts
 * TspServer.Program at a loopback URL on a free port, and the XML-signing tests request time
 * stamps from it. The suites cover certificate listing and lookup, private-key checks, XML and
 * SOAP signing and verification, SOAP encryption, and the debug trace. Certificates are passed to
 * the server as uppercase hex or Base64 of their raw bytes, and the tests compare them as those
 * strings.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using GostCryptography.Cryptography;
using GostCryptography.Xml;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace MchdCryptoServer.Tests
{
    public class CryptoServerTests
    {
        private const string Provider = "Crypto-Pro GOST R 34.10-2012 KC1 CSP";
        private const string Message = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:m=\"urn:mchd\">"
            + "<soap:Body><m:Request>Доверенность</m:Request></soap:Body></soap:Envelope>";
        private const string XPath = "/soap:Envelope/soap:Body/m:Request";

        /// <summary>
        /// Relative paths resolve against the test process's working directory, so the certs folder
        /// must sit beside the test output.
        /// </summary>
        private static readonly byte[] Signer = File.ReadAllBytes("certs/signer.cer");
        private static readonly string SignerHex = Convert.ToHexString(Signer);
        private static readonly string ReceiverHex = Convert.ToHexString(File.ReadAllBytes("certs/receiver.cer"));

        /// <summary>
        /// Static field initializers run before the static constructor body, so TspUrl already
        /// holds its port when Start receives it.
        /// </summary>
        private static readonly string TspUrl = $"http://127.0.0.1:{FreePort()}/";

        /// <summary>
        /// xUnit builds a new class instance for each test, so setting IfDebug in one test leaves
        /// the other tests' servers unchanged.
        /// </summary>
        private readonly IInterface01 _server = new CryptoServer01();

        static CryptoServerTests()
        {
            TspServer.Program.InstallCertificates();
            TspServer.Program.Start(TspUrl);
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused loopback port, which is read back and
        /// released so that a caller can use it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The envelope holds success, errorMessage and value; errorMessage becomes the assertion
        /// text, so a failed call shows the server's reason.
        /// </summary>
        private static T Value<T>(string json)
        {
            var response = JObject.Parse(json);
            Assert.True((bool)response["success"], (string)response["errorMessage"]);
            return response["value"].ToObject<T>();
        }

        private static void Fails(string json) => Assert.False((bool)JObject.Parse(json)["success"]);

        // with useProxy, a proxy where nothing listens
        private string SignXml(string certificate, bool useProxy, string tspUrl) =>
            _server.SignXml(Provider, Message, certificate, useProxy, useProxy ? "127.0.0.1" : "", FreePort(), useProxy, "user", "password", tspUrl);

        private string SignSoap(string certificate) =>
            _server.SignSoapMessage(Provider, Message, certificate, XPath, "body-1", "actor");

        [Fact]
        public void CertificatesAreListedByKeyUsage()
        {
            // Under "podpis" both certificates are listed, but under "shifrovanie" only the
            // receiver is, and an unrecognised type makes the call fail.
            var podpis = Value<string[]>(_server.GetCertificatesList("podpis"));
            Assert.Contains(SignerHex, podpis);
            Assert.Contains(ReceiverHex, podpis);
            var shifrovanie = Value<string[]>(_server.GetCertificatesList("shifrovanie"));
            Assert.Contains(ReceiverHex, shifrovanie);
            Assert.DoesNotContain(SignerHex, shifrovanie);
            Fails(_server.GetCertificatesList("unknown"));
        }

        [Fact]
        public void CertificateIsFoundBySubjectDn()
        {
            Assert.Equal(SignerHex, Value<string>(_server.GetCertificate("podpis", "O=Test, CN=Test Signer")));
            // A subject DN with no match still returns success, with a null value rather than a
            // failure.
            Assert.Null(Value<string>(_server.GetCertificate("podpis", "CN=Nobody")));
        }

        [Fact]
        public void PrivateKeyIsFoundOnlyForStoreCertificatesWithContainer()
        {
            Assert.True(Value<bool>(_server.CheckCertificatePrivateKey(SignerHex)));
            // The same certificate is accepted as Base64 as well as hex.
            Assert.True(Value<bool>(_server.CheckCertificatePrivateKey(Convert.ToBase64String(Signer))));

            var other = new CertificateRequest("CN=Other", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            var otherHex = other.GetRawCertDataString();
            // While the self-signed certificate is absent from the CurrentUser My store, the check
            // fails outright instead of returning false.
            Fails(_server.CheckCertificatePrivateKey(otherHex));
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(other);
            // no key-usage extension: fits every type
            Assert.Contains(otherHex, Value<string[]>(_server.GetCertificatesList("soap_encrypt")));
            Assert.False(Value<bool>(_server.CheckCertificatePrivateKey(otherHex)));
            store.Remove(other);
        }

        [Fact]
        public void SignXmlAddsVerifiableSignatureWithTimeStamp()
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Value<string>(SignXml(Convert.ToBase64String(Signer), false, TspUrl)));
            var signature = (XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            var signedXml = new GostSignedXml(document);
            signedXml.LoadXml(signature);
            Assert.True(signedXml.CheckSignature(X509CertificateHelper.GetPublicKeyAlgorithm(X509CertificateLoader.LoadCertificate(Signer))));

            // The XAdES EncapsulatedTimeStamp holds a Base64 CMS structure, which is parsed into a
            // TSP token to read its message imprint.
            var token = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(document.GetElementsByTagName("xades:EncapsulatedTimeStamp")[0].InnerText)));
            // The imprint must equal the GOST R 34.11-2012 256-bit hash of the SignatureValue
            // element, serialized alone with the XMLDSig namespace as its default.
            var canonical = $"<SignatureValue xmlns=\"{SignedXml.XmlDsigNamespaceUrl}\">{signature["SignatureValue"].InnerText}</SignatureValue>";
            Assert.Equal(new Gost3411_2012_256HashAlgorithm().ComputeHash(System.Text.Encoding.UTF8.GetBytes(canonical)), token.TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void SignXmlFailsWithoutTimeStamp()
        {
            // A freshly chosen port gives a TSP URL where no server runs, and signing fails there.
            Fails(SignXml(SignerHex, false, $"http://127.0.0.1:{FreePort()}/"));
            Fails(SignXml(SignerHex, true, TspUrl));
        }

        [Fact]
        public void SignedSoapMessageVerifiesUntilChanged()
        {
            var signed = Value<string>(SignSoap(SignerHex));
            Assert.True(Value<bool>(_server.VerifySoapMessageSign(signed)));
            Assert.False(File.Exists(@"C:\Users\Public\WriteLines.txt"));
            // an untrusted certificate
            Assert.False(Value<bool>(_server.VerifySoapMessageSign(Value<string>(SignSoap(ReceiverHex)))));
            // Changing one word of the signed body must break verification, so the signature
            // covers the body.
            Assert.False(Value<bool>(_server.VerifySoapMessageSign(signed.Replace("Доверенность", "Доверенности"))));
        }

        [Fact]
        public void EncryptedBodyDecryptsOnlyForReceiver()
        {
            var encrypted = Value<string>(_server.EncryptSoapMessage(Provider, SignerHex, ReceiverHex, Message));
            Assert.DoesNotContain("Доверенность", encrypted);
            // Two encryptions of the same message differ, so each call adds fresh randomness.
            Assert.NotEqual(encrypted, Value<string>(_server.EncryptSoapMessage(Provider, SignerHex, ReceiverHex, Message)));
            Assert.Equal(Message, Value<string>(_server.DecryptSoapMessage(Provider, ReceiverHex, encrypted)));
            // Decrypting with the sender's certificate fails, since only the receiver's
            // certificate opens the message.
            Fails(_server.DecryptSoapMessage(Provider, SignerHex, encrypted));
        }

        [Fact]
        public void DebugTraceFollowsIfDebug()
        {
            // With IfDebug off, the debug field is present but empty.
            Assert.Empty((string)JObject.Parse(_server.GetCertificatesList("podpis"))["debug"]);
            _server.IfDebug = true;
            Assert.Contains("wsu:Id=body-1", (string)JObject.Parse(SignSoap(SignerHex))["debug"]);
        }
    }
}
