/*
 * Stand-in for the Chilkat mail library (not served on NuGet): Imap, MessageSet, Email, CkDateTime,
 * MailMan and OAuth2, with the members that src/ calls. Imap and MailMan hand the protocol work on to
 * MailKit. As src/ expects, a failed call throws nothing: it returns false or null and keeps the
 * reason in LastErrorText. UnlockComponent is a licence call: it refuses and makes no key. OAuth2
 * stands in for an authorization server (a sign-in service) and only reports that none is reachable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Proxy;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    /// <summary>
    /// The outcome of the last call, which every object of the library keeps.
    /// </summary>
    public abstract class CkObject
    {
        public bool LastMethodSuccess { get; protected set; }
        public string LastErrorText { get; protected set; } = "";

        /// <summary>
        /// The licence call: always refused, no key is made.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            return Fail("UnlockComponent: refused, this stand-in holds no licence.");
        }

        protected bool Fail(string error)
        {
            LastErrorText = error;
            return LastMethodSuccess = false;
        }

        protected T Run<T>(Func<T> call)
        {
            try
            {
                T result = call();
                LastErrorText = "";
                LastMethodSuccess = true;
                return result;
            }
            catch (Exception e)
            {
                Fail(e.Message);
                return default(T);
            }
        }

        protected bool Run(Action call)
        {
            return Run(() => { call(); return true; });
        }
    }

    /// <summary>
    /// An IMAP session on MailKit's ImapClient.
    /// </summary>
    public class Imap : CkObject
    {
        private ImapClient _client;
        private IMailFolder _folder;

        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool Ssl { get; set; }
        public bool StartTls { get; set; }
        /// <summary>
        /// When on, Connect makes Ssl and StartTls follow the port: implicit TLS on 993, plain text on 143.
        /// </summary>
        public bool AutoFix { get; set; } = true;
        /// <summary>
        /// When false, a fetched message is marked \Seen on the server.
        /// </summary>
        public bool PeekMode { get; set; }
        public int Port { get; set; } = 143;
        /// <summary>
        /// Seconds.
        /// </summary>
        public int ConnectTimeout { get; set; } = 30;
        /// <summary>
        /// Seconds.
        /// </summary>
        public int ReadTimeout { get; set; } = 30;
        public string HttpProxyAuthMethod { get; set; }
        public string HttpProxyDomain { get; set; }
        public string HttpProxyHostname { get; set; }
        public int HttpProxyPort { get; set; }
        public string HttpProxyUsername { get; set; }
        public string HttpProxyPassword { get; set; }
        /// <summary>
        /// "XOAUTH2" makes the password given to Login an OAuth2 access token.
        /// </summary>
        public string AuthMethod { get; set; }
        public string ConnectedToHost { get; private set; } = "";
        private IMailFolder Folder
        {
            get { return _folder ?? throw new InvalidOperationException("No mailbox is selected."); }
        }

        public bool Connect(string host)
        {
            Disconnect();
            if (AutoFix && (Port == 993 || Port == 143))
            {
                Ssl = Port == 993;
                StartTls = false;
            }
            _client = new ImapClient();
            // Like the library's default, the server's certificate is accepted as it is.
            _client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            return Run(() =>
            {
                if (!string.IsNullOrEmpty(HttpProxyHostname))
                {
                    _client.ProxyClient = string.IsNullOrEmpty(HttpProxyUsername) ? new HttpProxyClient(HttpProxyHostname, HttpProxyPort)
                        : new HttpProxyClient(HttpProxyHostname, HttpProxyPort, new NetworkCredential(HttpProxyUsername, HttpProxyPassword, HttpProxyDomain));
                }
                _client.Timeout = ConnectTimeout * 1000;
                _client.Connect(host, Port, Ssl ? SecureSocketOptions.SslOnConnect : StartTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                _client.Timeout = ReadTimeout * 1000;
                ConnectedToHost = host;
            });
        }

        public bool Login(string user, string password)
        {
            return Run(() =>
            {
                if (string.Equals(AuthMethod, "XOAUTH2", StringComparison.OrdinalIgnoreCase))
                    _client.Authenticate(new SaslMechanismOAuth2(user, password));
                else
                    _client.Authenticate(user, password);
            });
        }

        /// <summary>
        /// Opens the mailbox read-write.
        /// </summary>
        public bool SelectMailbox(string mailbox)
        {
            return Run(() =>
            {
                _folder = string.Equals(mailbox, "Inbox", StringComparison.OrdinalIgnoreCase) ? _client.Inbox : _client.GetFolder(mailbox);
                _folder.Open(FolderAccess.ReadWrite);
            });
        }

        /// <summary>
        /// Sends the criteria to the server as they are given and returns the UIDs found (src/ always
        /// asks for UIDs).
        /// </summary>
        public MessageSet Search(string criteria, bool bUid)
        {
            return Run(() => new MessageSet(((ImapFolder)Folder).Search(criteria).UniqueIds.Select(uid => (int)uid.Id)));
        }

        public Email FetchSingleHeader(int id, bool bUid)
        {
            return Run(() =>
            {
                var stream = new MemoryStream();
                Folder.GetHeaders(new UniqueId((uint)id)).WriteTo(stream);
                stream.Write(new byte[] { 13, 10 }, 0, 2);
                stream.Position = 0;
                return new Email(MimeMessage.Load(stream));
            });
        }

        public Email FetchSingle(int id, bool bUid)
        {
            return Run(() =>
            {
                var uid = new UniqueId((uint)id);
                var email = new Email(Folder.GetMessage(uid));
                if (!PeekMode)
                    Folder.AddFlags(uid, MessageFlags.Seen, true);
                return email;
            });
        }

        public bool Disconnect()
        {
            return Run(() =>
            {
                if (_client != null && _client.IsConnected)
                    _client.Disconnect(true);
                _folder = null;
            });
        }
    }

    public class MessageSet
    {
        private readonly List<int> _ids;

        internal MessageSet(IEnumerable<int> ids)
        {
            _ids = ids.ToList();
        }

        public int Count
        {
            get { return _ids.Count; }
        }

        public int GetId(int index)
        {
            return _ids[index];
        }
    }

    /// <summary>
    /// A fetched message (or only its header); MqEMail reads it through Message.
    /// </summary>
    public class Email
    {
        internal Email(MimeMessage message)
        {
            Message = message;
        }

        internal MimeMessage Message { get; }

        public bool LastMethodSuccess { get; private set; }

        /// <summary>
        /// The Date header's time in UTC.
        /// </summary>
        public DateTime EmailDate
        {
            get { return Message.Date.UtcDateTime; }
        }

        /// <summary>
        /// The Date header's time; fails when the message has no Date header.
        /// </summary>
        public CkDateTime GetDt()
        {
            LastMethodSuccess = Message.Headers.Contains(HeaderId.Date);
            return LastMethodSuccess ? new CkDateTime(Message.Date) : null;
        }
    }

    public class CkDateTime
    {
        private readonly DateTimeOffset _value;

        internal CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _value.LocalDateTime : _value.UtcDateTime;
        }
    }

    /// <summary>
    /// A POP3 mailbox on MailKit's Pop3Client; one connection serves a whole pass.
    /// </summary>
    public class MailMan : CkObject
    {
        private Pop3Client _client;
        private IList<string> _uidls;

        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        /// <summary>
        /// Implicit TLS.
        /// </summary>
        public bool PopSsl { get; set; }

        /// <summary>
        /// The UIDLs of the mailbox's messages in mailbox order; null when the mailbox can't be read.
        /// </summary>
        public List<string> GetUidls()
        {
            return Run(() => Pop().ToList());
        }

        /// <summary>
        /// The message with this UIDL; null when there is none.
        /// </summary>
        public Email FetchEmail(string uidl)
        {
            return Run(() =>
            {
                int index = Pop().IndexOf(uidl);
                if (index < 0)
                    throw new InvalidOperationException("No message has the UIDL " + uidl + ".");
                return new Email(_client.GetMessage(index));
            });
        }

        /// <summary>
        /// Connects and logs in once for the pass; gives the UIDLs, which stay as they are while the
        /// connection lasts.
        /// </summary>
        private IList<string> Pop()
        {
            if (_client == null || !_client.IsAuthenticated)
            {
                _client?.Dispose();
                _client = new Pop3Client();
                _client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                _client.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                _client.Authenticate(PopUsername, PopPassword);
                _uidls = _client.GetMessageUids();
            }
            return _uidls;
        }
    }

    /// <summary>
    /// Plain stand-in for an OAuth2 authorization flow: no authorization server is reachable, so the
    /// flow fails at once.
    /// </summary>
    public class OAuth2 : CkObject
    {
        /// <summary>
        /// 5 is a failed flow.
        /// </summary>
        public int AuthFlowState { get; private set; }

        public string StartAuth()
        {
            AuthFlowState = 5;
            Fail("StartAuth: no authorization server is reachable from this stand-in.");
            return "";
        }

        public void SleepMs(int milliseconds)
        {
            System.Threading.Thread.Sleep(milliseconds);
        }
    }
}
