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
    /// sessions, one-time passwords, tasks and callback data live in memory.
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
        private readonly XElement _tasks = new XElement("Tasks");
        private readonly Dictionary<String, String> _callbacks = new Dictionary<String, String>();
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
            if (format == "JSON")
            {
                ToJsonForm(result);
            }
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

        /// <summary>
        /// In JSON mode a list goes as one XList element per item, which FormatInfoBlob turns into a JSON array
        /// </summary>
        private static void ToJsonForm(XElement info)
        {
            foreach (var list in info.Descendants().Where(element => element.Name.LocalName.EndsWith("List")).Reverse().ToList())
            {
                list.ReplaceWith(list.Elements().Select(item => new XElement(list.Name, item.Nodes())));
            }
        }

        /// <summary>
        /// The items of a list in either form: XList/XObj, or one XList element per item
        /// </summary>
        private static IEnumerable<XElement> Items(XElement parent, String list, String obj)
        {
            return parent.Elements(list).SelectMany(element => element.Element(obj) != null ? element.Elements(obj) : new[] { element });
        }

        private static String Pairs(XElement action, String list, String obj, String label)
        {
            return String.Concat(Items(action, list, obj).Where(item => !((String)item.Element("Id")).Contains("Password"))
                .Select(item => "|" + label + ":" + (String)item.Element("Id") + "=" + (String)item.Element("Value")));
        }

        /// <summary>
        /// The text the client signs for an action (Client.AddSignatureToTask)
        /// </summary>
        private static String SignedText(XElement task, XElement action, int index)
        {
            var text = "user=" + (String)action.Element("UserId") + "|task=" + (String)task.Element("Id") + "|index=" + index +
                       "|action=" + (String)action.Element("Type").Element("Name") +
                       Pairs(action, "InputFieldList", "InputFieldObj", "value") + Pairs(action, "ParameterList", "ParameterObj", "hidden");
            var confirmation = action.Element("Info")?.Element("confirmation");
            if (confirmation?.Element("id") != null && confirmation.Element("value") != null)
            {
                text += "|confirm:" + (String)confirmation.Element("id") + "=" + (String)confirmation.Element("value");
            }
            return text;
        }

        private static bool Open(XElement task)
        {
            return (String)task.Element("State") == "Open";
        }

        private static XElement TaskList(IEnumerable<XElement> tasks)
        {
            var items = tasks.Select(task => new XElement("TaskListObj", task.Element("Id"), task.Element("TypeId"), task.Element("ObjectType"), task.Element("ObjectId"))).ToList();
            return items.Count > 0 ? new XElement("TaskList", items) : null;
        }

        private static XElement Find(XElement list, String id, String what)
        {
            return list.Elements().FirstOrDefault(item => (String)item.Element("Id") == id) ?? throw new Exception("unknown " + what + " " + id);
        }

        private XElement Operate(String op, Session session, XElement info)
        {
            var id = (String)info.Element("Id");
            var type = (String)info.Element("Type");
            switch (op)
            {
                case "CreateTask":
                {
                    var taskType = Find(_data.Element("TaskTypeList"), (String)info.Element("TypeId"), "task type");
                    var task = new XElement("Task", new XElement("Id", _tasks.Elements().Count() + 1), new XElement("TypeId", (String)taskType.Element("Id")),
                        taskType.Element("ObjectType"), new XElement("ObjectId", (String)info.Element("ObjectId")), new XElement("State", "Open"), taskType.Element("ActionList"));
                    foreach (var action in task.Descendants("ActionObj"))
                    {
                        action.SetElementValue("UserId", session.User.Id);
                    }
                    task.Descendants("ActionObj").First().Element("State").SetElementValue("Id", 1);
                    _tasks.Add(task);
                    return new XElement("Info", task);
                }
                case "ExecuteTask":
                {
                    var sent = info.Element("Task") ?? throw new Exception("no task given");
                    var task = Find(_tasks, (String)sent.Element("Id"), "task");
                    if (!Open(task))
                    {
                        throw new Exception("task " + (String)task.Element("Id") + " is " + (String)task.Element("State"));
                    }
                    var actions = task.Descendants("ActionObj").ToList();
                    var index = actions.FindIndex(action => (String)action.Element("State").Element("Id") == "1");
                    var sentAction = Items(sent, "ActionList", "ActionObj").ElementAtOrDefault(index) ?? throw new Exception("action " + index + " not given");
                    var requireSignature = (String)actions[index].Element("RequireSignature");
                    if (requireSignature == null || requireSignature.ToLower() == "true")
                    {
                        var signed = _pkcs7.VerifyData(Convert.FromBase64String((String)sentAction.Element("Signature") ?? ""), session.User.Certificate);
                        if (signed == null || Utility.ToString(signed) != SignedText(sent, sentAction, index))
                        {
                            throw new Exception("dialog signature not verified");
                        }
                    }
                    foreach (var field in actions[index].Descendants("InputFieldObj"))
                    {
                        var value = Items(sentAction, "InputFieldList", "InputFieldObj").FirstOrDefault(item => (String)item.Element("Id") == (String)field.Element("Id"))?.Element("Value");
                        field.SetElementValue("Value", (String)value ?? "");
                    }
                    actions[index].Element("State").SetElementValue("Id", 2);
                    if (index + 1 < actions.Count)
                    {
                        actions[index + 1].Element("State").SetElementValue("Id", 1);
                    }
                    else
                    {
                        task.SetElementValue("State", "Finished");
                        _callbacks["Task/" + (String)task.Element("Id")] = String.Join("|", task.Descendants("InputFieldObj").Select(field => (String)field.Element("Id") + "=" + (String)field.Element("Value")));
                    }
                    return new XElement("Info", task);
                }
                case "CancelTask":
                    Find(_tasks, id, "task").SetElementValue("State", "Cancelled");
                    return new XElement("Info");
                case "Search":
                {
                    if (type != "Task")
                    {
                        throw new Exception("cannot search " + type);
                    }
                    var open = _tasks.Elements().Where(task => Open(task) && (String)task.Element("ObjectType") == (String)info.Element("Directive")).ToList();
                    var page = open.Skip(int.Parse((String)info.Element("Offset"))).Take(int.Parse((String)info.Element("Limit")));
                    return new XElement("Info", new XElement("ResultCounter", open.Count), TaskList(page));
                }
                case "GetData":
                {
                    if (String.IsNullOrEmpty(type))
                    {
                        return new XElement("Info", Find(_tasks, id, "task"));
                    }
                    if (!_callbacks.Remove(type + "/" + id, out var value))
                    {
                        throw new Exception("no callback data for " + type + " " + id);
                    }
                    return new XElement("Info", new XElement("Type", type), new XElement("Id", id), new XElement("Value", value));
                }
                case "GetObject":
                {
                    if (type == "Task")
                    {
                        return new XElement("Info", Find(_tasks, id, "task"));
                    }
                    var named = _tasks.Elements().Where(task => (String)task.Element("ObjectType") == type && (String)task.Element("ObjectId") == id).ToList();
                    if (named.Count == 0)
                    {
                        throw new Exception("unknown " + type + " " + id);
                    }
                    return new XElement("Info", new XElement(type, new XElement("Id", id), TaskList(named.Where(Open))));
                }
                case "GetList":
                    return new XElement("Info", _data.Element(type ?? "") ?? throw new Exception("unknown list " + type));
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
