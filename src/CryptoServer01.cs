/*
 * Exposes GOST cryptography operations to COM clients: listing and looking up certificates,
 * checking for a private key, signing XML as enveloped XAdES upgraded to XAdES-T, signing and
 * verifying SOAP messages, and encrypting and decrypting them. Each public method creates its own
 * StringBuilder-backed debug writer and runs its work inside a try block. A result is wrapped in
 * Response<T>, and a caught exception goes through BuildError. Either way, the caller gets a JSON
 * string with a success flag. Certificate selection goes through GostCertificatesDispatcher, where
 * Initialize must run before GetCertificate.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Security;
using System.Xml;
using GostCryptography.Cryptography;
using GostCryptography.SOAP;
using GostCryptography.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using XadesNet;
using XadesNet.Clients;
using XadesNet.Crypto;
using XadesNet.Signature;
using XadesNet.Signature.Parameters;
using XadesNet.Upgraders;
using XadesNet.Upgraders.Parameters;
using SignatureMethod = XadesNet.Crypto.SignatureMethod;

namespace MchdCryptoServer
{
    /// <summary>
    /// Common JSON envelope. ToString serialises it with camel-case names, so the properties appear
    /// as success, debug and errorMessage. A failure is returned as a bare ResponseBase with
    /// Success false.
    /// </summary>
    public class ResponseBase
    {
        public bool Success { get; set; }
        public string Debug { get; set; }
        public string ErrorMessage { get; set; }

        public ResponseBase(bool success, string debug, string errorMessage)
        {
            Success = success;
            Debug = debug;
            ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// Success envelope only. Its constructor sets Success to true and ErrorMessage to null, and
    /// Value is serialised under the name value.
    /// </summary>
    public class Response<T>: ResponseBase
    {
        public T Value { get; set; }

        public Response(T value, string debug)
            : base(true, debug, null)
        {
            Value = value;
        }
    }

    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach the members only through IInterface01. A new
    /// public method needs a matching interface member before COM callers can use it.
    /// </summary>
    [ComVisible(true)]
    [ProgId("MchdCryptoServer.CryptoServer01")]
    [Guid("72D0DF40-4EAD-4F33-BB6B-0971205A1A4D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CryptoServer01 : IInterface01
    {
        /// <summary>
        /// Namespace used to find the Reference element inside the signature's KeyInfo in
        /// VerifySoapMessageSign.
        /// </summary>
        private const string WsSecurityExtNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        /// <summary>
        /// Bound to the wsu prefix in GetSmevIdElement, so that elements can be found by their
        /// wsu:Id attribute.
        /// </summary>
        private const string WsSecurityUtilityNamespace = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

        /// <summary>
        /// Gates most log lines. When it is false, most methods return an empty debug string, but
        /// VerifySoapMessageSign writes its lines regardless.
        /// </summary>
        public bool IfDebug { get; set; } = false;

        ~CryptoServer01()
        {
        }

        [SecurityCritical]
        public string GetCertificatesList(string certType)
        {
            var debugSB = new System.Text.StringBuilder();
            // The log text lands in debugSB, which is read on the success path and in the catch
            // block alike. Whatever was logged before an exception is therefore still returned
            // with the error.
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                if (IfDebug)
                {
                    debug.WriteLine("Start getCertificatesList()");
                    debug.WriteLine($"receive certType={certType}");
                }
                var certList = new System.Collections.Generic.List<string>();
                // Each certificate is added as GetRawCertDataString, its raw encoded bytes as a
                // hex string, so value in the JSON is an array of hex strings.
                var certificates = GostCertificatesDispatcher.GetCertificateList(certType);
                foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate in certificates)
                    certList.Add(certificate.GetRawCertDataString());

                if (IfDebug)
                    debug.WriteLine("End getCertificatesList");
                return ToString(new Response<string[]>(certList.ToArray(), debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string GetCertificate(string certType, string alias)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                // When FindCertificate returns null, the null-conditional yields a null value, so
                // the response still reports success rather than an error.
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = GostCertificatesDispatcher.FindCertificate(alias);
                return ToString(new Response<string>(cert?.GetRawCertDataString(), debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string CheckCertificatePrivateKey(string cert)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                if (IfDebug)
                {
                    debug.WriteLine("Start checkCertificatePrivateKey");
                    debug.WriteLine($"certUid={cert}");
                }
                // Initialize selects the certificate for the given identifier and GetCertificate
                // returns that selection, so the two calls must stay in this order.
                GostCertificatesDispatcher.Initialize(cert);
                System.Security.Cryptography.X509Certificates.X509Certificate2 certToCheck = GostCertificatesDispatcher.GetCertificate();
                if (IfDebug)
                    debug.WriteLine($"certInfo={X509CertificateHelper.GetPrivateKeyInfo(certToCheck)}");
                // A certificate whose private-key info is null produces a successful response with
                // value false. An exception from the lookup instead produces success false with
                // the exception text.
                if (X509CertificateHelper.GetPrivateKeyInfo(certToCheck) == null)
                    return ToString(new Response<bool>(false, debugSB.ToString()));
                if (IfDebug)
                    debug.WriteLine("End checkCertificatePrivateKey");

                return ToString(new Response<bool>(true, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string SignXml(string provider, string message, string certificate, bool useProxy, string proxyHost, int proxyPort,
                               bool useProxyAuth, string proxyUser, string proxyPassword, string tspUrl)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                // Configuration is initialised before its SignName, SignUrl, HashName,
                // HashXmlDsigName and HashOid values are read into the parameters below.
                GostCryptoConfig.Initialize();
                GostBaseSoap.SetProvider(provider);
                GostCertificatesDispatcher.Initialize(certificate);

                var xadesService = new XadesService();
                // Enveloped packaging puts the signature inside the signed document itself, and
                // the signer is the certificate just selected by Initialize.
                var parameters = new SignatureParameters
                {
                    SignatureMethod =
                        new SignatureMethod(GostCryptoConfig.SignName, GostCryptoConfig.SignUrl),
                    DigestMethod =
                        new DigestMethod(GostCryptoConfig.HashName, GostCryptoConfig.HashXmlDsigName,
                            GostCryptoConfig.HashOid),
                    SignaturePackaging = SignaturePackaging.ENVELOPED,
                    Signer = new Signer(GostCertificatesDispatcher.GetCertificate())
                };

                // The message string is taken as UTF-8 text and its bytes are signed as they are.
                var document = xadesService.Sign(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(message)), parameters);

                // Carries the caller's proxy choice and optional credentials to the timestamp
                // client built below.
                var proxy = new TimeStampClientProxy
                {
                    UserProxy = useProxy,
                    Host = proxyHost,
                    Port = proxyPort,
                    UserProxyAuth = useProxyAuth,
                    Username = proxyUser,
                    Password = proxyPassword
                };

                // The upgrade digest uses the literal name Gost3411 but takes its XML-DSig URI and
                // OID from GostCryptoConfig.
                var upgradeParameters = new UpgradeParameters
                {
                    DigestMethod = new DigestMethod("Gost3411", GostCryptoConfig.HashXmlDsigName, GostCryptoConfig.HashOid)
                };
                upgradeParameters.TimeStampClient = new TimeStampClient(tspUrl, proxy);

                var upgraderService = new XadesUpgraderService();
                // The XAdES-T upgrade adds a timestamp from tspUrl to the signature held in
                // document. The returned XML is read from document afterwards. If the upgrade
                // throws, the caller gets the error response and no signed XML.
                upgraderService.Upgrade(document, SignatureFormat.XadesT, upgradeParameters);

                return ToString(new Response<string>(document.Document.OuterXml, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string SignSoapMessage(string cryptoProvider, string request, string signingCertificate, string xPath, string id,
                                      string actor)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                GostCryptoConfig.Initialize();
                GostBaseSoap.SetProvider(cryptoProvider);
                if (IfDebug)
                {
                    debug.WriteLine("Start SignSOAPMessage with params");
                    debug.WriteLine($"cryptoProvider: {cryptoProvider}");
                    debug.WriteLine($"xPath: {xPath}");
                    debug.WriteLine($"id: {id}");
                    debug.WriteLine($"actor: {actor}");
                    debug.WriteLine(request);
                    debug.WriteLine($"Trying to get certificate {signingCertificate}");
                }
                GostCertificatesDispatcher.Initialize(signingCertificate);
                System.Security.Cryptography.X509Certificates.X509Certificate2 certToSign = GostCertificatesDispatcher.GetCertificate();
                if (IfDebug)
                    debug.WriteLine("Init GostSignXmlHelper...");
                // The helper is driven in a fixed order: add the security header, put the
                // reference Id on the target element, set that document as the one to sign, sign,
                // then read the result back with GetMessage. Sharing the debug writer lets its
                // lines join this method's log.
                var signer = new GostSignXmlHelper(id, actor, xPath, certToSign);
                signer.SetDebug(IfDebug, debug);

                if (IfDebug)
                    debug.WriteLine("append security block to header");
                XmlDocument messageWithSecurity = signer.AppendSecurity(request);

                if (IfDebug)
                    debug.WriteLine("trying to set wsu:Id to signing block");
                // SetIdRef works on the document returned by AppendSecurity, so the security block
                // is already present when the Id is set.
                XmlDocument messageWithReferent = signer.SetIdRef(messageWithSecurity, xPath);

                if (IfDebug)
                    debug.WriteLine("set message to sign");
                signer.SetMessageToSign(messageWithReferent);
                if (IfDebug)
                    debug.WriteLine("sign message");
                signer.SignMessage();
                if (IfDebug)
                    debug.WriteLine("End signSOAPMessage");

                return ToString(new Response<string>(signer.GetMessage().OuterXml, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string VerifySoapMessageSign(string request)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                // Starts false and becomes true only when a certificate reference is resolved and
                // both checks pass. A message whose KeyInfo has no usable '#' reference therefore
                // returns success with value false.
                var signatureIsChecked = false;
                debug.WriteLine($"Start verifySOAPMessageSign new");
                XmlDocument messageDoc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external resources referenced from the
                // request.
                messageDoc.XmlResolver = null;
                messageDoc.LoadXml(request);
                debug.WriteLine(messageDoc.OuterXml);

                // Создание подписанного XML
                var signedXml = new GostSignedXml(messageDoc);

                // Задание делегата определения Id для элемента
                signedXml.GetIdElementHandler = GetSmevIdElement;

                // Получение узла с подписью
                XmlNodeList signatures = messageDoc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");

                // Загрузка подписи
                signedXml.LoadXml((XmlElement)signatures[0]);

                // The certificate is not taken from KeyInfo directly. KeyInfo holds a Reference
                // whose URI points to the element that carries the certificate as Base64 text.
                var keyInfo = signedXml.KeyInfo.GetXml();
                var referenceList = keyInfo.GetElementsByTagName("Reference", WsSecurityExtNamespace);

                if (referenceList.Count > 0)
                {
                    var element = (XmlElement)referenceList[0];
                    var referenceUri = element.GetAttribute("URI");

                    // Only same-document references starting with '#' are followed. For example,
                    // URI '#CertId' passes 'CertId' to GetIdElement, for which GetSmevIdElement
                    // was set as the handler above.
                    if (!string.IsNullOrEmpty(referenceUri) && referenceUri[0] == '#')
                    {
                        var referenceElement = signedXml.GetIdElement(messageDoc, referenceUri.Substring(1));
                        if (referenceElement != null)
                        {
                            var certificateData = Convert.FromBase64String(referenceElement.InnerText);
                            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateData);
                            debug.WriteLine(string.Join(Environment.NewLine, "try to check signature", referenceList[0].OuterXml, referenceElement.OuterXml, X509CertificateHelper.GetPublicKeyAlgorithm(certificate).SignatureAlgorithm));
                            // Two checks must both succeed: the XML signature checked with the
                            // certificate's public-key algorithm, and certificate.Verify(), which
                            // builds and validates the certificate chain.
                            signatureIsChecked = signedXml.CheckSignature(X509CertificateHelper.GetPublicKeyAlgorithm(certificate)) && certificate.Verify();
                            
                            debug.WriteLine("signature is checked!!");
                        }
                    }
                }

                return ToString(new Response<bool>(signatureIsChecked, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string EncryptSoapMessage(string cryptoProvider, string senderCert, string receiverCert, string message)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                if (IfDebug)
                    debug.WriteLine("Start encryptSOAPMessage");

                // The debug writer is handed to the encryptor, so any output it writes joins this
                // method's debug text. EncryptMsg takes the receiver certificate before the sender
                // certificate, the reverse of this method's parameter order.
                var encrypt = new GostEncryptSoap(debug);
                var messageEncrypted = encrypt.EncryptMsg(cryptoProvider, receiverCert, senderCert, message);

                if (IfDebug)
                    debug.WriteLine("End encryptSOAPMessage");
                return ToString(new Response<string>(messageEncrypted, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        [SecurityCritical]
        public string DecryptSoapMessage(string cryptoProvider, string receiverCert, string message)
        {
            var debugSB = new System.Text.StringBuilder();
            TextWriter debug = TextWriter.Synchronized(new StringWriter(debugSB));
            try
            {
                if (IfDebug)
                    debug.WriteLine("Start decryptSOAPMessage");

                // The decryptor is not given the debug writer, so only the start and end lines
                // appear in the debug text.
                var decrypt = new GostDecryptSoap();
                var messageDecrypted = decrypt.DecryptMsg(cryptoProvider, receiverCert, message);

                if (IfDebug)
                    debug.WriteLine("End decryptSOAPMessage");

                return ToString(new Response<string>(messageDecrypted, debugSB.ToString()));
            }
            catch (Exception ex)
            {
                return BuildError(ex, debugSB.ToString());
            }
        }

        /// <summary>
        /// Метод для возврата элемента по значению wsu:id
        /// </summary>
        /// <param name="document">Xml-документ</param>
        /// <param name="idValue">Значение wsu:id элемента</param>
        /// <returns></returns>
        private static XmlElement GetSmevIdElement(XmlDocument document, string idValue)
        {
            // Resolves ids for GostSignedXml. It binds the wsu prefix to the WS-Security utility
            // namespace and returns the first element in the whole document whose wsu:Id equals
            // idValue. It returns null when nothing matches.
            XmlNamespaceManager nsManager = new XmlNamespaceManager(document.NameTable);
            nsManager.AddNamespace("wsu", WsSecurityUtilityNamespace);
            return document.SelectSingleNode("//*[@wsu:Id='" + idValue + "']", nsManager) as XmlElement;
        }

        private static string ToString<T>(T response)
        {
            // Camel-case naming makes Success serialise as success and Value as value, and
            // Indented adds line breaks to the JSON. The settings are rebuilt on every call.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = new CamelCaseNamingStrategy()
                },
                Formatting = Newtonsoft.Json.Formatting.Indented,
            };

            return JsonConvert.SerializeObject(response, settings);
        }

        private static string BuildError(Exception ex, string debug)
        {
            // ex.ToString() includes the exception type, message, inner exceptions and stack
            // trace, and all of it goes into errorMessage next to the debug text gathered so far.
            return ToString(new ResponseBase(false, debug, ex.ToString()));
        }
    }
}
