/*
 * A command-line tool that adds an OCR text layer to PDFs using Aspose.Pdf and an external
 * Tesseract executable. Main loads the licence from LStream2 and then hands the arguments to Run.
 * Run reads an input path, an output path and a mode, and runs one of three modes. OCR always goes
 * through Document.Convert with CallBackGetHocr. That callback saves each image it gets as a JPEG
 * in the temp folder, runs tesseract.exe on it to produce hOCR, reads the .html result back and
 * deletes both temp files. Mode 2 first rasterizes every page into an image-only PDF, then OCRs
 * that file.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;

using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Facades;
using Image = System.Drawing.Image;



namespace OCRPDF
{
    public class Program
    {

        /// <summary>
        /// Scans the installed codecs for one whose FormatID equals the format's Guid and returns
        /// null when none matches. The result is passed to Image.Save as the JPEG codec.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
                if (codec.FormatID == format.Guid)
                    return codec;
            return null;
        }

        public static String CallBackGetHocr(Image img)
        {
            Console.WriteLine("- CallBackGetHocr");

            String path = Path.GetTempPath();
            // The names use day, hour, minute, second and millisecond: the 14th at 09:30:15.123
            // gives "test14093015123".
            String imagePath = path + "test" + System.DateTime.Now.ToString("ddHHmmssfff") + ".jpg";
            String hocrBasePath = path + "test" + System.DateTime.Now.ToString("ddHHmmssfff");

            Console.WriteLine("OCR " + imagePath);

            ImageCodecInfo myImageCodecInfo = GetEncoder(ImageFormat.Jpeg);
            System.Drawing.Imaging.Encoder myEncoder = System.Drawing.Imaging.Encoder.Quality;
            EncoderParameters myEncoderParameters = new EncoderParameters(1);
            // Quality 100 is the highest JPEG quality, which keeps compression artefacts out of
            // the image Tesseract reads.
            EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 100L);
            myEncoderParameters.Param[0] = myEncoderParameter;

            img.Save(imagePath, myImageCodecInfo, myEncoderParameters);

            // tesseract image_file output_file_base hocr

            Environment.SetEnvironmentVariable("TESSDATA_PREFIX", Directory.GetCurrentDirectory() + "\\Tesseract-OCR");

            // The child process inherits the TESSDATA_PREFIX set above. With the "hocr" argument,
            // tesseract writes its result to hocrBasePath plus ".html".
            ProcessStartInfo startInfo = new ProcessStartInfo("Tesseract-OCR\\tesseract.exe");
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // The paths are quoted, as the temp folder may hold a space.
            startInfo.Arguments = "\"" + imagePath + "\" \"" + hocrBasePath + "\" " + "hocr";

            Console.WriteLine("args: " + startInfo.Arguments);

            Process p = new Process { StartInfo = startInfo };

            p.Start();
            // Blocks until tesseract finishes so the .html file exists before it is read. The exit
            // code is not checked, so a missing file makes the StreamReader throw
            // FileNotFoundException instead.
            p.WaitForExit();
            p.Close();

            StreamReader streamReader = new StreamReader(hocrBasePath + ".html");
            String result = streamReader.ReadToEnd();
            streamReader.Close();

            Console.WriteLine("OCR " + imagePath);

            if (File.Exists(imagePath))
                File.Delete(imagePath);

            if (File.Exists(hocrBasePath + ".html"))
                File.Delete(hocrBasePath + ".html");

            return result;
        }

        /// <summary>
        /// type: 0=OCR PDF  1=OCR PDF if it contains no text  2=flatten PDF pages to images, then OCR
        /// </summary>
        public static Int32 Main(string[] args)
        {
            try
            {
                // The licence must be applied before any Document is opened. If it fails, Main
                // returns 0, the same code Run gives when no mode ran.
                new Aspose.Pdf.License().SetLicense(LicenseHelper.License.LStream2);
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message + "\n");
                return 0;
            }

            return Run(args);
        }

        /// <summary>
        /// Runs the mode that args give, behind the licence check in Main.
        /// </summary>
        public static Int32 Run(string[] args)
        {
            // The result codes are 1 for success, -1 for a caught error, and 0 when nothing
            // matched, for example with fewer than three arguments or a mode of "3".
            int ret = 0;

            Console.WriteLine("OCRPDF v1.01 -= Northwind Labs =-\r\n");

            String inpath = "";
            String outpath = "";
            String type = "";

            // At least three arguments are required: input path, output path and mode. With fewer,
            // no mode runs.
            if (args.Length >= 3)
            {
                inpath = args[0];
                outpath = args[1];
                type = args[2];
            }
            Console.WriteLine("type: '"+type+"'");
            // Stray quote characters are removed so that paths passed with quotes still open.
            inpath = inpath.Replace("\"", "");
            outpath = outpath.Replace("\"", "");


            // do oCR pdf
            if (inpath != "" && outpath != "" && type == "0")
            {
                Console.WriteLine("OCR");
                // ret is set to 1 before the try, so only the catch can lower it to -1, and "Ok"
                // is printed only if no exception occurred.
                ret = 1;
                try
                {
                    Document pdfDocument = new Document(inpath);
                    pdfDocument.Convert(CallBackGetHocr);
                    pdfDocument.Save(outpath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message + "\n");
                    ret = -1;
                }

                if (ret == 1)
                    Console.WriteLine("Ok\n");
            }

            // do oCR pdf if required
            if (inpath != "" && outpath != "" && type == "1")
            {
                Console.WriteLine("OCR");
                ret = 1;
                try
                {
                    MemoryStream ms = new MemoryStream();
                    PdfExtractor pdfExtractor = new PdfExtractor();
                    pdfExtractor.BindPdf(inpath);
                    pdfExtractor.ExtractText();
                    pdfExtractor.GetText(ms);

                    // Extracted text of five or more bytes counts as text already present. In that
                    // case nothing is written to outpath, yet ret stays 1. Three bytes of text
                    // would lead to OCR.
                    if (ms.Length >= 5)
                    {
                        Console.WriteLine("contains text already!\n" + "Length: " + ms.Length);
                    }
                    else
                    {
                        Console.WriteLine("OCR stage 2\n");
                        Document pdfDocument = new Document(inpath);
                        Console.WriteLine("OCR stage 2..\n");
                        pdfDocument.Convert(CallBackGetHocr);
                        pdfDocument.Save(outpath);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message + "\n");
                    ret = -1;
                }

                if (ret == 1)
                    Console.WriteLine("Ok\n");
            }

            // flatten pdf image into pdf image, oCR pdf, save as pdf
            if (inpath != "" && outpath != "" && type == "2")
            {
                ret = 1;

                Console.WriteLine("Image PDF (Flatten it)");

                Document pdfDocument = null;
                try
                {
                    pdfDocument = new Document(inpath);

                    // The count is read once because each pass adds one page and deletes one,
                    // which leaves the total unchanged.
                    int pages = pdfDocument.Pages.Count;
                    for (int i = 1; i <= pages; i++)
                    {
                        MemoryStream stream = new MemoryStream();
                        PageDevice pageDevice = new JpegDevice(new Resolution(300), 100);
                        // Pages[1] is always the next original page, because each deletion shifts
                        // the rest down. With pages A,B,C: A is rendered, P1 is added and A is
                        // deleted, giving B,C,P1. After three passes the document is P1,P2,P3 in
                        // the original order.
                        pageDevice.Process(pdfDocument.Pages[1], stream);

                        Console.WriteLine(stream.Length);

                        Aspose.Pdf.Page page = pdfDocument.Pages.Add();
                        pdfDocument.Pages.Delete(1);
                        Aspose.Pdf.Image image = new Aspose.Pdf.Image();
                        // Zero margins let the page image fill the whole new page.
                        page.PageInfo.Margin.Bottom = 0;
                        page.PageInfo.Margin.Top = 0;
                        page.PageInfo.Margin.Left = 0;
                        page.PageInfo.Margin.Right = 0;

                        page.Paragraphs.Add(image);
                        image.ImageStream = stream;
                        // Saving on every pass keeps outpath up to date with the pages flattened
                        // so far.
                        pdfDocument.Save(outpath);
                        stream.Close();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message + "\n");
                    ret = -1;
                }

                if (ret == 1)
                {
                    try
                    {
                        // The flattened file is reopened from outpath and OCRed. The result then
                        // overwrites the same path.
                        pdfDocument = new Document(outpath);
                        pdfDocument.Convert(CallBackGetHocr);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message + "\n");
                        ret = -1;
                    }

                    if (ret == 1)
                    {
                        pdfDocument.Save(outpath);
                        Console.WriteLine("Ok\n");
                    }
                    else
                    {
                        Console.WriteLine("Error with OCR after flatten pdf\n");
                    }
                }
            }


            return ret;
        }

    }
}
