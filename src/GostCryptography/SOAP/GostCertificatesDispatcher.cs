/*
 * Selects certificates from the current user's Personal store and keeps one of them in a static
 * field shared by every caller in the process. Initialize must run before GetCertificate, which
 * otherwise returns null. The SOAP classes call Initialize at the start of each operation, so each
 * call replaces the certificate the previous one set.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GostCryptography.SOAP
{
    public static class GostCertificatesDispatcher
    {
        private static X509Certificate2 _certificate;

        public static X509Certificate2Collection GetCertificateList(string certType)
        {
            // Each type name maps to the key usages it needs. A certificate with a keyUsage
            // extension passes if it has at least one of them, so an encryption type also accepts
            // a certificate that has only KeyAgreement. Unknown names throw.
            var usage = certType switch
            {
                "podpis" or "soap" => X509KeyUsageFlags.DigitalSignature,
                "shifrovanie" or "shifrovanie_supplier" or "soap_encrypt" => X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyAgreement,
                _ => throw new ArgumentException($"Unknown certificate type: {certType}")
            };
            // без расширения keyUsage сертификат подходит к любому типу
            return new X509Certificate2Collection(GetPersonalCertificates().OfType<X509Certificate2>()
                .Where(c => c.Extensions.OfType<X509KeyUsageExtension>().All(e => (e.KeyUsages & usage) != 0)).ToArray());
        }

        /// <summary>
        /// Matches on the full subject distinguished name. Because validOnly is false, expired and
        /// untrusted certificates are included. It returns null when nothing matches.
        /// </summary>
        public static X509Certificate2 FindCertificate(string alias) => Find(X509FindType.FindBySubjectDistinguishedName, alias);

        // Копия сертификата из хранилища "Личное"
        public static void Initialize(string certificate)
        {
            var thumbprint = Parse(certificate).Thumbprint;
            // The thumbprint lookup stores the Personal store's instance rather than the parsed
            // one. If the certificate is not in the store, the exception leaves the previously
            // stored certificate in place.
            _certificate = Find(X509FindType.FindByThumbprint, thumbprint) ?? throw new CryptographicException($"Certificate {thumbprint} is not in the Personal store");
        }

        public static X509Certificate2 GetCertificate() => _certificate;

        // hex (GetRawCertDataString) или Base64
        public static X509Certificate2 Parse(string certificate)
        {
            var text = certificate.Trim();
            // A DER certificate starts with a SEQUENCE tag and a long-form length, which Base64
            // renders as MI. Any other text is read as hex pairs; for example, 3082 gives the
            // bytes 0x30 0x82. An odd trailing character is dropped, and non-hex text throws
            // FormatException.
            var raw = text.StartsWith("MI")
                ? Convert.FromBase64String(text)
                : Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(i * 2, 2), 16)).ToArray();
            return new X509Certificate2(raw);
        }

        private static X509Certificate2 Find(X509FindType type, string value) =>
            GetPersonalCertificates().Find(type, value, false).OfType<X509Certificate2>().FirstOrDefault();

        private static X509Certificate2Collection GetPersonalCertificates()
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates;
        }
    }
}
