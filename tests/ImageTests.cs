/*
 * Checks the report XML that Watermark, EmbedImage and ReportImage produce on templates from
 * Rdl.Report, without rendering anything. Each test builds its bitmaps in memory and passes them
 * through Reload, so every image carries a real encoded format. The tests then read the result
 * back from the EmbeddedImages list and the Body's Style, or decode the base64 ImageData to
 * compare size, format and pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using LANRAVO.SSRS.Reports;
using Xunit;

namespace ReportTool.Tests
{
    // Watermark, the embedded images and the body's background image.
    public class ImageTests
    {
        [Fact]
        public void WatermarkNoneLeavesTheReportAsItIs()
        {
            // An empty report has only Body and ReportItems, so comparing the serialized text
            // before and after catches any element or attribute that was added.
            var report = Rdl.Report("");
            var before = report.ToString();
            Assert.Equal(before, new Watermark(report, "None").GetReportXml().ToString());
        }

        [Fact]
        public void AnUnknownWatermarkThrows()
        {
            // Assert.Throws matches the exact type, so this also pins the thrown type to Exception
            // itself and not a subclass.
            var e = Assert.Throws<Exception>(() => new Watermark(Rdl.Report(""), "Confidential.xml"));
            Assert.Equal("Could not locate watermark image 'Confidential.xml'", e.Message);
        }

        [Fact]
        public void DemoModeIsEmbeddedAndSetAsTheBodysBackground()
        {
            var ns = Rdl.Ns;
            // The watermark is asked for as "DemoMode.xml", but the asserts below expect the
            // embedded image and the background reference to be named "DemoMode".
            var report = new Watermark(Rdl.Report(""), "DemoMode.xml").GetReportXml();

            var image = report.Root.Element(ns + "EmbeddedImages").Elements(ns + "EmbeddedImage").Single();
            Assert.Equal("DemoMode", image.Attribute("Name").Value);
            Assert.Equal("image/png", image.Element(ns + "MIMEType").Value);
            var background = report.Root.Element(ns + "Body").Element(ns + "Style").Element(ns + "BackgroundImage");
            Assert.Equal("Embedded", background.Element(ns + "Source").Value);
            Assert.Equal("DemoMode", background.Element(ns + "Value").Value);
        }

        [Fact]
        public void EmbedImageReplacesAnImageOfTheSameName()
        {
            var report = Rdl.Report("");
            var ns = Rdl.Ns;
            using (var small = new Bitmap(2, 2))
            using (var large = new Bitmap(5, 5))
            {
                // Both calls use the name "logo". The Single() call below fails if the second
                // image was appended, and a width of 5 shows that the later image won.
                report.EmbedImage(new ReportImage(Reload(small, ImageFormat.Png), "logo", ns));
                report.EmbedImage(new ReportImage(Reload(large, ImageFormat.Png), "logo", ns));
            }

            var data = report.Root.Element(ns + "EmbeddedImages").Elements(ns + "EmbeddedImage").Single().Element(ns + "ImageData").Value;
            Assert.Equal(5, Image.FromStream(new MemoryStream(Convert.FromBase64String(data))).Width);
        }

        [Fact]
        public void AJpegReportImageHasItsMimeTypeAndData()
        {
            var ns = Rdl.Ns;
            // Filled with one colour so that the exact pixel check below can hold after JPEG's
            // lossy encoding.
            using (var bitmap = new Bitmap(232, 300))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(Color.Black);
                var xml = new ReportImage(Reload(bitmap, ImageFormat.Jpeg), "preview", ns).ImageXml;

                Assert.Equal("preview", xml.Attribute("Name").Value);
                Assert.Equal("image/jpeg", xml.Element(ns + "MIMEType").Value);
                var back = Image.FromStream(new MemoryStream(Convert.FromBase64String(xml.Element(ns + "ImageData").Value)));
                // RawFormat being Jpeg shows that the data kept the source image's format rather
                // than being re-encoded.
                Assert.Equal(ImageFormat.Jpeg, back.RawFormat);
                Assert.Equal(bitmap.Size, back.Size);
                Assert.Equal(Color.Black.ToArgb(), ((Bitmap)back).GetPixel(100, 100).ToArgb());
            }
        }

        // Saves and loads the image again, as the preview does, so that it carries its file format.
        static Image Reload(Image image, ImageFormat format)
        {
            // The stream is left open on purpose: an image from Image.FromStream needs its stream
            // for as long as the image is used.
            var stream = new MemoryStream();
            image.Save(stream, format);
            return Image.FromStream(stream);
        }
    }
}
