// TEMPORARY placeholder: the file writers (MSG, EML, EMLX, ICS, VCF) land with the export job.
using System;
using Beryl.Mail.Common;

namespace Beryl.Mail.MailApi
{
    public partial class OutlookMessage
    {
        public void Save(string path, SaveOptions options) => throw new NotImplementedException();
    }

    public partial class MailApiCalendarCollection
    {
        public void Save(string path) => throw new NotImplementedException();
    }

    public partial class MailApiContactCollection
    {
        public void Save(string path) => throw new NotImplementedException();
    }
}
