// Stand-in for the EvvaLix NiP server, which can't be had: answers the NiP client's SOAP calls over HTTP as
// ../shared/nip-protocol.md describes, with the client's own Utility and Pkcs7, for tests and tries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using EvvaLix.NiP.Client;

namespace EvvaLix.NiP.Stub
{
    /// <summary>
    /// Stand-in for the EvvaLix NiP server. Its users, organizations and task types come from data.xml;
    /// sessions and one-time passwords live in memory.
    /// </summary>
    public class NiPServer : IDisposable
    {
        public const String DefaultMode = "AES|256|CBC|SHA256-HMAC|GZ|JSON";
        public const String Version = "NiP server stand-in 1.0";

        private static readonly Dictionary<String, String> HmacOids = new Dictionary<String, String>
        {
            { "SHA1-HMAC", "1.3.14.3.2.26" },
            { "SHA256-HMAC", "2.16.840.1.101.3.4.2.1" },
            { "SHA384-HMAC", "2.16.840.1.101.3.4.2.2" },
            { "SHA512HMAC", "2.16.840.1.101.3.4.2.3" }
        };

        private class User
        {
            public String Id;
            public String Name;
            public X509Certificate2 Certificate;
            public String Password;
        }

        private class Session
        {
            public User User;
            public bool LoggedIn;
            public String OrganizationId;
            public byte[] DateTimeKey;
            public byte[] ClientNonce;
            public byte[] ServerNonce;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly Pkcs7 _pkcs7 = new Pkcs7();
        private readonly XElement _data = XElement.Load(Path.Combine(AppContext.BaseDirectory, "data.xml"));
        private readonly X509Certificate2 _certificate = MakeCertificate("NiP server stand-in");
        private readonly List<User> _users = new List<User>();
        private readonly Dictionary<String, Session> _sessions = new Dictionary<String, Session>();
        private readonly String[] _mode;

        public String Url { get; }
        public String Mode { get; }

        /// <summary>
        /// Issues each user of the data a certificate into the current user's My store and a one-time password,
        /// prints both, and starts to listen on http://localhost:port/.
        /// </summary>
        /// <param name="port">The port to listen on</param>
        /// <param name="mode">The security mode, ALG|KEYBITS|MODE|HMAC|COMPRESSION|FORMAT</param>
        public NiPServer(int port, String mode)
        {
            Mode = mode;
            _mode = mode.Split('|');
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var item in _data.Element("UserList").Elements())
                {
                    var user = new User { Id = (String)item.Element("Id"), Name = (String)item.Element("Name") };
                    user.Certificate = MakeCertificate(user.Name);
                    store.Add(user.Certificate);
                    _users.Add(user);
                    Console.WriteLine("User " + user.Name + ": certificate hash " + user.Certificate.Thumbprint);
                    NewPassword(user);
                }
            }
            Url = "http://localhost:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The hash of the certificate issued to a user, as CertificateStore.GetCertificate takes it
        /// </summary>
        public String Hash(String userName)
        {
            return FindUser(userName).Certificate.Thumbprint;
        }

        /// <summary>
        /// The user's current one-time password
        /// </summary>
        public String Password(String userName)
        {
            return FindUser(userName).Password;
        }

        /// <summary>
        /// Stops listening and takes the issued certificates out of the store
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                _users.ForEach(user => store.Remove(user.Certificate));
            }
        }

        private static X509Certificate2 MakeCertificate(String name)
        {
            var request = new CertificateRequest("CN=" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }

        private User FindUser(String name)
        {
            return _users.FirstOrDefault(user => user.Name == name) ?? throw new Exception("unknown user " + name);
        }

        private void NewPassword(User user)
        {
            user.Password = RandomNumberGenerator.GetInt32(100000000).ToString("D8");
            Console.WriteLine("User " + user.Name + ": one-time password " + user.Password);
        }

        private String Part(int index, String otherwise)
        {
            return _mode.Length > index && _mode[index] != "" ? _mode[index] : otherwise;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                String body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var op = "Unknown";
                String reply;
                try
                {
                    op = Utility.GetNodeName(body);
                    reply = Answer(op, body);
                }
                catch (Exception e)
                {
                    reply = Envelope(op, "NPR_ERROR " + e.Message, "");
                }
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static String Envelope(String op, String status, String info)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                   "<" + op + "Response xmlns=\"http://www.evvalix.com/NiP\"><" + op + "Result><Status>" + SecurityElement.Escape(status) + "</Status>" +
                   info + "</" + op + "Result></" + op + "Response></soap:Body></soap:Envelope>";
        }

        private static String Success(String op, XElement info)
        {
            return Envelope(op, "NPR_SUCCESS", info.ToString(SaveOptions.DisableFormatting));
        }

        private String Answer(String op, String body)
        {
            if (op == "GetVersion")
            {
                return Success(op, new XElement("Info", new XElement("Version", Version)));
            }
            var info = XElement.Parse(Utility.GetInfoTest(body));
            if (op == "Login")
            {
                return Success(op, Login(info));
            }
            if (op == "GetObject" && (String)info.Element("Type") == "APPLICATIONINFO")
            {
                return Success(op, new XElement("Info", new XElement("SecurityMode", Mode)));
            }
            var sessionId = (String)info.Element("SessionId") ?? "";
            if (!_sessions.TryGetValue(sessionId, out var session) || !session.LoggedIn)
            {
                throw new Exception("unknown session");
            }
            if (op == "Logout")
            {
                _sessions.Remove(sessionId);
                return Success(op, new XElement("Info"));
            }
            var blob = info.Element("Blob");
            if (blob == null)
            {
                return Success(op, Operate(op, session, info));
            }

            var keyBytes = int.Parse(_mode[1]) / 8;
            var key = Derive(session, "key", 1, keyBytes);
            var iv = Derive(session, "iv", int.Parse((String)info.Element("Count")), keyBytes / 2);
            var compression = Part(4, "NONE");
            var format = Part(5, "JSON");
            var request = Utility.Decompress(Utility.AesDecryption(Convert.FromBase64String(blob.Value), key, iv), compression);
            var result = Operate(op, session, XElement.Parse(Utility.ReformatInfoBlob(Utility.ToString(request), format)));
            var reply = Encoding.UTF8.GetBytes(Utility.FormatInfoBlob(result.ToString(SaveOptions.DisableFormatting), format));
            return Envelope(op, "NPR_SUCCESS", "<Blob>" + Utility.ToBase64String(Utility.AesEncryption(Utility.Compress(reply, compression), key, iv)) + "</Blob>");
        }

        private byte[] Hmac(Session session, params byte[][] parts)
        {
            return Utility.GenerateHmac(HmacOids.GetValueOrDefault(_mode[3]), parts.SelectMany(part => part).ToArray(), session.DateTimeKey);
        }

        private byte[] Derive(Session session, String label, int start, int size)
        {
            var derived = new List<byte>();
            for (var i = start; derived.Count < size; i++)
            {
                derived.AddRange(Hmac(session, session.ServerNonce, session.ClientNonce, Utility.ToBytes(label), Utility.ToBytes(i.ToString())));
            }
            return derived.Take(size).ToArray();
        }

        private byte[] Decrypt(String base64)
        {
            return _pkcs7.Decrypt(Convert.FromBase64String(base64 ?? ""), new X509Certificate2Collection(_certificate)) ?? throw new Exception("cannot decrypt");
        }

        private XElement Login(XElement info)
        {
            var sessionId = (String)info.Element("SessionId");
            if (String.IsNullOrEmpty(sessionId))
            {
                var session = new Session
                {
                    DateTimeKey = Utility.ToBytes((String)info.Element("DateTime")),
                    OrganizationId = (String)_data.Element("OrganizationList").Elements().First().Element("Id")
                };
                sessionId = Utility.ToBase64String(Utility.GenerateNonce(16));
                var reply = new XElement("Info", new XElement("SessionId", sessionId), new XElement("Certificate", Utility.ToBase64String(_certificate.RawData)));
                var certificate = (String)info.Element("Certificate");
                if (certificate != null)
                {
                    session.User = _users.FirstOrDefault(user => Utility.ToBase64String(user.Certificate.RawData) == certificate) ?? throw new Exception("certificate not issued by this server");
                    session.ServerNonce = Utility.GenerateNonce(32);
                    reply.Add(new XElement("Value", Utility.ToBase64String(_pkcs7.Encrypt(session.ServerNonce, new X509Certificate2Collection(session.User.Certificate)))));
                }
                _sessions[sessionId] = session;
                return reply;
            }

            var pending = _sessions.GetValueOrDefault(sessionId) ?? throw new Exception("unknown session");
            var sessionIdBytes = Convert.FromBase64String(sessionId);
            pending.ClientNonce = Decrypt((String)info.Element("Value"));
            if (info.Element("Password") != null)
            {
                var user = FindUser((String)info.Element("UserInfo"));
                var password = Utility.ToString(Decrypt((String)info.Element("Password")));
                if (password != user.Password)
                {
                    throw new Exception("wrong or used one-time password");
                }
                NewPassword(user);
                pending.User = user;
                pending.ServerNonce = Encoding.UTF8.GetBytes(password);
                pending.LoggedIn = true;
                return new XElement("Info", new XElement("SessionId", sessionId));
            }

            var signer = pending.User ?? throw new Exception("no certificate was given");
            var signed = _pkcs7.VerifyData(Convert.FromBase64String((String)info.Element("Signature") ?? ""), signer.Certificate);
            if (signed == null || !signed.SequenceEqual(Hmac(pending, pending.ClientNonce, sessionIdBytes)))
            {
                throw new Exception("client signature not verified");
            }
            pending.LoggedIn = true;
            var signature = _pkcs7.SignData(Hmac(pending, pending.ServerNonce, sessionIdBytes), _certificate, false);
            return new XElement("Info", new XElement("Signature", Utility.ToBase64String(signature)));
        }

        private static XElement Find(XElement list, String id, String what)
        {
            return list.Elements().FirstOrDefault(item => (String)item.Element("Id") == id) ?? throw new Exception("unknown " + what + " " + id);
        }

        private XElement Operate(String op, Session session, XElement info)
        {
            var id = (String)info.Element("Id");
            switch (op)
            {
                case "GetLoginStatus":
                    return new XElement("Info", new XElement("UserId", session.User.Id), new XElement("OrganizationId", session.OrganizationId));
                case "SwitchOrganization":
                    Find(_data.Element("OrganizationList"), id, "organization");
                    session.OrganizationId = id;
                    return new XElement("Info");
                default:
                    throw new Exception("unknown operation " + op);
            }
        }
    }
}
