/*
 * Exports the sample to PDF and PNG. Text is read back from each PDF with pdftotext, and for the
 * PNG the test counts dark pixels by row band. The checks cover header fields and body text, page
 * overflow and word wrapping, one combined PDF per export, an error when the combined file cannot
 * be saved, and where the header rows fall in the image.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace lanberia.Tests
{
    public class RenderTests
    {
        private static readonly string[] Subjects = { "Quarterly report", "Team lunch", "Budget review", "Re: Quarterly report", "Old newsletter",
            "John Smith", "Project kickoff", "Prepare slides", "Call the bank", "Phone call with Contoso" };

        /// <summary>
        /// The format travels in folderName and the filters in query.
        /// </summary>
        private static object Export(string pst, string format, string filters, string dest)
            => new { command = "export-pst", pstPath = pst, folderName = format, query = filters, savePath = dest };

        // pdftotext from poppler-utils; pages are parted by form feeds.
        private static string[] PdfPages(string file)
        {
            // -layout keeps the page layout, and "-" sends the text to stdout.
            var info = new ProcessStartInfo("pdftotext", $"-layout \"{file}\" -") { RedirectStandardOutput = true };
            using var p = Process.Start(info);
            // The trailing form feed is trimmed so that the last page does not add an empty entry.
            // For example, "A\fB\f" becomes ["A","B"].
            return p.StandardOutput.ReadToEnd().TrimEnd('\f').Split('\f');
        }

        [Fact]
        public void PdfPerMessageHoldsHeaderAndBodyAsTextAndRunsLongBodiesOntoMorePages()
        {
            // A copy of the sample whose newsletter body has 60 lines and one line too wide for the page.
            var dir = Backend.TempDir();
            var pst = Path.Combine(dir, "long.pst");
            // Forty words, word01 to word40, of six characters each with 39 spaces between them,
            // make a 279-character line.
            string wide = string.Join(" ", Enumerable.Range(1, 40).Select(i => $"word{i:00}"));
            // The lines are joined with a literal backslash-n so they sit in the file's JSON as
            // newline escapes. The wide line comes first, followed by 60 numbered lines.
            string body = string.Join("\\n", Enumerable.Range(1, 60).Select(i => $"Line {i} of the news.").Prepend(wide));
            File.WriteAllLines(pst, File.ReadAllLines(Backend.Sample).Select(l => l.Replace("Last year's news.", body)));
            var dest = Path.Combine(dir, "out");
            Directory.CreateDirectory(dest);

            var run = Backend.Run(Export(pst, "PDF", "{\"timezone\":\"Europe/Berlin\"}", dest));
            Assert.True(run.Reply.GetProperty("success").GetBoolean());
            Assert.Equal(10, Directory.GetFiles(dest, "*.pdf").Length);

            var report = PdfPages(Directory.GetFiles(dest, "Quarterly report_*.pdf").Single());
            Assert.Single(report);
            // The date is printed in the requested Europe/Berlin timezone.
            foreach (var text in new[] { "FROM:", "alice@example.com", "TO:", "Bob Lane", "DATE:", "2024-03-01 10:30:00 (Europe/Berlin)",
                "SUBJECT:", "Quarterly report", "ATTACHMENTS:", "report.txt (1 file)", "the quarterly figures are attached." })
                Assert.Contains(text, report[0]);
            Assert.True(File.Exists(Path.Combine(Directory.GetDirectories(dest, "Quarterly report_*_Attachments").Single(), "report.txt")));

            var news = PdfPages(Directory.GetFiles(dest, "Old newsletter_*.pdf").Single());
            // The 61 body lines do not fit on one page, so the text runs onto a second page.
            Assert.Equal(2, news.Length);
            Assert.Contains("Line 1 of the news.", news[0]);
            Assert.Contains("Line 60 of the news.", news[1]);
            Assert.DoesNotContain("Line 60 of the news.", news[0]);
            // The wide line breaks at spaces into three lines, no word lost or cut.
            var wrapped = news[0].Split('\n').Where(l => l.Contains("word")).Select(l => l.Trim()).ToList();
            Assert.Equal(3, wrapped.Count);
            // Rejoining the wrapped lines with spaces gives back the original line.
            Assert.Equal(wide, string.Join(" ", wrapped));
        }

        [Fact]
        public void SinglePdfPutsEveryMessageOnItsOwnPageOfOneFile()
        {
            var dest = Backend.TempDir();
            Assert.True(Backend.Run(Export(Backend.Sample, "PDF", "{\"singlePdf\":true}", dest)).Reply.GetProperty("success").GetBoolean());
            Assert.Equal(new[] { "Combined_Export.pdf" }, Directory.GetFiles(dest, "*.pdf").Select(Path.GetFileName));

            var pages = PdfPages(Path.Combine(dest, "Combined_Export.pdf"));
            Assert.Equal(Subjects.Length, pages.Length);
            foreach (var subject in Subjects)
                Assert.Single(pages, p => p.Split('\n').Any(l => l.StartsWith("SUBJECT:") && l.Substring(8).Trim() == subject));

            // A combined PDF that cannot be saved is an error, not a success.
            var blocked = Backend.TempDir();
            // A directory with the output file's name stops the PDF from being saved.
            Directory.CreateDirectory(Path.Combine(blocked, "Combined_Export.pdf"));
            Assert.True(Backend.Run(Export(Backend.Sample, "PDF", "{\"singlePdf\":true}", blocked)).Reply.TryGetProperty("error", out _));
        }

        [Fact]
        public void PngPerMessageDrawsSenderAndSubjectInTheHeaderRows()
        {
            var dest = Backend.TempDir();
            Assert.True(Backend.Run(Export(Backend.Sample, "PNG", "{}", dest)).Reply.GetProperty("success").GetBoolean());
            Assert.Equal(10, Directory.GetFiles(dest, "*.png").Length);

            using var image = Image.Load<Rgba32>(Directory.GetFiles(dest, "Quarterly report_*.png").Single());
            Assert.Equal((800, 1500), (image.Width, image.Height));
            // Counts the pixels in rows top to bottom-1 whose red channel is below 100.
            int Dark(int top, int bottom)
            {
                int n = 0;
                for (int y = top; y < bottom; y++)
                    for (int x = 0; x < image.Width; x++)
                        if (image[x, y].R < 100) n++;
                return n;
            }
            // The top 48 rows carry no dark pixel, rows 50–65 and 75–90 hold the sender and
            // subject text, and rows 66–73 between them are blank.
            Assert.Equal(0, Dark(0, 48));
            Assert.True(Dark(50, 66) > 100, "sender row");
            Assert.True(Dark(75, 91) > 100, "subject row");
            Assert.Equal(0, Dark(66, 74));
        }
    }
}
