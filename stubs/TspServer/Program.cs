// Stand-in program for the test environment: installs stubs/certs (signer also as a trusted root) and the CSP
// stand-in's key containers, then serves RFC 3161 time stamps on the loopback URL given as its argument until stopped.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace TspServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            InstallCertificates();
            Start(args[0]);
            Console.WriteLine("Certificates installed; serving time stamps");
            Thread.Sleep(Timeout.Infinite);
        }

        public static void InstallCertificates()
        {
            var containers = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GostCsp");
            Directory.CreateDirectory(containers);
            foreach (var (name, storeName) in new[] { ("signer", StoreName.My), ("receiver", StoreName.My), ("signer", StoreName.Root) })
            {
                using var store = new X509Store(storeName, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                var path = Path.Combine(AppContext.BaseDirectory, "certs", name);
                var certificate = X509CertificateLoader.LoadCertificateFromFile(path + ".cer");
                store.Add(certificate);
                File.Copy(path + ".key", Path.Combine(containers, certificate.Thumbprint + ".key"), true);
            }
        }

        // signed by a key and certificate (extended key usage timeStamping, critical) made here
        public static void Start(string url)
        {
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=Test TSA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
            var certificate = DotNetUtilities.FromX509Certificate(request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)));
            var tokenGenerator = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(key).Private, certificate, NistObjectIdentifiers.IdSha256.Id, "1.2.643.100.1");
            tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
            var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
            var random = new SecureRandom();

            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    var response = responseGenerator.Generate(new TimeStampRequest(body.ToArray()), new BigInteger(64, random), DateTime.UtcNow);
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.Close(response.GetEncoded(), false);
                }
            });
        }
    }
}
