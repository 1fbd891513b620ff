/*
 * Checks the client's Pkcs7 helper with fresh self-signed certificates. Encrypting to a recipient
 * and decrypting with that recipient's certificate must give back the same bytes. VerifyData must
 * return the signed content only when the signer matches the expected certificate, or when no
 * certificate is expected.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace EvvaLix.NiP.Client.Tests
{
    public class Pkcs7Tests
    {
        private readonly byte[] _data = Encoding.UTF8.GetBytes("user=1|task=7|index=0|action=Approve");
        private readonly Pkcs7 _pkcs7 = new Pkcs7();

        private static X509Certificate2 MakeCertificate(string name)
        {
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Each call makes a new RSA key, so two certificates with the same name still differ.
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        [Fact]
        public void EncryptedDataDecryptsWithTheRecipientsCertificate()
        {
            var recipient = MakeCertificate("recipient");

            var encrypted = _pkcs7.Encrypt(_data, new X509Certificate2Collection(recipient));

            Assert.Equal(_data, _pkcs7.Decrypt(encrypted, new X509Certificate2Collection(recipient)));
        }

        [Fact]
        public void VerifyDataReturnsTheSignedContentUnlessTheExpectedSignerIsAnother()
        {
            var signer = MakeCertificate("signer");

            var signed = _pkcs7.SignData(_data, signer, false);
            var signedByAnother = new SignedCms(new ContentInfo(_data));
            var another = new CmsSigner(MakeCertificate("other")) { IncludeOption = X509IncludeOption.EndCertOnly };
            // The real signer's certificate rides along in the message, so VerifyData has to check
            // who signed, not which certificates are present.
            another.Certificates.Add(signer);
            signedByAnother.ComputeSignature(another);

            Assert.Equal(_data, _pkcs7.VerifyData(signed, signer));
            // A null expected signer is expected to accept any valid signature.
            Assert.Equal(_data, _pkcs7.VerifyData(signed, null));
            Assert.Null(_pkcs7.VerifyData(signed, MakeCertificate("other")));
            Assert.Null(_pkcs7.VerifyData(signedByAnother.Encode(), signer));
        }
    }
}
