/*
 * Tests pin down the static helpers of Utility by calling each one directly. Results are checked
 * against hand-written expected strings or the matching .NET cryptography call. The areas covered
 * are byte conversion, Info blob formatting, GZ compression, AES, HMAC selection by OID, status
 * checks and plain-string XML extraction.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// RequestClient keeps each request in static properties: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvaLix.NiP.Client.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void ToBytesDecodesBase64LookingTextAndEncodesOtherTextAsUtf8()
        {
            // Base64-shaped text decodes even with an embedded CRLF, so line breaks are ignored
            // before decoding.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, Utility.ToBytes("AQID\r\nBA=="));
            // A timestamp is not Base64-shaped, so it falls back to its UTF-8 bytes.
            Assert.Equal(Encoding.UTF8.GetBytes("2026-12-10 23:36:24"), Utility.ToBytes("2026-12-10 23:36:24"));
            // The CRLF is stripped before the UTF-8 fallback too, so "k\r\ney" encodes as "key".
            Assert.Equal(Encoding.UTF8.GetBytes("key"), Utility.ToBytes("k\r\ney"));
        }

        [Fact]
        public void InfoBlobsRoundTripThroughJsonWithListsAsArraysAndPassThroughInXml()
        {
            var xml = "<Info><Id>7</Id><ActionList><Id>1</Id></ActionList></Info>";

            var json = Utility.FormatInfoBlob(xml, "JSON");

            // Leaf values become JSON strings ("7", not 7), and an element named as a list becomes
            // an array even with a single entry.
            Assert.Equal("{\"Id\":\"7\",\"ActionList\":[{\"Id\":\"1\"}]}", json);
            // Reformatting the JSON must rebuild the exact original XML, including element order.
            Assert.Equal(xml, Utility.ReformatInfoBlob(json, "JSON"));
            Assert.Equal(xml, Utility.FormatInfoBlob(xml, "XML"));
            Assert.Equal(xml, Utility.ReformatInfoBlob(xml, "XML"));
        }

        [Fact]
        public void CompressGzRoundTripsAndNoneOrEmptyModeLeavesDataUnchanged()
        {
            var data = Encoding.UTF8.GetBytes(new string('a', 1000));

            var compressed = Utility.Compress(data, "GZ");

            Assert.True(compressed.Length < data.Length);
            Assert.Equal(data, Utility.Decompress(compressed, "GZ"));
            // Assert.Same checks that the very same array instance comes back, not an equal copy.
            Assert.Same(data, Utility.Compress(data, "NONE"));
            Assert.Same(data, Utility.Decompress(data, ""));
        }

        [Fact]
        public void AesEncryptionIsCbcWithPkcs7PaddingAndDecryptsBack()
        {
            var key = Utility.GenerateNonce(32);
            var iv = Utility.GenerateNonce(16);
            var data = Encoding.UTF8.GetBytes("{\"SessionId\":\"abc\",\"Count\":\"1\"}");
            using var aes = Aes.Create();
            aes.Key = key;

            var encrypted = Utility.AesEncryption(data, key, iv);

            // Aes.EncryptCbc uses PKCS7 padding by default, so equal output proves AesEncryption
            // uses CBC with PKCS7 under this key and IV.
            Assert.Equal(aes.EncryptCbc(data, iv), encrypted);
            Assert.Equal(data, Utility.AesDecryption(encrypted, key, iv));
        }

        [Fact]
        public void GenerateHmacUsesTheAlgorithmOfTheOidAndSha1ForAnyOther()
        {
            var key = Encoding.UTF8.GetBytes("2026-12-10 23:36:24");
            var value = Utility.GenerateNonce(48);

            // These are the standard OIDs for SHA-1, SHA-256, SHA-384 and SHA-512, so each result
            // must match that HMAC.
            Assert.Equal(HMACSHA1.HashData(key, value), Utility.GenerateHmac("1.3.14.3.2.26", value, key));
            Assert.Equal(HMACSHA256.HashData(key, value), Utility.GenerateHmac("2.16.840.1.101.3.4.2.1", value, key));
            Assert.Equal(HMACSHA384.HashData(key, value), Utility.GenerateHmac("2.16.840.1.101.3.4.2.2", value, key));
            Assert.Equal(HMACSHA512.HashData(key, value), Utility.GenerateHmac("2.16.840.1.101.3.4.2.3", value, key));
            // A null OID falls back to HMAC-SHA1.
            Assert.Equal(HMACSHA1.HashData(key, value), Utility.GenerateHmac(null, value, key));
        }

        [Fact]
        public void VerifySuccessAndParseTaskElemThrowWithTheStatusWhenNprSuccessIsMissing()
        {
            var failed = "<Result><Status>NPR_ERROR unknown task 7</Status></Result>";

            Assert.True(Utility.VerifySuccess("<Status>NPR_SUCCESS</Status>"));
            // The exception message must end with the whole Status element of the failed response.
            Assert.EndsWith("<Status>NPR_ERROR unknown task 7</Status>", Assert.Throws<Exception>(() => Utility.VerifySuccess(failed)).Message);
            Assert.Contains("NPR_ERROR unknown task 7", Assert.Throws<Exception>(() => Utility.ParseTaskElem(failed)).Message);
            // On success, the inner content of Info is returned.
            Assert.Equal("<Task><Id>7</Id></Task>", Utility.ParseTaskElem("<Status>NPR_SUCCESS</Status><Info><Task><Id>7</Id></Task></Info>"));
        }

        [Fact]
        public void GetInfoTestTakesTheCallsContentWithoutNamespacesAndKeepsAttributes()
        {
            var message = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ExecuteTask xmlns=\"http://www.evvalix.com/NiP\">" +
                          "<Info><Task Version=\"2\"><Id>7</Id></Task></Info></ExecuteTask></soap:Body></soap:Envelope>";

            // The SOAP envelope, the call element and its namespace are dropped, while the Info
            // element and the Version attribute are kept.
            Assert.Equal("<Info><Task Version=\"2\"><Id>7</Id></Task></Info>", Utility.GetInfoTest(message));
        }

        [Fact]
        public void NaiveParseXmlTagTakesFromTheFirstOpeningToTheLastClosingTag()
        {
            var xml = "<Info><TaskList><Id>1</Id></TaskList><TaskList><Id>2</Id></TaskList></Info>";

            // The search does not match pairs, so with two TaskList elements the result spans from
            // inside the first to inside the last.
            Assert.Equal("<Id>1</Id></TaskList><TaskList><Id>2</Id>", Utility.NaiveParseXmlTag(xml, "TaskList", false));
            Assert.Equal("<TaskList><Id>1</Id></TaskList><TaskList><Id>2</Id></TaskList>", Utility.NaiveParseXmlTag(xml, "TaskList", true));
            // A tag that is absent yields an empty string rather than an exception.
            Assert.Equal("", Utility.NaiveParseXmlTag(xml, "ResultCounter", true));
        }
    }
}
