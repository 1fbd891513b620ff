/*
 * Acts as a SOAP client for a remote service. Each command writes an XML envelope into the shared
 * _sMessage field, and InvokeMessage posts it through the static RequestClient, then replaces
 * _sMessage with the reply. Login or LoginWithOTP has to run first: they read the application info
 * (cipher, key size, HMAC algorithm, compression, blob format) and exchange nonces and a UTC
 * timestamp with the server to obtain a session id. Afterwards most commands raise _counter and
 * send it as Count. Unless encryption is disabled or the call is GetVersion, Login, Logout or
 * application info, InvokeMessage swaps the Info block for an AES blob whose key and IV are
 * HMAC-derived from the nonces, timestamp and counter, and decrypts the reply the same way.
 * ExecuteTask also signs the active action's fields with the client certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace EvvaLix.NiP.Client
{
    /// <summary>
    /// Calls on one instance have to run one after another, because each command writes its request
    /// into _sMessage and InvokeMessage overwrites that same field with the reply, while the
    /// nonces, counter and derived key and IV are per-instance session state.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Key length in bits as reported in SecurityMode; Derive divides it by 8 for the key
        /// length and by 16 for the IV length.
        /// </summary>
        private int _symmetricalKeySize;
        private String _sUrl;
        /// <summary>
        /// Lookup value given to CertificateStore.GetCertificate, both for the certificate login
        /// and for signing task actions.
        /// </summary>
        private String _sCertHash;
        /// <summary>
        /// Dotted algorithm identifier chosen in Login or LoginWithOTP and passed to
        /// Utility.GenerateHmac for key derivation and the login proofs; it stays null until one of
        /// those runs.
        /// </summary>
        private String _sHashAlg;
        /// <summary>
        /// Compression mode applied to the Info blob before encryption and reversed after
        /// decryption; Login falls back to "NONE".
        /// </summary>
        private String _sCompressionMode;
        /// <summary>
        /// Blob format used to serialize the Info block before encryption and to rebuild it after
        /// decryption; Login falls back to "JSON".
        /// </summary>
        private String _sBlobFormat;
        /// <summary>
        /// Holds the outgoing request until InvokeMessage sends it, then holds the reply, decrypted
        /// if the call was encrypted.
        /// </summary>
        private String _sMessage;
        /// <summary>
        /// Set from the login replies; in both login flows it is base64-decoded for the HMAC input,
        /// it is sent in clear beside every encrypted blob, and Logout clears it.
        /// </summary>
        private String _sSessionId;
        /// <summary>
        /// Bytes of the client's UTC timestamp string from login; used as the HMAC key for both the
        /// login proofs and every key and IV derivation.
        /// </summary>
        private byte[] _dateTimeKey;
        /// <summary>
        /// 32 random bytes generated during login and sent to the server encrypted to its
        /// certificate.
        /// </summary>
        private byte[] _cltNonce;
        /// <summary>
        /// The server nonce decrypted with the client certificate in Login, or the UTF-8 bytes of
        /// the one-time password in LoginWithOTP.
        /// </summary>
        private byte[] _srvNonce;
        /// <summary>
        /// Set by Derive before each encrypted request and reused by DecryptMessage for the
        /// matching reply.
        /// </summary>
        private byte[] _key;
        private byte[] _iv;
        /// <summary>
        /// Request counter sent as Count and used as the IV derivation index, so both sides must
        /// stay in step.
        /// </summary>
        private int _counter;
        /// <summary>
        /// When true, UseEncryption always returns false and every call travels with a readable
        /// Info block.
        /// </summary>
        private readonly bool _encryptionDisabled;

        #region setters

        public void SetServerUrl(String url)
        {
            _sUrl = url;
        }

        public void SetMessage(String message)
        {
            _sMessage = message;
        }

        /// <summary>
        /// Size in bits; with integer division a value of 256 gives a 32-byte key and a 16-byte IV
        /// in Derive.
        /// </summary>
        public void SetSymmetricalKeySize(int size)
        {
            _symmetricalKeySize = size;
        }

        public int GetSymmetricalKeySize()
        {
            return _symmetricalKeySize;
        }

        public void SetCertificateHash(String hash)
        {
            _sCertHash = hash;
        }

        public void SetHashAlgorithm(String alg)
        {
            _sHashAlg = alg;
        }

        public void SetCompressionMode(String mode)
        {
            _sCompressionMode = mode;
        }

        public void SetBlobFormat(String format)
        {
            _sBlobFormat = format;
        }

        /// <summary>
        /// Setting a nonce, the timestamp key or the counter changes the inputs Derive reads, so
        /// the next encrypted call uses a different key or IV.
        /// </summary>
        public void SetClientNonce(byte[] nonce)
        {
            _cltNonce = nonce;
        }

        public void SetServerNonce(byte[] nonce)
        {
            _srvNonce = nonce;
        }

        public void SetDateTimeKey(byte[] key)
        {
            _dateTimeKey = key;
        }

        /// <summary>
        /// The counter is embedded as Count and, through Derive, selects the IV, so changing it
        /// affects both what the server sees and how blobs are encrypted.
        /// </summary>
        public void SetCounter(int counter)
        {
            _counter = counter;
        }

        #endregion

        #region getters

        public String GetSessionId()
        {
            return _sSessionId;
        }

        /// <summary>
        /// Returns the field's own array, not a copy, so changes made by the caller alter later key
        /// derivation.
        /// </summary>
        public byte[] GetClientNonce()
        {
            return _cltNonce;
        }

        public byte[] GetServerNonce()
        {
            return _srvNonce;
        }

        public byte[] GetDateTimeKey()
        {
            return _dateTimeKey;
        }

        public String GetBlobFormat()
        {
            return _sBlobFormat;
        }

        public int GetCounter()
        {
            return _counter;
        }

        #endregion

        /// <summary>
        /// Produces the session key and the per-request IV from the same nonces and timestamp key;
        /// the key always uses derivation index 1 and the IV uses the current counter. Example: a
        /// 256-bit setting gives a 32-byte key and a 16-byte IV; a 128-bit setting gives 16 and 8.
        /// </summary>
        private void Derive()
        {
            var symmetricalKeySizeInBytes = _symmetricalKeySize / 8;
            var ivSizeInBytes = symmetricalKeySizeInBytes / 2;

            // Index 1 is fixed, so the key stays the same for the whole session as long as the
            // nonces and timestamp do not change.
            _key = DeriveKey(_cltNonce, _srvNonce, _dateTimeKey, "key", 1, symmetricalKeySizeInBytes);
            // Using _counter here gives each request counter its own IV, which is why the counter
            // must be raised before the message is built.
            _iv = DeriveKey(_cltNonce, _srvNonce, _dateTimeKey, "iv", _counter, ivSizeInBytes);
        }

        /// <summary>
        /// Hash algorithm, key size, compression and blob format stay unset until Login or
        /// LoginWithOTP reads the application info.
        /// </summary>
        public Client(String certHash, String url, bool encryptionDisabled)
        {
            _sCertHash = certHash;
            _sUrl = url;
            _encryptionDisabled = encryptionDisabled;
        }

        /// <summary>
        /// Expands HMAC output to the requested length. Each round hashes srvNonce || cltNonce ||
        /// label || decimal index under the timestamp key and appends the result, starting at index
        /// count and rising by one, until enough bytes exist. Example: SHA-1 HMAC gives 20 bytes
        /// per round, so a 32-byte key uses index "1" (20 bytes) and "2" (40 in total), then keeps
        /// the first 32.
        /// </summary>
        private byte[] DeriveKey(byte[] cltNonce, byte[] srvNonce, byte[] key, string keyType, int count, int size)
        {
            // The label ("key" or "iv") is part of the hashed data, so a key and an IV derived
            // with the same index still differ.
            var keyTypeBytes = Utility.ToBytes(keyType);
            byte[] totalBytes = new byte[0];
            var i = count;
            // A size of 0 or less skips the loop and returns an empty array.
            while (totalBytes.Length < size)
            {
                // The index enters the hash as decimal text, e.g. 12 becomes the two characters
                // "12", not a binary integer.
                var c = Convert.ToString(i);
                var countBytes = Utility.ToBytes(c);
                // The order server nonce, client nonce, label, index has to match on both sides,
                // or the derived bytes differ.
                var dataToBeHashed = srvNonce.Concat(cltNonce).Concat(keyTypeBytes).Concat(countBytes).ToArray();
                // Each HMAC block is cut to at most size bytes before it is appended; the final
                // Take below trims any excess from the last block.
                totalBytes = totalBytes.Concat(Utility.GenerateHmac(_sHashAlg, dataToBeHashed, key).Take(size)).ToArray();
                i++;
            }
            
            var derivedKey = totalBytes.Take(size).ToArray();
            return derivedKey;
        }

        /// <summary>
        /// Get the version of the application, uses stateless call
        /// </summary>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String GetVersion(bool verbose = false)
        {
            // Carries no session id or count and leaves the counter alone; UseEncryption excludes
            // the GetVersion contract, so this works before any login.
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "  <soap:Body>\r\n" +
                       "    <GetVersion xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "    </GetVersion>\r\n" +
                       "  </soap:Body>\r\n" +
                       "</soap:Envelope>";

            var reply = InvokeMessage(verbose);

            // A failed reply is turned into an empty string instead of an exception reaching the
            // caller.
            try
            {
                Utility.VerifySuccess(reply);
            }
            catch (Exception e)
            {
                return "";
            }
            var version = Utility.NaiveParseXmlTag(reply, "Version", false);
            return version;
        }

        /// <summary>
        /// Writes user input into the active action of a task XML and returns the updated XML. The
        /// active action is the one whose State/Id is 1. For each (field Id, value) pair the
        /// matching input field's Value is set, either to the Id of the option whose Name or Id
        /// matches the value, or to the raw value when the field has no options.
        /// </summary>
        public String FillInActions(String taskXml, Tuple<string, string>[] inputList)
        {
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(taskXml);
            // ActionList/ActionObj is tried when several actions are wrapped, then ActionList
            // itself for a single action; if neither has state 1, node stays null and the first
            // lookup below throws NullReferenceException.
            var node = xmldoc.SelectSingleNode(".//ActionList/ActionObj[State/Id/. = '1']");
            if (node == null)
            {
                node = xmldoc.SelectSingleNode(".//ActionList[State/Id/. = '1']");
            }
            // Item1 is the input field Id and Item2 the value or option text to fill in.
            foreach (var item in inputList)
            {
                var inputFieldId = item.Item1;
                var inputFieldValue = item.Item2;
                XmlNode selectInputFieldNode = null;
                // Same Obj-then-List fallback as for actions: InputFieldObj for repeated fields,
                // InputFieldList for a single one.
                var inputFieldNode = node.SelectSingleNode(".//InputFieldObj[Id/. ='" + inputFieldId + "']");
                if (inputFieldNode == null)
                {
                    inputFieldNode = node.SelectSingleNode(".//InputFieldList[Id/. ='" + inputFieldId + "']");
                }
                if (inputFieldNode == null)
                {
                    throw new ArgumentException("Action does not contain inputfieldobject with ID " + inputFieldId);
                }
                
                // The comparison lowercases the Type text, so "SelectMultiple" and
                // "SELECTMULTIPLE" both take this branch; a field without a Type element throws
                // here.
                if (inputFieldNode.SelectSingleNode(".//Type").InnerText.ToLower() == "selectmultiple")
                {
                    var valueToSent = "";
                    // Several options are given in one string separated by '|'. Example: "Red |
                    // 3", where Red has Id 1 and an option has Id 3, becomes the Value "1,3".
                    var optionValues = inputFieldValue.Split(new [] { '|' });
                    var first = true;
                    foreach (var value in optionValues)
                    {
                        var optionValue = value.Trim();
                        // Each entry is matched by option Name first, then by option Id, trying
                        // ValueObj before ValueList each time.
                        selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueObj[Name/. = '" + optionValue + "']");
                        if (selectInputFieldNode == null)
                        {
                            selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueList[Name/. = '" + optionValue + "']");
                        }
                        if (selectInputFieldNode == null)
                        {
                            selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueObj[Id/. = '" + optionValue + "']");
                        }
                        if (selectInputFieldNode == null)
                        {
                            selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueList[Id/. = '" + optionValue + "']");
                        }
                        // A blank entry such as the middle of "a||b" is skipped, but a non-blank
                        // entry that matches no option aborts the whole call with
                        // ArgumentException.
                        if (selectInputFieldNode == null && optionValue.Length > 0)
                        {
                            throw new ArgumentException("Inputfield with ID " + inputFieldId + "  does not contain Select Option with Name or ID " + inputFieldValue);
                        }
                        if (selectInputFieldNode == null)
                        {
                            continue;
                        }

                        // Matched option Ids are joined with commas, with no comma before the
                        // first one.
                        if (!first)
                        {
                            valueToSent += ",";
                        }
                        else
                        {
                            first = false;
                        }
                        valueToSent += selectInputFieldNode.SelectSingleNode(".//Id/.").InnerText;
                    }
                    // The joined Ids replace the field's Value; if every entry was blank, Value
                    // becomes empty.
                    inputFieldNode.SelectSingleNode(".//Value/.").InnerText = valueToSent;
                }
                else
                {
                    // An empty value skips option matching entirely, so selectInputFieldNode stays
                    // null.
                    if (inputFieldValue.Length > 0)
                    {
                        try
                        {
                            selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueObj[Name/. = '" + inputFieldValue + "']");
                            // ValueList is matched by Name only when the field has no ValueObj
                            // options; matching by Id below always tries both.
                            if (selectInputFieldNode == null && inputFieldNode.SelectSingleNode(".//ValueObj") == null)
                            {
                                selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueList[Name/. = '" + inputFieldValue + "']");
                            }
                            if (selectInputFieldNode == null)
                            {
                                selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueObj[Id/. = '" + inputFieldValue + "']");
                            }
                            if (selectInputFieldNode == null)
                            {
                                selectInputFieldNode = inputFieldNode.SelectSingleNode(".//ValueList[Id/. = '" + inputFieldValue + "']");
                            }
                        }
                        catch (Exception e)
                        {
                            selectInputFieldNode = null;
                        }
                    }
                    // A field that offers ValueObj options must match one, so an unmatched value,
                    // and also an empty one, throws here.
                    if (selectInputFieldNode == null && inputFieldNode.SelectSingleNode(".//ValueObj") != null)
                    {
                        throw new ArgumentException("Inputfield with ID " + inputFieldId + "  does not contain Select Option with Name " + inputFieldValue);
                    }
                    // A matched option stores its Id; without a match the raw text is stored,
                    // which is how free-text fields get their value.
                    if (selectInputFieldNode != null)
                    {
                        inputFieldNode.SelectSingleNode(".//Value/.").InnerText = selectInputFieldNode.SelectSingleNode(".//Id/.").InnerText;
                    }
                    else
                    {
                        inputFieldNode.SelectSingleNode(".//Value/.").InnerText = inputFieldValue;
                    }
                }
            }
            return xmldoc.OuterXml;
        }

        #region commands

        /// <summary>
        /// Get the status of the current stateful session
        /// </summary>
        /// <param name="verbose">How much info should be logged.</param>
        /// <returns>The API reply</returns>
        public String GetLoginStatus(bool verbose = false)
        {
            // The counter is raised before the message is built so the Count sent and the IV
            // derived in EncryptMessage both use the new value.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <GetLoginStatus xmlns=\"http://www.evvalix.com/NiP\">" +
                       "<Info>" +
                       "<SessionId>" + _sSessionId + "</SessionId><Count>" + _counter + "</Count>" +
                       "</Info>" +
                       "</GetLoginStatus>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";
            var reply = InvokeMessage(verbose);
            if (verbose)
            {
                Console.WriteLine(reply);
            }
            return reply;

        }

        /// <summary>
        /// Sends neither session id nor count; the APPLICATIONINFO text makes UseEncryption return
        /// false, so this reply can be read before any key material exists.
        /// </summary>
        public String GetApplicationInfo(bool verbose = false)
        {
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                        "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                        "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "   <soap:Body>\r\n" +
                        "     <GetObject xmlns=\"http://www.evvalix.com/NiP\">" +
                        "<Info>\r\n<Type>APPLICATIONINFO</Type>\r\n</Info>\r\n" +
                        "</GetObject>" +
                        "</soap:Body>" +
                        "</soap:Envelope>";

            var reply = InvokeMessage(verbose);
            return reply;
        }

        /// <summary>
        /// Login to the service with the help of an otp (one-time-password)
        /// </summary>
        /// <param name="otp"></param>
        /// <param name="username"></param>
        /// <param name="verbose"></param>
        /// <returns>Success if login succeeds</returns>
        public bool LoginWithOTP(String otp, string username, bool verbose = false)
        {
            var reply = GetApplicationInfo(verbose);

            // SecurityMode is a '|'-separated list: algorithm, key size in bits, a third field not
            // read here, HMAC name, then optional compression and blob format. Example:
            // "AES|256|x|SHA256-HMAC" gives key size 256, the SHA-256 identifier, compression
            // "NONE" and blob format "JSON".
            var appInfo = Utility.ParseXmlElem(reply, "<SecurityMode>").Split(new char[] { '|' });
            
            String symmetricAlgorithm = appInfo[0];

            // Any algorithm other than AES (compared case-insensitively) stops the login with an
            // exception.
            if (!String.Equals(symmetricAlgorithm, "AES", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Symmetrical algorithm " + symmetricAlgorithm + " not implemented in this example.");
            }
            // int.Parse throws FormatException for non-numeric text, and a SecurityMode with fewer
            // than four fields throws IndexOutOfRangeException at appInfo[3].
            int symmetricalKeySize = int.Parse(appInfo[1]);

            SetSymmetricalKeySize(symmetricalKeySize);
    
            String hashAlgString = appInfo[3];
            String hashAlgorithm = null;
            // Maps the HMAC name to the standard object identifier of the matching SHA digest; any
            // name not listed falls back to the SHA-1 identifier.
            switch (hashAlgString)
            {
                case "SHA1-HMAC":
                    hashAlgorithm = "1.3.14.3.2.26";
                    break;
                case "SHA256-HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.1";
                    break;
                case "SHA384-HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.2";
                    break;
                case "SHA512HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.3";
                    break;
                default:
                    hashAlgorithm = "1.3.14.3.2.26";
                    break;
            }
            SetHashAlgorithm(hashAlgorithm);

            // A missing or empty fifth field falls back to "NONE".
            if (appInfo.Length > 4 && appInfo[4] != "")
            {
                var compressionMode = appInfo[4];
                SetCompressionMode(compressionMode);
            }
            else
            {
                SetCompressionMode("NONE");
            }

            // A missing or empty sixth field falls back to "JSON".
            if (appInfo.Length > 5 && appInfo[5] != "")
            {
                SetBlobFormat(appInfo[5]);
            }
            else
            {
                SetBlobFormat("JSON");
            }

            Console.WriteLine("Starting login process...");
            // InvokeLoginOTP also stores the session id itself; the assignment here sets the same
            // value.
            _sSessionId = InvokeLoginOTP(otp, username, verbose);
            Console.WriteLine("Login process complete, checking login status...");
            Console.WriteLine("");

            // GetLoginStatus raises the counter and, unless encryption is disabled, is the first
            // call sent encrypted with the new session material.
            String loginStatus = GetLoginStatus(verbose);
            if (Utility.VerifySuccess(loginStatus))
            {
                Console.WriteLine("Successfully logged in");
            }
            // VerifySuccess runs a second time on the same reply to produce the return value.
            return Utility.VerifySuccess(loginStatus);
        }


        /// <summary>
        /// Login to the api with mutual authentication
        /// </summary>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public bool Login(bool verbose = false)
        {
            // Resetting to 0 makes the first command after login, GetLoginStatus, send Count 1 and
            // derive its IV with index 1.
            SetCounter(0);
            var reply = GetApplicationInfo(verbose);

            var appInfo = Utility.ParseXmlElem(reply, "<SecurityMode>").Split(new char[] { '|' });

            String symmetricAlgorithm = appInfo[0];

            if (!String.Equals(symmetricAlgorithm, "AES", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Symmetrical algorithm " + symmetricAlgorithm + " not implemented in this example.");
            }
            int symmetricalKeySize = int.Parse(appInfo[1]);

            SetSymmetricalKeySize(symmetricalKeySize);

            String hashAlgString = appInfo[3];
            String hashAlgorithm = null;
            switch (hashAlgString)
            {
                case "SHA1-HMAC":
                    hashAlgorithm = "1.3.14.3.2.26";
                    break;
                case "SHA256-HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.1";
                    break;
                case "SHA384-HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.2";
                    break;
                case "SHA512HMAC":
                    hashAlgorithm = "2.16.840.1.101.3.4.2.3";
                    break;
                default:
                    hashAlgorithm = "1.3.14.3.2.26";
                    break;
            }
            SetHashAlgorithm(hashAlgorithm);

            if (appInfo.Length > 4 && appInfo[4] != "")
            {
                var compressionMode = appInfo[4];
                SetCompressionMode(compressionMode);
            }
            else
            {
                SetCompressionMode("NONE");
            }

            if (appInfo.Length > 5 && appInfo[5] != "")
            {
                SetBlobFormat(appInfo[5]);
            }
            else
            {
                SetBlobFormat("JSON");
            }

            Console.WriteLine("Starting login process...");
            // Runs the two-step certificate exchange that sets the nonces, timestamp key and
            // session id that Derive needs.
            _sSessionId = InvokeLogin(verbose);
            Console.WriteLine("Login process complete, checking login status...");
            Console.WriteLine("");

            String loginStatus = GetLoginStatus(verbose);
            if(Utility.VerifySuccess(loginStatus))
            {
                Console.WriteLine("Successfully logged in");
            }
            return Utility.VerifySuccess(loginStatus);
        }

        /// <summary>
        /// Create a new task
        /// </summary>
        /// <param name="TaskTypeId"></param>
        /// <param name="ObjectId"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String CreateTask(String TaskTypeId, String ObjectId, bool verbose = false)
        {
            Console.WriteLine("Creating task with ID: " + TaskTypeId + " and objectId: " + ObjectId + "....");

            // The counter is raised before the message so that Count and the IV match.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "  <soap:Body>\r\n" +
                       "    <CreateTask xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "      <Info>\r\n"+
                       "        <SessionId>"+ GetSessionId() + "</SessionId><Count>" + _counter + "</Count><TypeId>" + TaskTypeId + "</TypeId><ObjectId>"+ObjectId+"</ObjectId></Info></CreateTask></soap:Body></soap:Envelope>";
            
            var reply = InvokeMessage(verbose);
            // Extracts the task XML from the reply in the form FillInActions and ExecuteTask take.
            var task = Utility.ParseTaskElem(reply);

            Console.WriteLine("Created Task.");
            return task;
        }

        /// <summary>
        /// Field and parameter Ids containing "Password" are left out of the signed text; the match
        /// is case-sensitive, so "password" would still be included.
        /// </summary>
        private Boolean AddValueToDataToBeSigned(String id)
        {
            return id.IndexOf("Password") == -1;
        }

        /// <summary>
        /// Signs the action in state 1 with the client certificate and writes the base64 signature
        /// into that action's Signature element. The signed text lists user, task, action index and
        /// name, then each input field as value:Id=Value, each parameter as hidden:Id=Value, and an
        /// optional confirm:id=value, all separated by '|'.
        /// </summary>
        private String AddSignatureToTask(String taskXML)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(taskXML);

            var actionList = xmlDoc.SelectNodes(".//ActionList/ActionObj");
            XmlNode actionNode = null;

            // Falls back to ActionList itself when the task holds a single action that is not
            // wrapped in ActionObj elements.
            if (actionList == null || actionList.Count == 0)
                actionList = xmlDoc.SelectNodes(".//ActionList");

            var a = 0;
            var index = "";
            // index is the action's position among the selected nodes, counted from 0, and becomes
            // part of the signed text.
            foreach (XmlElement act in actionList)
            {
                // Every action checked before the match must have a State/Id, or InnerText is read
                // from null and throws.
                if (act.SelectSingleNode(".//State/Id/.").InnerText == "1")
                {
                    index = a.ToString();
                    actionNode = act;
                    break;
                }
                a++;
            }

            // Signing is skipped only when a RequireSignature element exists and is not "true"
            // (case-insensitive); with no such element the action is signed. If no action had
            // state 1, actionNode is null and this check throws.
            if (actionNode.SelectSingleNode(".//RequireSignature/.") != null && actionNode.SelectSingleNode(
                        ".//RequireSignature/.").InnerText
                    .ToLower() != "true")

                return taskXML;
            
            // Uses InputFieldObj for repeated fields, or the single InputFieldList element when
            // there are none.
            var inputFieldList = actionNode.SelectNodes(".//InputFieldObj"); //mutiple InputFieldObj (ListObj)
            if (inputFieldList == null || inputFieldList.Count == 0)
                inputFieldList = actionNode.SelectNodes(".//InputFieldList");

            var parameterList = actionNode.SelectNodes(".//ParameterObj");
            if (parameterList == null || parameterList.Count == 0)
                parameterList = actionNode.SelectNodes(".//ParameterList");

            var userId = actionNode.SelectSingleNode("./UserId/.").InnerText;
            // The path is relative to the document node, so the task's root element has to be Task
            // with a direct Id child.
            var taskId = xmlDoc.SelectSingleNode("./Task/Id/.").InnerText;
            var actionName = actionNode.SelectSingleNode("./Type/Name/.").InnerText;
            var dataToBeSigned = "";

            // Example: user 5, task 12, index 0, action Approve and a field Comment with value ok
            // give "user=5|task=12|index=0|action=Approve|value:Comment=ok".
            dataToBeSigned += "user=" + userId;
            dataToBeSigned += "|task=" + taskId;
            dataToBeSigned += "|index=" + index;
            dataToBeSigned += "|action=" + actionName;

            // Fields and parameters are appended in document order, so reordering them in the XML
            // changes the signed text.
            foreach (XmlElement inputField in inputFieldList)
            {
                var inputFieldValue = inputField.SelectSingleNode(".//Value/.").InnerText;
                var inputFieldId = inputField.SelectSingleNode(".//Id/.").InnerText;

                if (AddValueToDataToBeSigned(inputFieldId))
                    dataToBeSigned += "|value:" + inputFieldId + "=" + inputFieldValue;
            }

            foreach (XmlElement parameter in parameterList)
            {
                var parameterValue = parameter.SelectSingleNode(".//Value/.").InnerText;
                var parameterId = parameter.SelectSingleNode(".//Id/.").InnerText;

                if (AddValueToDataToBeSigned(parameterId))
                    dataToBeSigned += "|hidden:" + parameterId + "=" + parameterValue;
            }
            // The confirmation part uses lowercase id and value elements and is added only when
            // both exist.
            var confirmNode = actionNode.SelectSingleNode(".//Info/confirmation");

            if (confirmNode != null && confirmNode.SelectSingleNode(".//id/.") != null && confirmNode.SelectSingleNode(".//value/.") != null)

                dataToBeSigned += "|confirm:" + confirmNode.SelectSingleNode(".//id/.").InnerText + "=" + confirmNode
                                      .SelectSingleNode(".//value/.").InnerText;

            // The signed text is turned into base64 of its UTF-8 bytes, and the bytes of that
            // base64 string, not of the raw text, are what SignData receives.
            dataToBeSigned = Utility.ToBase64String(Encoding.UTF8.GetBytes(dataToBeSigned));

            var sigAlg = new Pkcs7();
            var certificate = CertificateStore.GetCertificate(_sCertHash);
            var signature = Utility.ToBase64String(sigAlg.SignData(Utility.ToBytes(dataToBeSigned), certificate, false));
            // The action must already contain a Signature element; otherwise SelectSingleNode
            // returns null and this line throws.
            actionNode.SelectSingleNode(".//Signature/.").InnerText = signature;

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Execute a task
        /// </summary>
        /// <param name="task"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String ExecuteTask(String task, bool verbose = false)
        {
            Console.WriteLine("Executing task:");

            // The counter is read before signing; AddSignatureToTask does not change it.
            var counter = GetCounter();
            task = AddSignatureToTask(task);
            
            // Pre-increment updates both the local and the field, so Count and the IV derived in
            // EncryptMessage agree.
            SetCounter(++counter);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                        "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                        "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "   <soap:Body>\r\n" +
                        "     <ExecuteTask xmlns=\"http://www.evvalix.com/NiP\">" +
                        "<Info>" +
                            "<SessionId>" + GetSessionId() + "</SessionId><Count>" + counter + "</Count>" +
                            task +
                        "</Info>" +
                        "</ExecuteTask>" +
                        "</soap:Body>" +
                        "</soap:Envelope>";

            var reply = InvokeMessage(verbose);
            // The result of VerifySuccess is not used here; the task is parsed from the reply
            // either way.
            Utility.VerifySuccess(reply);

            
            Console.WriteLine("Executed task:");
            return Utility.ParseTaskElem(reply);
        }

        /// <summary>
        /// Cancel a task
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String CancelTask(String taskId, bool verbose = false)
        {
            Console.WriteLine("Canceling task: " + taskId);
            var counter = GetCounter();

            // Raises the counter before the message so Count and the IV match.
            SetCounter(++counter);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <CancelTask xmlns=\"http://www.evvalix.com/NiP\">" +
                       "<Info>" +
                       "<SessionId>" + GetSessionId() + "</SessionId><Count>" + counter + "</Count><Id>" + taskId + "</Id>" +
                       "</Info>" +
                       "</CancelTask>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";
            var reply = InvokeMessage(verbose);
            Console.WriteLine("Cancelled task: " + taskId);
            return reply;
        }

        public String Search(String type, String directive, String limit, String offset, bool verbose = false)
        {
            // Offset and limit are sent as given; CancelAllMyTasks pages with limit "100".
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"+
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n"+
                        "  <soap:Body>\r\n"+
                        "    <Search xmlns=\"http://www.evvalix.com/NiP\">\r\n"+
                        "      <Info>\r\n"+
                        "        <SessionId>" + _sSessionId + "</SessionId><Count>" + _counter + "</Count><Type>" + type + "</Type><Directive>" + directive + "</Directive><Offset>" + offset + "</Offset><Limit>" + limit + "</Limit></Info>\r\n" +
                        "    </Search>\r\n" +
                        "  </soap:Body>\r\n" +
                        "</soap:Envelope>";

            var reply = InvokeMessage(verbose);
            Utility.VerifySuccess(reply);
            var resultCounter = Utility.NaiveParseXmlTag(reply, "ResultCounter", false);
            Console.WriteLine("Found " + resultCounter + " results");
            // Returns the ResultCounter element followed by the "<type>List" content, the shape
            // ParseSearchListResponse expects.
            return "<ResultCounter>" + resultCounter + "</ResultCounter>" + Utility.NaiveParseXmlTag(reply, type + "List", true);
        }

        /// <summary>
        /// Get callback data, The service will not finish the task until all callback data has been evaluated (put in a List)
        /// and the callbacklist (a list that contains the items for callback) will be empty.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String GetData(String type, String id, bool verbose = false)
        {
            // Raises the counter before the message so Count and the IV match.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                        "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "  <soap:Body>\r\n" +
                        "    <GetData xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                        "      <Info>\r\n" +
                        "        <Count>" + _counter + "</Count>\r\n" +
                        "        <SessionId>" + _sSessionId + "</SessionId>\r\n" +
                        "        <Type>" + type + "</Type>\r\n" +
                        "        <Id>" + id + "</Id>\r\n" +
                        "      </Info>\r\n" +
                        "    </GetData>\r\n" +
                        "  </soap:Body>\r\n" +
                        "</soap:Envelope>";
            var reply = InvokeMessage(verbose);
            String value;
            try
            {
                Utility.VerifySuccess(reply);
            }
            catch (Exception e)
            {
                // A failed reply gives an empty string instead of an exception.
                return "";
            }
            value = Utility.NaiveParseXmlTag(reply, "Value", false);
            return value;
        }

        /// <summary>
        /// Get a list from the API
        /// </summary>
        /// <param name="listType"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String GetList(String listType, bool verbose = false)
        {
            Console.WriteLine("Getting list of type: " + listType + "....");
            // Raises the counter before the message so Count and the IV match.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "            <soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "              <soap:Body>\r\n" +
                        "                <GetList xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                        "                  <Info>\r\n" +
                        "                    <Count>" + _counter + "</Count>\r\n" +
                        "                    <SessionId>" + _sSessionId + "</SessionId>\r\n" +
                        "                    <Type>" + listType + "</Type>\r\n" +
                        "                  </Info>\r\n" +
                        "                </GetList>\r\n" +
                        "              </soap:Body>\r\n" +
                        "            </soap:Envelope>";

            var reply = InvokeMessage(verbose);
            Utility.VerifySuccess(reply);
            return Utility.NaiveParseXmlTag(reply, listType, true);
        }

        /// <summary>
        /// Get an object from the API
        /// </summary>
        /// <param name="type"></param>
        /// <param name="id"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String GetObject(String type, String id, bool verbose = false)
        {
            // Raises the counter before the message so Count and the IV match.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <GetObject xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "<Info>\r\n" +
                        "        <Count>"+ _counter + "</Count>\r\n" +
                        "        <SessionId>"+ _sSessionId + "</SessionId>\r\n" +
                       "<Type>" + type + "</Type>\r\n" +
                           "            <Id>"+id+"</Id>\r\n" +
                       "</Info>\r\n" +
                       "</GetObject>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";

            var reply = InvokeMessage(verbose);
            if (verbose)
            {
                Console.WriteLine(reply);
            }
            String value;
            try
            {
                Utility.VerifySuccess(reply);
            }
            catch (Exception e)
            {
                // A failed reply gives an empty string instead of an exception.
                return "";
            }
            value = Utility.NaiveParseXmlTag(reply, type, true);
            return value;
        }

        /// <summary>
        /// Return a tasks data
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String GetTask(String taskId, bool verbose = false)
        {
            // Sends a GetData request that carries only the task Id and no Type, and returns the
            // whole reply, not just the task.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "  <soap:Body>\r\n" +
                        "    <GetData xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                        "      <Info>\r\n" +
                        "        <Count>" + _counter + "</Count>\r\n" +
                        "        <SessionId>" + _sSessionId + "</SessionId>\r\n" +
                        "        <Id>" + taskId + "</Id>\r\n" +
                        "      </Info>\r\n" +
                        "    </GetData>\r\n" +
                        "  </soap:Body>\r\n" +
                        "</soap:Envelope>";
            var reply = InvokeMessage(verbose);
            Utility.VerifySuccess(reply);
            return reply;
        }

        /// <summary>
        /// Logout of the api
        /// </summary>
        /// <param name="verbose"></param>
        public void Logout(bool verbose = false)
        {
            // The counter is raised although Logout sends no Count; the Logout contract is
            // excluded from encryption.
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <Logout xmlns=\"http://www.evvalix.com/NiP\">" +
                       "<Info>" +
                       "<SessionId>" + _sSessionId + "</SessionId>" +
                       "</Info>" +
                       "</Logout>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";

            var reply = InvokeMessage(verbose);
            if (verbose)
            {
                Console.WriteLine(reply);
            }
            // Clearing the session id means later commands send an empty SessionId until a new
            // login.
            _sSessionId = null;
        }

        /// <summary>
        /// switches to the organization with the ID corresponding to the parameter id.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public bool SwitchOrganization(String orgId, bool verbose = false)
        {
            SetCounter(_counter + 1);
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                "  <soap:Body>\r\n" +
                "    <SwitchOrganization xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                "      <Info>\r\n" +
                "        <SessionId>" + _sSessionId + "</SessionId><Count>" + _counter + "</Count><Id>" + orgId + "</Id></Info></SwitchOrganization></soap:Body></soap:Envelope>";

            var reply = InvokeMessage(verbose);
            // Success is judged by the status text appearing anywhere in the reply; any other
            // reply throws ArgumentException.
            if (!reply.Contains("NPR_SUCCESS"))
            {
                throw new ArgumentException("Failed to switch to org with ID " + orgId);
            }
            Console.WriteLine("Switched org to org with ID: " + orgId + "....");
            return true;
        }

        /// <summary>
        /// Parse the reply from a search.
        /// Example responses of search task requests.
        /// List Reply: string containing multiple elements of LIST
        /// 
        ///     <ResultCounter>2</ResultCounter>
        ///     <UserList>
        ///         <UserListObj>
        ///             <WorkGroup>....</WorkGroup>
        ///             <Id>..</Id>
        ///             <Name>..</Name>
        ///         </UserListObj>
        ///         <UserListObj>
        ///             <WorkGroup>....</WorkGroup>
        ///             <Id>..</Id>
        ///             <Name>..</Name>
        ///         </UserListObj>
        /// 
        /// Object Reply: string containing 1 element of OBJECT
        /// 
        ///     <ResultCounter>1</ResultCounter>
        ///     <UserList>
        ///          <WorkGroup>....</WorkGroup>
        ///          <Id>..</Id>
        ///          <Name>..</Name>
        /// 
        /// </summary>
        /// <param name="listXML"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> ParseSearchListResponse(String listXML, String type)
        {
            var listResult = new List<Dictionary<string, string>>();
            // The input holds two sibling parts, ResultCounter and the list, so a root element is
            // added to make it loadable as one document.
            listXML = "<root>" + listXML + "</root>";

            // A reported count of "0" returns an empty list without parsing the XML.
            if (Utility.NaiveParseXmlTag(listXML, "ResultCounter", false) != "" && Utility.NaiveParseXmlTag(listXML, "ResultCounter", false) == "0")
            {
                return listResult;
            }
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(listXML);

            // This is a plain substring test on the XML text, so the tag name appearing anywhere,
            // even inside a value, passes it.
            if(listXML.IndexOf(type + "List") == -1)
            {
                throw new Exception("Missing tag " + type + "List");
            }
            var theXPath = ".//" + type + "List";

            // Example: type "User" gives ".//UserList/UserListObj" when several records are
            // present, otherwise ".//UserList", which treats the list element itself as the single
            // record.
            if (listXML.IndexOf(type + "ListObj") != -1)
            {
                theXPath += "/" + type + "ListObj";
            }
            var nodeList = xmldoc.SelectNodes(theXPath);

            foreach (XmlElement node in nodeList)
            {
                var elem = new Dictionary<string, string>();
                // Each child element becomes one entry keyed by element name; if a name repeats,
                // the last value wins.
                foreach (XmlElement child in node.ChildNodes)
                {
                    elem[child.Name] = child.InnerText;
                }
                listResult.Add(elem);
            }

            return listResult;
        }

        /// <summary>
        /// Get a list of inputfield nodes from a task XML
        /// </summary>
        /// <param name="taskXML"></param>
        /// <returns></returns>
        public List<Dictionary<string, string>> GetInputFieldsFromTask(String taskXML)
        {
            // Searches the whole task document, so input fields of every action are returned, not
            // only those of the action in state 1.
            var listResult = new List<Dictionary<string, string>>();
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(taskXML);

            if (taskXML.IndexOf("InputFieldList") == -1)
            {
                throw new Exception("Missing tag InputFieldList");
            }
            var theXPath = ".//InputFieldList";

            // If any InputFieldObj exists, only InputFieldObj nodes are read; otherwise the
            // InputFieldList elements themselves are the records.
            if (taskXML.IndexOf("InputFieldObj") != -1)
            {
                theXPath = ".//InputFieldObj";
            }
            var nodeList = xmldoc.SelectNodes(theXPath);

            foreach (XmlElement node in nodeList)
            {
                var elem = new Dictionary<string, string>();
                foreach (XmlElement child in node.ChildNodes)
                {
                    elem[child.Name] = child.InnerText;
                }
                listResult.Add(elem);
            }

            return listResult;
        }

        public void CancelAllMyTasks()
        {
            int total;
            List<Dictionary<string, string>> result;
            var taskListResult = new List<string>();
            // Each account type is passed as the search directive for Task, and the results are
            // combined.
            var accountTypeList = new List<string> { "USER", "TOKEN", "SERVER", "ENDENTITY", "ADMIN" };
            foreach (var type in accountTypeList)
            {
                // A search with limit 1 only serves to read ResultCounter, the total number of
                // matches for this type.
                total = int.Parse(Utility.NaiveParseXmlTag(Search("Task", type, "1", "0", false),"ResultCounter", false));

                // Pages through the matches in steps of 100. Example: a total of 250 searches at
                // offsets 0, 100 and 200.
                for (int i = 0; i < total; i = i + 100)
                {
                    result = ParseSearchListResponse(Search("Task", type, "100", i.ToString(), false),"Task");
                    Console.WriteLine("Adding users...");
                    foreach (var item in result)
                    {
                        taskListResult.Add(item["Id"]);
                    }
                }
            }
            // All Ids are gathered before the first CancelTask, so the paging above runs without
            // any cancellation in between; each CancelTask raises the counter.
            foreach (var id in taskListResult)
            {
                CancelTask(id);
            }
        }

        public void CancelAllTasksOnObjectWithId(String objectId, String objectType = "USER",
            bool verbose = false)
        {
            // Raises the counter before the message so Count and the IV match.
            SetCounter(_counter + 1);
            String message = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                        "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                        "  <soap:Body>\r\n" +
                        "    <GetObject xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                        "      <Info>\r\n" +
                        "        <SessionId>" + _sSessionId + "</SessionId>\r\n" +
                        "        <Type>" + objectType + "</Type>\r\n" +
                        "        <Id>" + objectId + "</Id>\r\n" +
                        "        <Count>" + _counter + "</Count>\r\n" +
                        "      </Info>\r\n" +
                        "    </GetObject>\r\n" +
                        "  </soap:Body>\r\n" +
                        "</soap:Envelope>";

            SetMessage(message);
            var reply = InvokeMessage(verbose);

            Utility.VerifySuccess(reply);
            // The object XML inside GetObjectResult is loaded as its own document to find the
            // tasks attached to the object.
            var xmlString = Utility.NaiveParseXmlTag(reply, "GetObjectResult", true);
            var xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlString);
            // Falls back to TaskList when the object has a single task that is not wrapped in
            // TaskListObj.
            var taskListResult = xmldoc.SelectNodes(".//TaskListObj");
            if (taskListResult.Count == 0)
            {
                taskListResult = xmldoc.SelectNodes(".//TaskList");
            }
            

            foreach (XmlNode item in taskListResult)
            {
                // Takes the first descendant Id element of each task entry.
                var taskId = item.SelectSingleNode(".//Id");
                if (taskId != null)
                {
                    Console.WriteLine("Irma banana");
                    Console.WriteLine(taskId.InnerText);
                    CancelTask(taskId.InnerText, verbose);
                   
                }
            }
        }
        #endregion

        #region calls and crypto

        /// <summary>
        /// Actually invoke the API
        /// </summary>
        /// <param name="verbose">How much info should be logged</param>
        /// <returns>The API reply</returns>
        public String InvokeMessage(bool verbose)
        {
            // The operation name taken from the message decides encryption and is sent as the
            // request's action name.
            var name = Utility.GetNodeName(_sMessage);
            var needsEncryption = UseEncryption(name);

            // Encryption has to happen before the send, and it replaces the Info block inside
            // _sMessage itself.
            if (needsEncryption)
            {
                EncryptMessage();
            }

            // These are settings on RequestClient as a type, not on this instance, so they are
            // shared by every Client and set again before each send.
            RequestClient.Url = _sUrl;
            RequestClient.DataToSend = _sMessage;
            RequestClient.Method = RequestClient.HttpVerbEnum.POST;
            RequestClient.ActionName = name;
            RequestClient.ContentType = "text/xml; charset=\"utf-8\"";
            // From here _sMessage holds the reply, not the request.
            _sMessage = RequestClient.InvokeClient();

            // Decryption reuses the key and IV set for this request, so the reply is read with the
            // same counter-based IV.
            if(needsEncryption)
            {
                DecryptMessage();
            }

            if(verbose)
            {
                Console.WriteLine(_sMessage);
            }

            return _sMessage;
        }

        /// <summary>
        /// Should API call be encrypted?
        /// </summary>
        /// <param name="contractName"></param>
        /// <returns></returns>
        private bool UseEncryption(String contractName)
        {
            if(_encryptionDisabled)
            {
                return false;
            }

            // Login and version calls, plus any message whose text contains APPLICATIONINFO in any
            // case, go unencrypted; such a word inside another message's values also turns
            // encryption off for it.
            if(contractName == "GetVersion" || contractName == "Login" || contractName == "Logout"
                || _sMessage.ToUpper().Contains("APPLICATIONINFO"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypt the API call info block
        /// </summary>
        private void EncryptMessage()
        {
            // If the message has no Info content, it is sent unchanged without deriving keys.
            var info = Utility.GetInfoTest(_sMessage);
            if(!String.IsNullOrEmpty(info))
            {
                // Derives again on every call so the IV follows the counter already raised by the
                // command.
                Derive();
                // Order is serialize, compress, encrypt; DecryptMessage undoes it as decrypt,
                // decompress, reformat.
                var bytes = Utility.ToBytes(Utility.FormatInfoBlob(info, _sBlobFormat));
                bytes = Utility.Compress(bytes, _sCompressionMode);
                bytes = Utility.AesEncryption(bytes, _key, _iv);
                // The new Info keeps SessionId and Count readable beside the blob, since the
                // server needs them to find the session and derive the same IV.
                var newSb = new StringBuilder();
                newSb.Append("<Info>");
                newSb.Append("<SessionId>");
                newSb.Append(_sSessionId);
                newSb.Append("</SessionId>");
                newSb.Append("<Blob>");
                newSb.Append(Utility.ToBase64String(bytes));
                newSb.Append("</Blob>");
                newSb.Append("<Count>");
                newSb.Append(_counter);
                newSb.Append("</Count>");
                newSb.Append("</Info>");

                // Singleline lets . match line breaks, and the greedy pattern replaces everything
                // from the first <Info> to the last </Info>.
                RegexOptions options = RegexOptions.Singleline;
                var regex = new System.Text.RegularExpressions.Regex("<Info>.*</Info>", options);
                _sMessage = regex.Replace(_sMessage, newSb.ToString());
            }
        }

        /// <summary>
        /// Decrypt the API reply info block
        /// </summary>
        private void DecryptMessage()
        {
            // Derives only when no key or IV exists yet; otherwise the values set by
            // EncryptMessage for this request are kept.
            if(_key == null || _iv == null)
            {
                Derive();
            }

            // Replies without the success status are returned as received, with no blob decoded.
            if(!_sMessage.Contains("NPR_SUCCESS"))
            {
                return;
            }
            var b64 = Utility.ParseXmlElem(_sMessage, "<Blob>");

            // Convert.FromBase64String throws FormatException if the Blob content is not valid
            // base64.
            var bytes = Convert.FromBase64String(b64);
            bytes = Utility.AesDecryption(bytes, _key, _iv);
            bytes = Utility.Decompress(bytes, _sCompressionMode);
            // Removes the Blob tags first, then replaces the base64 text with the rebuilt Info
            // content in the same place; every occurrence of that text is replaced.
            _sMessage = _sMessage.Replace("<Blob>", string.Empty);
            _sMessage = _sMessage.Replace("</Blob>", string.Empty);
            _sMessage = _sMessage.Replace(b64, Utility.ReformatInfoBlob(Utility.ToString(bytes), _sBlobFormat));
        }

        /// <summary>
        /// Login to the service with mutual authentication. Send stuff for symmetric key derivation
        /// </summary>
        /// <param name="verbose">How much info should be logged</param>
        /// <returns>The session id of the created session</returns>
        public String InvokeLogin(bool verbose)
        {
            // Client with login-purpose certificate
            var cltCert = CertificateStore.GetCertificate(_sCertHash);

            // Base64 encoded client certificate
            var certB64 = Utility.ToBase64String(cltCert.RawData);

            // The timestamp string is sent in the first message, and its bytes become the HMAC key
            // for both login proofs and later derivation.
            var dateTimeNow = DateTime.Now.ToUniversalTime();
            var cltDateTime = Utility.ToString(dateTimeNow);
            _dateTimeKey = Utility.ToBytes(cltDateTime);


            // Create the login message
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <Login xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "     <Info><SessionId></SessionId>\r\n" +
                       "      <Certificate>"+certB64+"</Certificate><DateTime>" + cltDateTime + "</DateTime></Info>" +
                        "</Login>" +
                        "</soap:Body>" +
                        "</soap:Envelope>";

            // The Login contract is never encrypted, so both round trips travel with readable Info
            // blocks.
            _sMessage = InvokeMessage(verbose);

            _sSessionId = Utility.ParseXmlElem(_sMessage, "<SessionId>");

            // Server certificate
            var srvCertB64 = Utility.ParseXmlElem(_sMessage, "<Certificate>");

            var srvCertByteArray = Convert.FromBase64String(srvCertB64);
            // The server certificate is taken from the reply and used below to encrypt the client
            // nonce for the server.
            var srvCert = new X509Certificate2(srvCertByteArray);

            var srvNonceB64 = Utility.ParseXmlElem(_sMessage, "<Value>");
            var srvNonceB64Bytearray = Convert.FromBase64String(srvNonceB64);
            var crypto = new Pkcs7();

            // The server nonce arrives as a PKCS#7 envelope addressed to the client certificate
            // and is opened with that certificate.
            _srvNonce = crypto.Decrypt(srvNonceB64Bytearray, new X509Certificate2Collection(cltCert));
            _cltNonce = Utility.GenerateNonce(32);

            var cltNonceEnc = crypto.Encrypt(_cltNonce, new X509Certificate2Collection(srvCert));
            var cltNonceEncB64 = System.Convert.ToBase64String(cltNonceEnc);

            // The session id is decoded from base64 for the HMAC input; a non-base64 id throws
            // FormatException here.
            var sessionIdBytes = Convert.FromBase64String(_sSessionId);
            var cltNonceandSessionId = _cltNonce.Concat(sessionIdBytes).ToArray();
            // Client proof: HMAC over client nonce || session id bytes, keyed with the timestamp
            // bytes.
            var hmac = Utility.GenerateHmac(_sHashAlg, cltNonceandSessionId, _dateTimeKey);

            var sig = crypto.SignData(hmac, cltCert, false);
            // The certificate is released right after signing; it is not used again in this
            // method.
            cltCert.Reset();

            if (sig == null)
            {
                throw new Exception("Signature is null.");
            }

            var sigB64 = Convert.ToBase64String(sig);

            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <Login xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "     <Info>\r\n" +
                       "       <SessionId>" + _sSessionId +
                       "</SessionId><Value>" + cltNonceEncB64 +
                       "</Value><Signature>" + sigB64 +
                       "</Signature></Info>" +
                       "</Login>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";

            _sMessage = InvokeMessage(verbose);

            sigB64 = Utility.ParseXmlElem(_sMessage, "<Signature>");
            sig = Convert.FromBase64String(sigB64);
            // VerifyData returns the signed content, which should be the server's HMAC proof.
            var hmac2 = crypto.VerifyData(sig, null);
            // The expected server proof is HMAC over server nonce || session id bytes under the
            // same timestamp key.
            cltNonceandSessionId = _srvNonce.Concat(sessionIdBytes).ToArray();
            hmac = Utility.GenerateHmac(_sHashAlg, cltNonceandSessionId, _dateTimeKey);

            var hmac2B64 = Convert.ToBase64String(hmac2);
            var hmacB64 = Convert.ToBase64String(hmac);

            // The two HMACs are compared as base64 strings; any difference aborts the login with
            // an exception.
            if (!hmac2B64.Equals(hmacB64))
            {
                throw new Exception("Signature could not be verified.");
            }

            return _sSessionId;
        }

        /// <summary>
        /// Login to the service with the help of an otp (one-time-password)
        /// </summary>
        /// <param name="otp"></param>
        /// <param name="username"></param>
        /// <param name="verbose"></param>
        /// <returns></returns>
        public String InvokeLoginOTP(string otp, string username, bool verbose)
        {
            // Same timestamp handling as the certificate login: the string is sent, and its bytes
            // become the HMAC key.
            var dateTimeNow = DateTime.Now.ToUniversalTime();
            var cltDateTime = Utility.ToString(dateTimeNow);
            _dateTimeKey = Utility.ToBytes(cltDateTime);

            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                       "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                       "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                       "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                       "   <soap:Body>\r\n" +
                       "     <Login xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                       "     <Info><SessionId></SessionId>\r\n" +
                       "      \u00A0<Reference>Engångskod</Reference><Role>self</Role><DateTime>" + cltDateTime + "</DateTime></Info>" +
                       "</Login>" +
                       "</soap:Body>" +
                       "</soap:Envelope>";

            _sMessage = InvokeMessage(verbose);


            // Server certificate
            var srvCertB64 = Utility.ParseXmlElem(_sMessage, "<Certificate>");
            var srvCertByteArray = Convert.FromBase64String(srvCertB64);
            // The server certificate from the first reply is used to encrypt both the password and
            // the client nonce.
            var srvCert = new X509Certificate2(srvCertByteArray);

            var crypto = new Pkcs7();
            // The password bytes are kept as _srvNonce, so key derivation depends on the password,
            // not on a value sent by the server.
            _srvNonce = System.Text.Encoding.UTF8.GetBytes(otp);
            var srvNonceEnc = crypto.Encrypt(_srvNonce, new X509Certificate2Collection(srvCert));
            var srvNonceEncB64 = Convert.ToBase64String(srvNonceEnc);

            _cltNonce = Utility.GenerateNonce(32);
            var cltNonceEnc = crypto.Encrypt(_cltNonce, new X509Certificate2Collection(srvCert));
            var cltNonceEncB64 = Convert.ToBase64String(cltNonceEnc);

            // The session id from the first reply is sent back in the second message.
            _sSessionId = Utility.ParseXmlElem(_sMessage, "<SessionId>");

            var sessionIdBytes = Convert.FromBase64String(_sSessionId);
            var cltNonceandSessionId = _cltNonce.Concat(sessionIdBytes).ToArray();
            var hmac = Utility.GenerateHmac(_sHashAlg, cltNonceandSessionId, _dateTimeKey);

            // The second message carries the encrypted password, the encrypted client nonce, the
            // same timestamp and the user name.
            _sMessage = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                   "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" \r\n" +
                   "   xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" \r\n" +
                   "   xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">\r\n" +
                   "   <soap:Body>\r\n" +
                   "     <Login xmlns=\"http://www.evvalix.com/NiP\">\r\n" +
                   "     <Info>\r\n" +
                   "       <SessionId>" + _sSessionId +
                   "</SessionId><Password>" + srvNonceEncB64 +
                   "</Password>" +
                    "<Value>" + cltNonceEncB64 +
                   "</Value>" +
                   "<Role>self</Role><DateTime>" + cltDateTime + "</DateTime>" +
                   "<UserInfo>" + username + "</UserInfo>" + // The username of the person to log in with the One-time password, For 2-stage login
                   "</Info>" +
                   "</Login>" +
                   "</soap:Body>" +
                   "</soap:Envelope>";

            _sMessage = InvokeMessage(verbose);

            // The session id from the second reply replaces the first one and is the one later
            // commands send.
            _sSessionId = Utility.ParseXmlElem(_sMessage, "<SessionId>");

            return _sSessionId;
        }

        #endregion
    }
}
