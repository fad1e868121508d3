// Stand-in for the mail library's mail-server clients (Beryl.Mail.Clients): the IMAP client hands on
// to MailKit; the Microsoft 365 (Graph) and Exchange (EWS) clients keep their mailbox on this machine
// (see the Graph and ExchangeWebServices sections below).
using System;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using Beryl.Mail.MailApi;

namespace Beryl.Mail.Clients
{
    public enum SecurityOptions { None, Auto, SslOnConnect, StartTls }

    /// <summary>An OAuth2 access token, handed to the server as it is.</summary>
    public class StaticTokenProvider
    {
        public StaticTokenProvider(string token) { Token = token; }

        internal string Token { get; }
    }

    /// <summary>
    /// The mailbox store of the Graph and EWS stand-ins: a folder tree under the folder that the
    /// BERYL_MAILBOX_ROOT environment setting names (a folder under the temp folder when unset),
    /// a folder per mailbox user, a folder per mailbox folder and one .eml per message.
    /// </summary>
    public abstract class LocalMailbox : IDisposable
    {
        private string _mailboxPath;

        /// <summary>Throws AuthenticationException when the credentials are refused.</summary>
        protected abstract void SignIn();

        /// <summary>Signs in and opens the named user's mailbox, making it on first use.</summary>
        public void OpenMailbox(string user)
        {
            SignIn();
            if (string.IsNullOrWhiteSpace(user)) throw new ArgumentException("No mailbox user given.");
            string root = Environment.GetEnvironmentVariable("BERYL_MAILBOX_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "beryl-mailboxes");
            _mailboxPath = Directory.CreateDirectory(Path.Combine(root, user.Trim())).FullName;
        }

        /// <summary>Finds or makes a folder under parentFolder (the mailbox's top when null) and gives its path.</summary>
        public string CreateFolder(string name, string parentFolder)
        {
            string path = parentFolder == null ? name : parentFolder + "/" + name;
            Directory.CreateDirectory(FullPath(path));
            return path;
        }

        public void AppendMessage(OutlookMessage message, string folderName)
        {
            using (var mail = message.ToMailMessage())
                mail.ToMime().WriteTo(Path.Combine(FullPath(folderName), Guid.NewGuid().ToString("N") + ".eml"));
        }

        private string FullPath(string folder)
        {
            if (_mailboxPath == null) throw new InvalidOperationException("No mailbox is open.");
            return Path.Combine(new[] { _mailboxPath }.Concat(folder.Split('/')).ToArray());
        }

        public void Dispose() { }

        protected static void Require(string what, params string[] values)
        {
            if (values.Any(string.IsNullOrWhiteSpace)) throw new AuthenticationException("Sign-in refused: " + what + " required.");
        }
    }
}

namespace Beryl.Mail.Clients.Imap
{
    using Beryl.Mail.Clients;
    using MailKit;
    using MailKit.Security;

    /// <summary>An IMAP session on MailKit; it connects and signs in on first use.</summary>
    public class ImapClient : IDisposable
    {
        private readonly MailKit.Net.Imap.ImapClient _client = new MailKit.Net.Imap.ImapClient();
        private readonly string _host;
        private readonly int _port;
        private SecurityOptions _security;
        private string _username, _password;
        private StaticTokenProvider _tokenProvider;

        public ImapClient(string host, int port) { _host = host; _port = port; }

        public SecurityOptions SecurityOptions { set => _security = value; }
        public string Username { set => _username = value; }
        public string Password { set => _password = value; }
        /// <summary>When set, sign-in is OAuth2 (XOAUTH2) with its token instead of the password.</summary>
        public StaticTokenProvider TokenProvider { set => _tokenProvider = value; }

        private MailKit.Net.Imap.ImapClient Session
        {
            get
            {
                if (!_client.IsConnected)
                    _client.Connect(_host, _port, _security switch
                    {
                        SecurityOptions.None => SecureSocketOptions.None,
                        SecurityOptions.SslOnConnect => SecureSocketOptions.SslOnConnect,
                        SecurityOptions.StartTls => SecureSocketOptions.StartTls,
                        _ => SecureSocketOptions.Auto
                    });
                if (!_client.IsAuthenticated)
                {
                    if (_tokenProvider != null) _client.Authenticate(new SaslMechanismOAuth2(_username, _tokenProvider.Token));
                    else _client.Authenticate(_username, _password);
                }
                return _client;
            }
        }

        private IMailFolder Folder(string folderName)
            => string.Equals(folderName, "INBOX", StringComparison.OrdinalIgnoreCase) ? Session.Inbox : Session.GetFolder(folderName);

        public void SelectFolder(string folderName) => Folder(folderName).Open(FolderAccess.ReadOnly);

        /// <summary>Finds or makes a folder under parentFolder (the personal namespace's top when null) and gives its full name.</summary>
        public string CreateFolder(string name, string parentFolder)
        {
            var parent = parentFolder == null ? Session.GetFolder(Session.PersonalNamespaces[0]) : Folder(parentFolder);
            return (parent.GetSubfolders().FirstOrDefault(f => f.Name == name) ?? parent.Create(name, true)).FullName;
        }

        public void AppendMessage(OutlookMessage message, string folderName)
        {
            using (var mail = message.ToMailMessage())
                Folder(folderName).Append(mail.ToMime());
        }

        public void Dispose()
        {
            if (_client.IsConnected) _client.Disconnect(true);
            _client.Dispose();
        }
    }
}

// Stand-in for the Microsoft Graph mail client (Microsoft 365 sign-in and mailbox): sign-in takes the
// tenant, client id and client secret, or an access token, and refuses any blank one; the mailbox is
// the local folder tree of LocalMailbox.
namespace Beryl.Mail.Clients.Graph
{
    using Beryl.Mail.Clients;

    public class GraphClient : LocalMailbox
    {
        private readonly string _tenantId, _clientId, _clientSecret;

        public GraphClient(string tenantId, string clientId, string clientSecret)
        {
            _tenantId = tenantId; _clientId = clientId; _clientSecret = clientSecret;
        }

        /// <summary>When set, its access token signs in instead of the client secret.</summary>
        public StaticTokenProvider TokenProvider { private get; set; }

        protected override void SignIn()
        {
            if (TokenProvider != null) Require("an access token is", TokenProvider.Token);
            else Require("tenant, client id and client secret are", _tenantId, _clientId, _clientSecret);
        }
    }
}

// Stand-in for the Exchange Web Services client (an Exchange server): sign-in takes the server URL,
// user and password (the domain goes with them when given) and refuses any blank one; the mailbox is
// the local folder tree of LocalMailbox, shared by every server URL.
namespace Beryl.Mail.Clients.ExchangeWebServices
{
    using Beryl.Mail.Clients;

    public class EwsClient : LocalMailbox
    {
        private readonly string _serverUrl, _user, _password;

        public EwsClient(string serverUrl, string user, string password, string domain)
        {
            _serverUrl = serverUrl; _user = user; _password = password;
        }

        protected override void SignIn() => Require("server URL, user and password are", _serverUrl, _user, _password);
    }
}
