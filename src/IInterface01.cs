using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MchdCryptoServer
{
    /// <summary>
    /// Dual interface: early-bound clients depend on member order and signatures as well as the
    /// Guid, so reordering members or changing signatures breaks them. In CryptoServer01 every
    /// method returns a JSON string with success, debug, errorMessage and, on success, value.
    /// </summary>
    [Guid("4945B34B-1B63-4a58-B5FE-9627FEFAEA9D")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IInterface01
    {
        /// <summary>
        /// When true, CryptoServer01 logs the steps and inputs of most calls into the debug field
        /// of the returned JSON. This includes messages and proxy-free parameters.
        /// </summary>
        bool IfDebug { get; set; }

        /// <summary>
        /// Метод получения массива сертификатов по типу сертификата
        /// </summary>
        /// <param name="certType">тип сертификата</param>
        /// <returns>XML со всеми найдеными сертификатами</returns>
        [SecurityCritical]
        string GetCertificatesList(string certType);

        /// <summary>
        /// Метод получения сертификата по алиасу (соответствует DN сертификата) из хранилища "Личное"
        /// </summary>
        /// <param name="certType">тип сертификата. Возможные значения: shifrovanie, shifrovanie_supplier, podpis, soap, soap_encrypt</param>
        /// <param name="alias">алиас сертификата. Соответствует DN сертификата или correlationId из запроса mchd </param>
        /// <returns>XML со всеми найдеными сертификатами</returns>
        [SecurityCritical]
        string GetCertificate(string certType, string alias);

        /// <summary>
        /// Метод подписи XML-документа
        /// </summary>
        /// <param name="provider">криптопровайдер. Возможные значения: Crypto-Pro GOST R 34.10-2012 KC1 CSP, Crypto-Pro GOST R 34.10-2012 KC2 CSP</param>
        /// <param name="message">XML-сообщение в кодировке Base64</param>
        /// <param name="certificate">сертификат для подписи в кодировке Base64</param>
        /// <param name="useProxy">использовать ли proxy</param>
        /// <param name="proxyHost">IP-адрес прокси</param>
        /// <param name="proxyPort">порт прокси</param>
        /// <param name="useProxyAuth">требуется ли аутентификация на прокси</param>
        /// <param name="proxyUser">пользователь прокси</param>
        /// <param name="proxyPassword">пароль прокси</param>
        /// <param name="tspUrl">адрес сервера штампов времени</param>
        /// <returns>XML-сообщение в кодировке Base64 с добавленной подписью</returns>
        [SecurityCritical]
        string SignXml(string provider, string message, string certificate, bool useProxy, string proxyHost, int proxyPort,
                       bool useProxyAuth, string proxyUser, string proxyPassword, string tspUrl);

        /// <summary>
        /// Метод подписи SOAP-сообщения
        /// </summary>
        /// <param name="cryptoProvider">криптопровайдер. Возможные значения: Crypto-Pro GOST R 34.10-2012 KC1 CSP, Crypto-Pro GOST R 34.10-2012 KC2 CSP</param>
        /// <param name="request">входное SOAP-сообщение, которое надо подписать</param>
        /// <param name="signingCertificate">UID сертификата, который должен стоять на самой подписи в формате Helper.Serialization.SerializeToString(SID)</param>
        /// <param name="reference">Задать путь к элементу, который необходимо подписать в документе (Soap-заголовок constanta.soapHeaderTag)</param>
        /// <param name="id">Id для ссылки подписываемого элемента. Если указан, то в подпись будет вставлен элемент wsu:Id="" с указанным значением</param>
        /// <param name="actor">Имя узла-адресата документа, к которому присоединяется подпись. Если не задано ставит пустую строку.</param>
        /// <returns>подписанный SOAP-документ с подписью сертификата signingCertificate, которая привязывается к Soap-заголовку constanta.soapHeaderTag</returns>
        [SecurityCritical]
        string SignSoapMessage(string cryptoProvider, string request, string signingCertificate, string reference, string id,
                               string actor);

        /// <summary>
        /// Takes the signed SOAP text. Value is true only if the first xmldsig Signature verifies
        /// against the certificate referenced from its KeyInfo by wsu:Id and that certificate also
        /// verifies. Otherwise value is false. A document without a Signature element yields an
        /// error response.
        /// </summary>
        [SecurityCritical]
        string VerifySoapMessageSign(string request);

        /// <summary>
        /// Метод шифрования SOAP-сообщения
        /// </summary>
        /// <param name="cryptoProvider">криптопровайдер. Возможные значения: Crypto-Pro GOST R 34.10-2012 KC1 CSP, Crypto-Pro GOST R 34.10-2012 KC2 CSP</param>
        /// <param name="senderCert">UID сертификата субъекта, для формирования личного ключа для согласования ключа шифрования. Сертификат формата в формате Helper.Serialization.SerializeToString(SID). </param>
        /// <param name="receiverCert">UID сертификата получателя для шифрования. Сертификат должен быть получен из ЕСИА в формате Helper.Serialization.SerializeToString(SID).</param>
        /// <param name="message">Зашифровываемый XML-документ</param>
        /// <returns>зашифрованный XML-документ</returns>
        [SecurityCritical]
        string EncryptSoapMessage(string cryptoProvider, string senderCert, string receiverCert, string message);

        /// <summary>
        /// Метод расшифрования SOAP-сообщения
        /// </summary>
        /// <param name="cryptoProvider">криптопровайдер. Возможные значения: Crypto-Pro GOST R 34.10-2012 KC1 CSP, Crypto-Pro GOST R 34.10-2012 KC2 CSP</param>
        /// <param name="receiverCert">UID сертификата субъекта, для расшифрования в формате Helper.Serialization.SerializeToString(SID)</param>
        /// <param name="message">Расшифровываемый XML-документ</param>
        /// <returns>расшифрованный XML-документ</returns>
        [SecurityCritical]
        string DecryptSoapMessage(string cryptoProvider, string receiverCert, string message);

        /// <summary>
        /// cert is the identifier passed to GostCertificatesDispatcher.Initialize. Value is false
        /// when the certificate has no private key info. Lookup failures return success false with
        /// the exception text.
        /// </summary>
        [SecurityCritical]
        string CheckCertificatePrivateKey(string cert);
    }
}
