/*
 * Static helpers for preparing and reading SOAP payloads. They convert between text, bytes and
 * base64, generate nonces and HMACs, apply optional GZip compression and AES encryption with a
 * caller-supplied key and IV, and extract values from XML responses. Several pairs run in opposite
 * directions: FormatInfoBlob/ReformatInfoBlob, Compress/Decompress and
 * AesEncryption/AesDecryption. Mode strings are matched case-sensitively. Several readers search
 * raw text with IndexOf and Substring instead of parsing, so they depend on tags written exactly
 * as given, with no attributes or spaces inside them.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvaLix.NiP.Client
{
    public class Utility
    {
        /// <summary>
        /// Sortable format "s" gives year-month-day, then T, then hour:minute:second with no
        /// fraction or zone. Replacing T with a space yields the returned form.
        /// </summary>
        public static string ToString(DateTime dateTime)
        {
            var date = dateTime.ToString("s");
            var strDate = date.ToUpper().Replace("T", " ");

            return strDate;
        }

        public static string ToBase64String(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Line breaks are removed from every input. The remaining text is then decoded as base64
        /// if the whole string matches the base64 grammar, or encoded as UTF-8 otherwise. For
        /// example, "abcd" matches, so it becomes 3 decoded bytes rather than 4 UTF-8 bytes. Any
        /// text whose length is a multiple of four and uses only base64 characters is treated this
        /// way. An empty string does not match and yields an empty array.
        /// </summary>
        public static byte[] ToBytes(string value)
        {

            value = value.Replace("\r", string.Empty);
            value = value.Replace("\n", string.Empty);

            // DEVSEC-3662
            // Use base64 encoding in addition to the UTF-8 encoding
            // to allow users to send binary data directly as base64

            Regex checkBase64 = new Regex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{4})$", RegexOptions.Compiled);
            return checkBase64.IsMatch(value) ? Convert.FromBase64String(value) : Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Returns the text between the first occurrence of xmlTag and the next '&lt;'. For
        /// example, tag "&lt;Id&gt;" in "&lt;Id&gt;42&lt;/Id&gt;" gives "42".
        /// </summary>
        public static string ParseXmlElem(string xmlFile, string xmlTag)
        {
            string tmp = xmlFile.Substring(xmlFile.IndexOf(xmlTag, StringComparison.Ordinal) + xmlTag.Length);
            tmp = tmp.Substring(0, tmp.IndexOf("<", StringComparison.Ordinal));
            
            // The cut above removes every '<', so only '>' can trigger this. For example, tag
            // "<Id" in "<Id>42</Id>" leaves ">42" and returns an empty string.
            if (tmp.Contains("<") || tmp.Contains(">"))
                return string.Empty;

            return tmp;
        }

        /// <summary>
        /// Fills size bytes from the cryptographic random generator. A size of 0 gives an empty
        /// array, and a negative size throws when the array is allocated.
        /// </summary>
        public static byte[] GenerateNonce(int size)
        {
            var data = new byte[size];

            using (var rnd = RandomNumberGenerator.Create())
            {
                rnd.GetBytes(data);
            }

            return data;
        }

        /// <summary>
        /// Each of the four listed identifier strings selects the HMAC class named in its case. Any
        /// other value, null included, falls back to HMACSHA1. The output length follows the chosen
        /// algorithm, for example 32 bytes for HMACSHA256.
        /// </summary>
        public static byte[] GenerateHmac(string hashAlgorithm, byte[] value, byte[] key)
        {
            HashAlgorithm hasher;

            switch (hashAlgorithm)
            {
                case "1.3.14.3.2.26":
                {
                    hasher = new HMACSHA1(key);
                    break;
                }
                case "2.16.840.1.101.3.4.2.1":
                {
                    hasher = new HMACSHA256(key);
                    break;
                }
                case "2.16.840.1.101.3.4.2.2":
                {
                    hasher = new HMACSHA384(key);
                    break;
                }
                case "2.16.840.1.101.3.4.2.3":
                {
                    hasher = new HMACSHA512(key);
                    break;
                }
                default:
                {
                    hasher = new HMACSHA1(key);
                    break;
                }
            }


            byte[] hmac = hasher.ComputeHash(value);

            return hmac;
        }

        /// <summary>
        /// For "XML", the data is returned unchanged; for "JSON", XML is converted to JSON. Any
        /// other mode returns null, and null or empty data is returned as is.
        /// </summary>
        public static string FormatInfoBlob(string data, string mode)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }

            string result = null;

            switch (mode)
            {
                case "XML":
                {
                    result = data;
                    break;
                }
                case "JSON":
                {
                        var xd = new XmlDocument();
                        xd.LoadXml(data);

                        // Declaring the Json.NET namespace on the root lets the json:Array
                        // attributes added below be read as instructions.
                        var attrib = xd.CreateAttribute("xmlns", "json", "http://www.w3.org/2000/xmlns/");
                        attrib.Value = "http://james.newtonking.com/projects/json";
                        xd.DocumentElement.SetAttributeNode(attrib);

                        // Each element whose local name contains "List" is marked as an array, so
                        // it serializes as a JSON array even when it occurs only once.
                        var xpath = @"//*[contains(local-name(), 'List')]";
                        var nodes = xd.SelectNodes(xpath);
                        foreach (var node in nodes)
                        {
                            var item = node as XmlElement;
                            if (item != null)
                            {
                                var att = xd.CreateAttribute("json", "Array", "http://james.newtonking.com/projects/json");
                                att.Value = "true";
                                item.SetAttributeNode(att);
                            }
                        }
                        var jsonText = JsonConvert.SerializeXmlNode(xd);

                        // Strips the first 8 characters and the final brace, which unwraps a
                        // 4-letter root name. For example, root <Info> serializes to
                        // {"Info":{...}}. Removing the prefix {"Info": and the trailing } leaves
                        // {...}, the shape ReformatInfoBlob wraps again.
                        result = jsonText.Substring(8, jsonText.Length - 9);

                    break;
                }
                default:
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Reverses FormatInfoBlob for "JSON" by wrapping the text as {"Info":...}, so
        /// DeserializeXmlNode produces a single &lt;Info&gt; root. "XML" returns the data
        /// unchanged, other modes return null, and null or empty data is returned as is.
        /// </summary>
        public static string ReformatInfoBlob(string data, string mode)
        {
            if (string.IsNullOrEmpty(data))
            {
                return data;
            }

            string result = null;

            switch (mode)
            {
                case "XML":
                {
                    result = data;
                    break;
                }
                case "JSON":
                {
                    data = "{\"Info\":" + data + "}";

                    var outXmlDocument = JsonConvert.DeserializeXmlNode(data);
                    result = outXmlDocument.OuterXml;

                    break;
                }
                default:
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Null, empty or "NONE" returns the same array untouched, "GZ" returns gzip bytes, and any
        /// other mode returns null.
        /// </summary>
        public static byte[] Compress(byte[] data, string mode)
        {
            if (string.IsNullOrEmpty(mode) || mode == "NONE")
            {
                return data;
            }
            
            byte[] result = null;

            switch (mode)
            {
                case "GZ":
                {
                    using (var output = new MemoryStream())
                    {
                        // leaveOpen keeps the MemoryStream usable after the GZipStream is
                        // disposed. Disposing it first writes the gzip trailer, without which
                        // ToArray would return an incomplete stream.
                        using (var zip = new GZipStream(output, CompressionMode.Compress, true))
                        {
                            zip.Write(data, 0, data.Length);
                        }
                        result = output.ToArray();
                    }
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Mirrors Compress: null, empty or "NONE" passes the data through, "GZ" inflates it, and
        /// other modes return null.
        /// </summary>
        public static byte[] Decompress(byte[] data, string mode)
        {
            if (string.IsNullOrEmpty(mode) || mode == "NONE")
            {
                return data;
            }

            byte[] result = null;

            switch (mode)
            {
                case "GZ":
                {
                    using (var unzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    {
                        var buffer = new byte[4096];
                        using (var output = new MemoryStream())
                        {
                            int read;
                            // A single Read may return fewer bytes than remain, so the loop copies
                            // 4096-byte chunks until Read returns 0 at end of stream.
                            do
                            {
                                read = unzip.Read(buffer, 0, buffer.Length);
                                if (read > 0)
                                {
                                    output.Write(buffer, 0, read);
                                }
                            } while (read > 0);
                            result = output.ToArray();
                        }
                    }

                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Encrypts with AesCryptoServiceProvider defaults, CBC mode with PKCS7 padding, so output
        /// is the input rounded up to the next multiple of 16. For example, 20 bytes give 32, and
        /// 16 bytes also give 32 because a full padding block is added. Key must be 16, 24 or 32
        /// bytes and IV 16 bytes, or setting them throws CryptographicException.
        /// </summary>
        public static byte[] AesEncryption(byte[] data, byte[] key, byte[] iv)
        {
            if (data == null)
            {
                throw new Exception("Data is null.");
            }

            if (key == null)
            {
                throw new Exception("Key is null.");
            }

            if (iv == null)
            {
                throw new Exception("IV is null.");
            }

            // Create session key
            using (var aesCsp = new AesCryptoServiceProvider())
            {
                aesCsp.IV = iv;
                aesCsp.Key = key;

                using (var encryptor = aesCsp.CreateEncryptor(aesCsp.Key, aesCsp.IV))
                {
                    using (var byteStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(byteStream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(data, 0, data.Length);
                            // Closing the CryptoStream writes the final padded block. ToArray
                            // still works after the underlying MemoryStream is closed with it.
                            cryptoStream.Close();

                            return byteStream.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs the same key, IV and default CBC/PKCS7 settings used by AesEncryption. A wrong key
        /// or IV, or altered data, usually fails the padding check and throws
        /// CryptographicException.
        /// </summary>
        public static byte[] AesDecryption(byte[] data, byte[] key, byte[] iv)
        {
            if (data == null)
            {
                throw new Exception("Data is null.");
            }

            if (key == null)
            {
                throw new Exception("Key is null.");
            }

            if (iv == null)
            {
                throw new Exception("IV is null.");
            }

            using (var aesCsp = new AesCryptoServiceProvider())
            {
                aesCsp.Key = key;
                aesCsp.IV = iv;

                using (var decryptor = aesCsp.CreateDecryptor(aesCsp.Key, aesCsp.IV))
                {
                    using (var ms = new MemoryStream(data))
                    {
                        using (var cryptoStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                        {
                            // A buffer as long as the ciphertext is enough for any read, since the
                            // plaintext is never longer. The loop runs until Read returns 0.
                            var datatoDecrypt = new byte[data.Length];
                            using (var plaintext = new MemoryStream())
                            {
                                int bytesRead;
                                while ((bytesRead = cryptoStream.Read(datatoDecrypt, 0, datatoDecrypt.Length)) > 0)
                                {
                                    plaintext.Write(datatoDecrypt, 0, bytesRead);
                                }

                                return plaintext.ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 through a StreamReader, which detects and drops a leading
        /// byte order mark rather than returning it as a character.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            string value;
            using (var ms = new MemoryStream(bytes))
            {
                ms.Position = 0;
                using (var sr = new StreamReader(ms, Encoding.UTF8))
                {
                    value = sr.ReadToEnd();
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the qualified name of the last child of the root's first child. For example,
        /// Envelope &gt; Body &gt; GetTaskResponse gives "GetTaskResponse". If a Header precedes
        /// the Body, the Header's last child is named instead.
        /// </summary>
        public static string GetNodeName(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);

            var documentNode = document.DocumentElement;
            if (documentNode == null)
                return string.Empty;

            var soapBody = documentNode.FirstChild;
            var content = soapBody.LastChild;

            return content.Name;
        }

        /// <summary>
        /// Returns the inner XML of the first element matching nodePath anywhere in the document,
        /// or an empty string if none matches. An unprefixed name matches only elements in no
        /// namespace, so documents with a default namespace need RemoveNameSpaces first.
        /// </summary>
        public static string GetNodeContent(string document, string nodePath)
        {
            if (string.IsNullOrEmpty(document))
                return string.Empty;

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(document);

            var root = xmlDoc.DocumentElement;
            
            if (root == null)
                throw new Exception("DocumentElement is null.");

            var obj = root.SelectSingleNode("//" + nodePath);

            return obj == null ? string.Empty : obj.InnerXml;
        }

        public static string GetInfoTest(string message)
        {
            message = RemoveNameSpaces(message);
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(message);

            var root = xmlDoc.DocumentElement;
            if (root == null)
                throw new Exception("DocumentElement is null.");

            // Reparsing the root's inner XML requires the root to have exactly one element child;
            // an envelope holding both Header and Body throws here. For Envelope > Body >
            // Response, the new document's last child is Body, and its last child is Response,
            // whose inner XML is returned.
            xmlDoc.LoadXml(root.InnerXml);
            var info = xmlDoc.LastChild;
            info = info.LastChild;
            return info.InnerXml;
        }

        /// <summary>
        /// Rebuilds the document without namespaces and returns it as indented text, since
        /// XElement.ToString formats by default.
        /// </summary>
        public static string RemoveNameSpaces(string xml)
       {
         var xDoc = XElement.Parse(xml);
         var xDoc2 = RemoveNameSpaces(xDoc);
         return xDoc2.ToString();
       }

       /// <summary>
       ///     Remove namespaces from all nodes
       /// </summary>
       /// <param name="xmlDocument"></param>
       /// <returns></returns>
        private static XElement RemoveNameSpaces(XElement xmlDocument)
        {
            // A leaf keeps its text and every attribute, namespace declarations included. An
            // element with children drops declarations but keeps only child elements, so text
            // mixed between them and comments are lost.
            if (!xmlDocument.HasElements)
            {
                XElement xElement = new XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;

                foreach (XAttribute attribute in xmlDocument.Attributes())
                {
                    xElement.Add(attribute);
                }

                return xElement;
            }

            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Attributes().Where(attribute => !attribute.IsNamespaceDeclaration), xmlDocument.Elements().Select(RemoveNameSpaces));
        }

        /// <summary>
        /// Returns true whenever "NPR_SUCCESS" appears anywhere in the text and never returns
        /// false. Otherwise it throws with the &lt;Status&gt;...&lt;/Status&gt; fragment in the
        /// message. Without a &lt;Status&gt; tag, Substring throws ArgumentOutOfRangeException
        /// instead.
        /// </summary>
        public static bool VerifySuccess(string soapMessage) {
            if (soapMessage.IndexOf("NPR_SUCCESS") != -1)
                return true;
            var status=soapMessage.Substring(soapMessage.IndexOf("<Status>",System.StringComparison.Ordinal));
            status=status.Substring(0,status.IndexOf("</Status>",System.StringComparison.Ordinal)+"</Status>".Length);
            throw new System.Exception("API Call failed, error was: "+status);
        }
        /// <summary>
        /// Returns the text of the first Id element anywhere in the document. If there is none,
        /// SelectSingleNode returns null and InnerText throws NullReferenceException.
        /// </summary>
        public static string GetTaskIdFromTask(string taskXml)
        {
            var taskDoc=new System.Xml.XmlDocument();
            taskDoc.LoadXml(taskXml);
            return taskDoc.SelectSingleNode(".//Id").InnerText;
        }

        /// <summary>
        /// Given XML tagName, remove targeted XML tags and any contents
        /// within the targeted tags
        /// 
        /// Selecting keepOuterTags does not work without modification for
        /// self-closing XML tags
        /// Selecting keepOuterTags does not work for any nested tag where
        /// the tag name is the parseTag name
        /// </summary>
        /// <param name="xmlString"></param>
        /// <param name="tagName"></param>
        /// <param name="keepOuterTags"></param>
        /// <returns>string</returns>
        public static string NaiveParseXmlTag(string xmlString, string tagName, bool keepOuterTags)
        {
            // Extracts the span from the first opening tag to the last closing tag, with the outer
            // tags included only when keepOuterTags is true. For example,
            // "<a><b>1</b><b>2</b></a>" with tag "b" gives "1</b><b>2", or "<b>1</b><b>2</b>" when
            // kept. Returns an empty string when no opening tag exists.
            var tagNameStart="<"+tagName+">";
            var tagNameEnd="</"+tagName+">";

            if (!xmlString.Contains(tagNameStart))
                return "";

            var startLengthStrip  = keepOuterTags ? 0 : tagNameStart.Length;
            var endLengthReinsert = keepOuterTags ? tagNameEnd.Length : 0;

            var tmp=xmlString.Substring(xmlString.IndexOf(tagNameStart,System.StringComparison.Ordinal)+startLengthStrip);
            tmp=tmp.Substring(0,tmp.LastIndexOf(tagNameEnd,System.StringComparison.Ordinal)+endLengthReinsert);

            return tmp;
        }
        /// <summary>
        /// Throws with the whole response in the message unless "NPR_SUCCESS" is present. Otherwise
        /// it returns the text from the first &lt;Task&gt; through the first &lt;/Task&gt;, a
        /// single element that GetTaskIdFromTask can load.
        /// </summary>
        public static string ParseTaskElem(string xmlFile)
        {
            if (xmlFile.IndexOf("NPR_SUCCESS")==-1) {
                throw new System.Exception("Task creation failed: response was "+xmlFile);
            }
            var tmp=xmlFile.Substring(xmlFile.IndexOf("<Task>",System.StringComparison.Ordinal));
            tmp=tmp.Substring(0,tmp.IndexOf("</Task>",System.StringComparison.Ordinal)+"</Task>".Length);
            return tmp;
        }
    }
}
