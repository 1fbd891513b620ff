/*
 * Wraps CMS (PKCS#7) enveloping and signing around byte arrays, and sends one SOAP request over
 * HTTP. Each Pkcs7 method returns the encoded or recovered bytes. On failure it prints the
 * exception message to the console and returns null, so callers must treat null as failure.
 * RequestClient keeps its request settings in static properties shared across the process. Url,
 * ActionName, ContentType, Method and DataToSend must all be set before InvokeClient runs.
 * InvokeClient returns the response body, or an empty string when the server call fails, while XML
 * or request-stream errors before that point propagate to the caller.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Linq;
using static EvvaLix.NiP.Client.RequestClient;

namespace EvvaLix.NiP.Client
{
    public class Pkcs7
    {
        /// <summary>
        /// Builds an enveloped message that the private key of any certificate in x509Col can open,
        /// then returns its DER encoding.
        /// </summary>
        public byte[] Encrypt(byte[] data, X509Certificate2Collection x509Col)
        {
            try
            {
                ContentInfo contentInfo = new ContentInfo(data);
                EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo);
                CmsRecipientCollection recipients = new CmsRecipientCollection();

                foreach (X509Certificate2 cert in x509Col)
                {
                    // Each recipient is identified by its certificate's issuer name and serial
                    // number, so the receiver must hold a certificate with that exact pair.
                    CmsRecipient recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, cert);
                    recipients.Add(recipient);
                }

                envelopedCms.Encrypt(recipients);

                byte[] encodedMessage = envelopedCms.Encode();

                return encodedMessage;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);

                return null;
            }
        }


        /// <summary>
        /// Decodes an enveloped message and returns the plaintext. A non-empty x509Col is searched
        /// for the recipient key in addition to the default certificate stores. A null or empty
        /// collection falls back to the stores alone.
        /// </summary>
        public byte[] Decrypt(byte[] data, X509Certificate2Collection x509Col)
        {
            try
            {
                ContentInfo contentInfo = new ContentInfo(data);
                EnvelopedCms envelopedCms = new EnvelopedCms(contentInfo);
                // Decode replaces the state built from the constructor argument with the parsed
                // message, so the ContentInfo above does not shape the result.
                envelopedCms.Decode(data);

                // decrypt with optional certificates
                if (x509Col != null)
                {
                    if (x509Col.Count > 0)
                    {
                        envelopedCms.Decrypt(x509Col);
                    }
                    else
                    {
                        envelopedCms.Decrypt();
                    }                   
                }
                else
                {
                    envelopedCms.Decrypt();
                }

                // After a successful Decrypt, the message's content holds the decrypted bytes.
                byte[] clearText = envelopedCms.ContentInfo.Content;

                return clearText;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);

                return null;
            }
        }


        /// <summary>
        /// Produces an attached signature: the content is embedded in the encoded SignedCms, which
        /// is what lets VerifyData hand it back. When silent is true, no key-access prompt is
        /// shown; a key that needs one makes ComputeSignature throw, and the method returns null.
        /// </summary>
        public byte[] SignData(byte[] dataToBeSigned, X509Certificate2 x509Cert, bool silent)
        {
            try
            {
                ContentInfo contentInfo = new ContentInfo(dataToBeSigned);

                SignedCms signedCms = new SignedCms(contentInfo);

                // EndCertOnly embeds only the signer's certificate, not its issuing chain.
                CmsSigner cmsSigner = new CmsSigner(x509Cert) { IncludeOption = X509IncludeOption.EndCertOnly };

                signedCms.ComputeSignature(cmsSigner, silent);

                byte[] encodedMessage = signedCms.Encode();

                return encodedMessage;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);

                return null;
            }
        }
        /// <summary>
        /// Decodes an attached signature and returns the embedded content, or null if any signature
        /// fails or the expected signer is absent.
        /// </summary>
        public byte[] VerifyData(byte[] dataToBeVerified, X509Certificate2 x509Cert)
        {
            try
            {
                SignedCms signedCms = new SignedCms();

                signedCms.Decode(dataToBeVerified);

                // Passing true checks the signature values only, without validating the
                // certificate chain or expiry.
                signedCms.CheckSignature(true);

                // check the content has been signed with the expected public key
                if (x509Cert != null)
                {
                    // When x509Cert is given, at least one signer certificate must equal it byte
                    // for byte. With null, any validly signed message is accepted.
                    X509Certificate2Collection listOfSigners = new X509Certificate2Collection(signedCms.SignerInfos.Cast<SignerInfo>().Select(signerInfo => signerInfo.Certificate).ToArray());
                    bool listOfSignersContainsOurSigner = listOfSigners.Cast<X509Certificate2>().Any(signer => signer.RawData.SequenceEqual(x509Cert.RawData));

                    if (!listOfSignersContainsOurSigner)
                    {
                        return null;
                    }
                }

                byte[] originalData = signedCms.ContentInfo.Content;

                return originalData;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: " + e.Message);
                
                return null;
            }
        }
    }

    /// <summary>
    /// Holds one request's settings in static properties, so concurrent callers overwrite each
    /// other's values.
    /// </summary>
    class RequestClient
    {
        internal static string Url { get; set; }
        internal static string ActionName { get; set; }
        internal static string ContentType { get; set; }
        internal static HttpVerbEnum Method { get; set; }
        internal static string DataToSend { get; set; }

        /// <summary>
        /// Method.ToString() sends the member name itself as the HTTP verb text.
        /// </summary>
        public enum HttpVerbEnum { GET, POST, UPDATE, DELETE }

        public static string InvokeClient()
        {

            // We should make sure our input is valid XML!
            var xmlValidator = new XmlDocument();
            // LoadXml throws XmlException on malformed DataToSend before any network traffic; the
            // exception is not caught here.
            xmlValidator.LoadXml(DataToSend);

            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.ContentType = ContentType;
            request.Method = Method.ToString();
            // The SOAPAction header value is a fixed namespace followed by ActionName, wrapped in
            // literal double quotes.
            request.Headers.Add("SOAPAction", @"""http://www.evvalix.com/NiP/IServiceSoap/" + ActionName + @"""");

            using (Stream writer = request.GetRequestStream())
            {
                // The body is re-serialized from the parsed document rather than copied from
                // DataToSend verbatim, so its formatting can differ.
                xmlValidator.Save(writer);
            }

            var responseValue = string.Empty;
            try
            {
                using (var response = request.GetResponse())
                {
                    using (Stream result = response.GetResponseStream())
                    {
                        if (result != null)
                        {
                            using (var reader = new StreamReader(result, Encoding.UTF8))
                            {
                                // The body is decoded as UTF-8 whatever charset the response
                                // declares.
                                responseValue = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (WebException exception)
            {
                // HTTP error statuses arrive as WebException with the server's response attached.
                // Its status and body are only printed, so responseValue stays empty.
                using (WebResponse errRsp = exception.Response)
                {
                    if (errRsp != null)
                    {
                        var httpResponse = (HttpWebResponse)errRsp;

                        Console.WriteLine("Error code: {0}", httpResponse.StatusCode);
                        using (Stream data = errRsp.GetResponseStream())
                        {
                            if (data != null)
                            {
                                using (var reader = new StreamReader(data))
                                {
                                    var obj = reader.ReadToEnd();

                                    Console.WriteLine(obj);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ws)
            {
                // Any other failure is printed, and the method still returns the empty string.
                Console.WriteLine(ws.Message);
            }
            return responseValue;
        }
    }
}
