/*
 * Runs Program.Run from start to finish on small PDFs built with PdfPig, one page per word, then
 * reads the output back with PdfPig to check it. Each test instance works in its own folder under
 * the temp path and sets the working directory to stubs before calling the program. The tests
 * check the return code and whether the output file exists: 1 for modes 0 to 2, 0 for an unknown
 * mode, an empty input path or Main, and -1 for a missing file. Text pages use Helvetica, while
 * image pages are JPEG drawings of each word, so only OCR can give them text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace OCRPDF.Tests
{
    public class ModeTests
    {
        static readonly string[] Words = { "HELLO", "WORLD" };
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder and output
        /// path.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string output;

        public ModeTests()
        {
            Directory.CreateDirectory(dir);
            output = Path.Combine(dir, "out.pdf");
            // From stubs/, the program finds the Tesseract stand-in as Tesseract-OCR\tesseract.exe.
            Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        }

        string TextPdf()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            foreach (string word in Words)
                builder.AddPage(595, 842).AddText(word, 72, new PdfPoint(72, 600), font);
            return Write("text.pdf", builder.Build());
        }

        string ImagePdf()
        {
            PdfDocumentBuilder builder = new PdfDocumentBuilder();
            // At 1240 by 1754 pixels, the bitmap is the 595 by 842 point page at about 150 dpi,
            // and each JPEG covers the whole page.
            foreach (string word in Words)
                using (Bitmap bitmap = new Bitmap(1240, 1754))
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (MemoryStream jpeg = new MemoryStream())
                {
                    graphics.Clear(Color.White);
                    graphics.DrawString(word, new Font(FontFamily.GenericSansSerif, 100), Brushes.Black, 100, 400);
                    bitmap.Save(jpeg, ImageFormat.Jpeg);
                    builder.AddPage(595, 842).AddJpeg(jpeg.ToArray(), new PdfRectangle(0, 0, 595, 842));
                }
            return Write("image.pdf", builder.Build());
        }

        string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Asserts that the output holds one image page for each word, in order, whose text holds that word.
        /// </summary>
        void AssertImagePagesWithWords()
        {
            using (PdfDocument pdf = PdfDocument.Open(output))
            {
                Assert.Equal(Words.Length, pdf.NumberOfPages);
                for (int i = 0; i < Words.Length; i++)
                {
                    // Each page must hold exactly one image and no other text source besides OCR,
                    // so a word found in page i+1 also proves the pages stayed in order.
                    Assert.Single(pdf.GetPage(i + 1).GetImages());
                    Assert.Contains(Words[i], pdf.GetPage(i + 1).Text);
                }
            }
        }

        [Fact]
        public void Mode0OcrsImagePages()
        {
            Assert.Equal(1, Program.Run(new[] { ImagePdf(), output, "0" }));
            AssertImagePagesWithWords();

            // Mono reads the temp folder once a process, so a temp folder with a space takes a process of its own.
            File.Delete(output);
            ProcessStartInfo info = new ProcessStartInfo("csharp", $"-r:\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OCRPDF.exe")}\" -e 'OCRPDF.Program.Run(new[] {{ \"{ImagePdf()}\", \"{output}\", \"0\" }})'");
            info.UseShellExecute = false;
            // The child process gets this TMPDIR, so its temporary files, including the PDF copy
            // that the JpegDevice stub passes to pdftoppm, have a space in their path.
            info.EnvironmentVariables["TMPDIR"] = Directory.CreateDirectory(Path.Combine(dir, "temp folder")).FullName;
            using (Process process = Process.Start(info))
                process.WaitForExit();
            AssertImagePagesWithWords();
        }

        [Fact]
        public void Mode1OcrsOnlyPdfWithoutText()
        {
            Assert.Equal(1, Program.Run(new[] { TextPdf(), output, "1" }));
            // A PDF that already has text still returns 1 in mode 1, but no output file is
            // written.
            Assert.False(File.Exists(output));
            Assert.Equal(1, Program.Run(new[] { ImagePdf(), output, "1" }));
            AssertImagePagesWithWords();
        }

        [Fact]
        public void Mode2FlattensPagesToImagesThenOcrs()
        {
            // In mode 2, the text PDF's pages must come out as images, so the words can only come
            // back through OCR.
            Assert.Equal(1, Program.Run(new[] { TextPdf(), output, "2" }));
            AssertImagePagesWithWords();
        }

        [Fact]
        public void MissingInputReturnsMinusOne()
        {
            Assert.Equal(-1, Program.Run(new[] { Path.Combine(dir, "missing.pdf"), output, "0" }));
        }

        [Fact]
        public void UnknownModeOrEmptyInputDoesNothing()
        {
            Assert.Equal(0, Program.Run(new[] { TextPdf(), output, "3" }));
            // An empty input path returns 0 and writes nothing, unlike a missing file, which
            // returns -1.
            Assert.Equal(0, Program.Run(new[] { "", output, "0" }));
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void MainStopsAtLicenceCheck()
        {
            // The stub's SetLicense throws for any stream, and Main is expected to stop there,
            // returning 0 without writing the output.
            Assert.Equal(0, Program.Main(new[] { TextPdf(), output, "0" }));
            Assert.False(File.Exists(output));
        }
    }
}
