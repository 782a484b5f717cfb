// Stand-in for Aspose.PDF (a paid library that can't be had here): only the members OCRPDF calls.
// PdfPig reads and writes the PDF files; poppler's pdftoppm renders pages. No licence is accepted.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Pdf.Devices;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Aspose.Pdf
{
    public class License
    {
        public void SetLicense(Stream stream)
        {
            throw new InvalidOperationException("no licence is accepted by the Aspose.PDF stand-in");
        }
    }

    public class Document
    {
        internal readonly byte[] Bytes;
        public PageCollection Pages { get; } = new PageCollection();

        public Document(string path)
        {
            Bytes = File.ReadAllBytes(path);
            using (PdfDocument pdf = PdfDocument.Open(Bytes))
                for (int i = 1; i <= pdf.NumberOfPages; i++)
                    Pages.List.Add(new Page { Document = this, Number = i });
        }

        /// <summary>
        /// Renders every page at 300 dpi and keeps the hOCR text that callback returns for it.
        /// </summary>
        public void Convert(Func<System.Drawing.Image, string> callback)
        {
            foreach (Page page in Pages.List)
                using (MemoryStream stream = new MemoryStream())
                {
                    new JpegDevice(new Resolution(300), 100).Process(page, stream);
                    stream.Position = 0;
                    using (System.Drawing.Image image = System.Drawing.Image.FromStream(stream))
                        page.Hocr = callback(image);
                }
        }

        public void Save(string path)
        {
            using (PdfDocument source = PdfDocument.Open(Bytes))
            {
                PdfDocumentBuilder builder = new PdfDocumentBuilder();
                PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
                foreach (Page page in Pages.List)
                {
                    PdfPageBuilder pageBuilder;
                    PdfRectangle box = new PdfRectangle(0, 0, 595, 842);
                    if (page.Number > 0)
                    {
                        pageBuilder = builder.AddPage(source, page.Number);
                        box = source.GetPage(page.Number).MediaBox.Bounds;
                    }
                    else
                        pageBuilder = builder.AddPage(box.Width, box.Height);
                    MarginInfo margin = page.PageInfo.Margin;
                    foreach (Image image in page.Paragraphs)
                        pageBuilder.AddJpeg(((MemoryStream)image.ImageStream).ToArray(), new PdfRectangle(
                            margin.Left, margin.Bottom, box.Width - margin.Right, box.Height - margin.Top));
                    if (page.Hocr != null)
                        AddWords(pageBuilder, font, page.Hocr, box);
                }
                File.WriteAllBytes(path, builder.Build());
            }
        }

        /// <summary>
        /// Writes each ocrx_word of the hOCR as invisible text over its box, scaled from image pixels to the page.
        /// </summary>
        static void AddWords(PdfPageBuilder pageBuilder, PdfDocumentBuilder.AddedFont font, string hocr, PdfRectangle box)
        {
            Match size = Regex.Match(hocr, "class='ocr_page'[^>]*bbox 0 0 (\\d+) (\\d+)");
            double sx = box.Width / double.Parse(size.Groups[1].Value), sy = box.Height / double.Parse(size.Groups[2].Value);
            pageBuilder.SetTextRenderingMode(TextRenderingMode.Neither);
            foreach (Match word in Regex.Matches(hocr, "class='ocrx_word'[^>]*bbox (\\d+) (\\d+) \\d+ (\\d+)[^>]*>(.*?)</span>"))
            {
                double[] b = Enumerable.Range(1, 3).Select(g => double.Parse(word.Groups[g].Value)).ToArray();
                string text = WebUtility.HtmlDecode(Regex.Replace(word.Groups[4].Value, "<[^>]*>", ""));
                pageBuilder.AddText(text, (b[2] - b[1]) * sy, new PdfPoint(box.Left + b[0] * sx, box.Top - b[2] * sy), font);
            }
        }
    }

    public class PageCollection
    {
        internal readonly List<Page> List = new List<Page>();
        public int Count => List.Count;
        public Page this[int number] => List[number - 1];

        public Page Add()
        {
            Page page = new Page();
            List.Add(page);
            return page;
        }

        public void Delete(int number)
        {
            List.RemoveAt(number - 1);
        }
    }

    public class Page
    {
        internal Document Document;
        internal int Number;
        internal string Hocr;
        public PageInfo PageInfo { get; } = new PageInfo();
        public List<Image> Paragraphs { get; } = new List<Image>();
    }

    public class PageInfo
    {
        public MarginInfo Margin { get; } = new MarginInfo();
    }

    public class MarginInfo
    {
        public double Bottom { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
    }

    public class Image
    {
        public Stream ImageStream { get; set; }
    }
}

namespace Aspose.Pdf.Devices
{
    public class Resolution
    {
        public readonly int Dpi;

        public Resolution(int dpi)
        {
            Dpi = dpi;
        }
    }

    public abstract class PageDevice
    {
        public abstract void Process(Page page, Stream output);
    }

    public class JpegDevice : PageDevice
    {
        readonly Resolution resolution;
        readonly int quality;

        public JpegDevice(Resolution resolution, int quality)
        {
            this.resolution = resolution;
            this.quality = quality;
        }

        /// <summary>
        /// Renders the page from the file its document was opened from, with pdftoppm, as a JPEG.
        /// </summary>
        public override void Process(Page page, Stream output)
        {
            // The stub renders the page from the bytes the document was opened with, so images
            // added to Paragraphs are not drawn, and pages from PageCollection.Add have no
            // Document here. Aspose.PDF's JpegDevice, in contrast, renders the page as it
            // currently stands.
            string pdf = Path.GetTempFileName();
            File.WriteAllBytes(pdf, page.Document.Bytes);
            ProcessStartInfo startInfo = new ProcessStartInfo("pdftoppm", "-r " + resolution.Dpi + " -jpeg -jpegopt quality=" + quality +
                " -f " + page.Number + " -l " + page.Number + " -singlefile \"" + pdf + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = System.Diagnostics.Process.Start(startInfo))
            {
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
            }
            File.Delete(pdf);
        }
    }
}

namespace Aspose.Pdf.Facades
{
    public class PdfExtractor
    {
        string path;
        string text;

        public void BindPdf(string path)
        {
            this.path = path;
        }

        public void ExtractText()
        {
            using (PdfDocument pdf = PdfDocument.Open(path))
                text = string.Concat(pdf.GetPages().Select(page => page.Text));
        }

        public void GetText(Stream output)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
