// Stand-in for the mail library's common types (Beryl.Mail.Common): no registry serves that
// library, so these are written from what the program calls.
namespace Beryl.Mail.Common
{
    public enum FileFormatVersion { Unicode, Unicode2003 }
    public enum FileFormat { Pst }
    public enum BodyContentType { Text, Html }

    /// <summary>Which file OutlookMessage.Save writes: Outlook's .msg, MIME .eml or Apple Mail's .emlx.</summary>
    public class SaveOptions
    {
        internal enum Kind { Msg, Eml, Emlx }
        internal Kind Format { get; }
        private SaveOptions(Kind format) { Format = format; }

        public static SaveOptions DefaultMsg { get; } = new SaveOptions(Kind.Msg);
        public static SaveOptions DefaultEml { get; } = new SaveOptions(Kind.Eml);
        public static SaveOptions DefaultEmlx { get; } = new SaveOptions(Kind.Emlx);
    }
}
