// TEMPORARY: placeholders so the build links while the jobs are written; each goes when its job lands.
using System;
using Beryl.Mail.Clients.Imap;

namespace lanberia
{
    partial class Program
    {
        static object ValidateO365(string tenantId, string clientId, string clientSecret, string email) => throw new NotImplementedException();
        static object ExportO365(string pstPath, string tenantId, string clientId, string clientSecret, string password, string email, string destLabel, string filtersJson, bool isCorrupt) => throw new NotImplementedException();
        static object ValidateExchange(string serverUrl, string email, string password, string domain) => throw new NotImplementedException();
        static object ExportExchange(string pstPath, string serverUrl, string email, string password, string domain, string destLabel, string filtersJson, bool isCorrupt) => throw new NotImplementedException();
        static object UploadToImapClient(ImapClient client, string pstPath, string destLabel, ExportFilters filters, string email, bool isCorrupt) => throw new NotImplementedException();
    }
}
