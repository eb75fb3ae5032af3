using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LANRAVO.SSRS.Reports;
using Xunit;

namespace ReportTool.Tests
{
    // ReportRenderer with XMLDataSourceProvider and the subreport providers, as a caller joins them.
    public class ReportRendererTests
    {
        /// <summary>
        /// Two orders, each with one Line. The Orders data set gives records with Id=1 and Id=2,
        /// and the nested Products data set gives Product=Widget and Product=Gadget.
        /// </summary>
        const string Data = "<Orders><Order><Id>1</Id><Line><Product>Widget</Product></Line></Order><Order><Id>2</Id><Line><Product>Gadget</Product></Line></Order></Orders>";

        static ReportRenderer Renderer(XDocument template, string output, ReportOutputType type)
        {
            return new ReportRenderer
            {
                TemplateFile = template,
                DataSources = new XMLDataSourceProvider(XDocument.Parse(Data)),
                OutputFile = output,
                OutputType = type,
            };
        }

        static XDocument Orders(string reportItems = "")
        {
            // With the element path Orders/Order{Id}, each record carries an Id field, so the
            // second order appears as "Id=2".
            return Rdl.Report("<DataSets>" + Rdl.DataSet("Orders", "Orders/Order{Id}") + "</DataSets>", reportItems);
        }

        [Fact]
        public void RendersPdfExcelAndAnImageOfThePageSizeAddingTheTypesExtension()
        {
            // The name has no extension. The asserts expect Render to add one per output type:
            // .pdf, .excel and .bmp.
            var output = Rdl.TempFile("report");

            Renderer(Orders(), output, ReportOutputType.PDF).Render();
            Assert.Contains("Id=2", ToolTests.PdfText(output + ".pdf"));

            Renderer(Orders(), output, ReportOutputType.Excel).Render();
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            Assert.Contains("  Id=2", XDocument.Load(output + ".excel").Descendants(ss + "Data").Select(d => d.Value));

            var renderer = Renderer(Orders(), output, ReportOutputType.BMP);
            // The expected image is 4.5 by 3 inches at 96 dpi, so 432 by 288 pixels. The margins
            // do not shrink the bitmap.
            renderer.Margins = new Margins { top = .1, bottom = .1, left = .1, right = .1 };
            renderer.PageSize = new PageSize { width = 4.5, height = 3 };
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { renderer.Render(); }
            finally { CultureInfo.CurrentCulture = culture; }
            using (var image = Image.FromFile(output + ".bmp"))
                Assert.Equal(new Size(432, 288), image.Size);
        }

        [Fact]
        public void NestedSubreportsComeFromTheFolderThenTheFallback()
        {
            var outer = Rdl.TempFile("Outer.rdl");
            // Outer is saved as Outer.rdl in its own folder, so DirectorySubreportProvider can
            // find it. Inner is not in that folder and must come from the fallback dictionary.
            Rdl.Report("", Rdl.Subreport("Inner")).Save(outer);
            var inner = Rdl.Report("<DataSets>" + Rdl.DataSet("Products", "Orders/Order/Line") + "</DataSets>");
            var output = Rdl.TempFile("report.pdf");

            var renderer = Renderer(Orders(Rdl.Subreport("Outer")), output, ReportOutputType.PDF);
            renderer.SubReports = new DirectorySubreportProvider(Path.GetDirectoryName(outer))
            {
                FallbackProvider = new DictionarySubreportProvider(new Dictionary<string, XDocument> { { "Inner", inner } })
            };
            renderer.Render();

            var text = ToolTests.PdfText(output);
            Assert.Contains("Subreport Outer", text);
            Assert.Contains("Subreport Inner", text);
            // Gadget belongs to the second order's Line, so finding it shows that the nested
            // subreport's data set was filled.
            Assert.Contains("Product=Gadget", text);
        }

        [Fact]
        public void AMissingSubreportThrows()
        {
            var e = Assert.Throws<Exception>(() => Renderer(Orders(Rdl.Subreport("Gone")), Rdl.TempFile("report.pdf"), ReportOutputType.PDF).Render());
            // Contains rather than Equal, so the message may carry more text around the
            // subreport's name.
            Assert.Contains("Could not find a definition for subreport 'Gone'", e.Message);
        }

        [Fact]
        public void ARelativeOutputOrAMissingTemplateOrDataThrows()
        {
            // A relative output path gives ArgumentException, while a null template or null
            // DataSources gives ArgumentNullException.
            Assert.Throws<ArgumentException>(() => Renderer(Orders(), "report.pdf", ReportOutputType.PDF).Render());
            Assert.Throws<ArgumentNullException>(() => Renderer(null, Rdl.TempFile("report.pdf"), ReportOutputType.PDF).Render());
            var renderer = Renderer(Orders(), Rdl.TempFile("report.pdf"), ReportOutputType.PDF);
            renderer.DataSources = null;
            Assert.Throws<ArgumentNullException>(() => renderer.Render());
        }
    }
}
