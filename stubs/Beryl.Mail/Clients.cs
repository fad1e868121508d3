using System;
using Beryl.Mail.MailApi;

namespace Beryl.Mail.Clients
{
    public enum SecurityOptions { None, Auto, SslOnConnect, StartTls }

    public class StaticTokenProvider
    {
        public StaticTokenProvider(string token) => throw null;
    }
}

namespace Beryl.Mail.Clients.Imap
{
    using Beryl.Mail.Clients;

    public class ImapClient : IDisposable
    {
        public ImapClient(string host, int port) => throw null;
        public SecurityOptions SecurityOptions { set => throw null; }
        public string Username { set => throw null; }
        public string Password { set => throw null; }
        public StaticTokenProvider TokenProvider { set => throw null; }
        public void SelectFolder(string folderName) => throw null;
        public void AppendMessage(OutlookMessage message, string folderName) => throw null;
        public void Dispose() => throw null;
    }
}
namespace Beryl.Mail.Clients.Graph { public class GraphClient { } }
namespace Beryl.Mail.Clients.ExchangeWebServices { public class EwsClient { } }
