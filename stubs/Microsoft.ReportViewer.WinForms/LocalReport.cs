// A stand-in for the report viewer's LocalReport (Microsoft.Reporting.WinForms), which NuGet does
// not serve. It is no renderer: it evaluates no expressions and lays nothing out. Render writes
// plain lines computed from what it was given (the parameters, the embedded images and the body's
// background image, and every record of the report's and its subreports' data sources) as a PDF,
// an image or a SpreadsheetML workbook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class LocalReport
    {
        readonly Dictionary<string, XDocument> _subreports = new Dictionary<string, XDocument>();
        XDocument _definition;
        IEnumerable<ReportParameter> _parameters = new ReportParameter[0];

        public LocalReport()
        {
            DataSources = new List<ReportDataSource>();
        }

        public bool EnableExternalImages { get; set; }
        public IList<ReportDataSource> DataSources { get; private set; }
        public event SubreportProcessingEventHandler SubreportProcessing;

        public void LoadReportDefinition(Stream report)
        {
            _definition = XDocument.Load(report);
        }

        public void LoadSubreportDefinition(string reportName, Stream report)
        {
            _subreports[reportName] = XDocument.Load(report);
        }

        /// <summary>
        /// Keeps any parameters without checking them against the definition, whereas the report
        /// viewer's LocalReport rejects a parameter the report does not define.
        /// </summary>
        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            _parameters = parameters.ToList();
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var ns = _definition.Root.Name.Namespace;
            var lines = _parameters.Select(p => "Parameter " + p.Name + ": " + string.Join(", ", p.Values)).ToList();
            lines.AddRange(_definition.Descendants(ns + "EmbeddedImage").Select(i => "Image " + (string)i.Attribute("Name")));
            lines.AddRange(_definition.Root.Elements(ns + "Body").Elements(ns + "Style").Elements(ns + "BackgroundImage")
                .Elements(ns + "Value").Select(v => "Background " + v.Value));
            AddData(lines, DataSources);
            AddSubreports(lines, _definition);

            // deviceInfo must be XML here, as XElement.Parse throws on null; the report viewer
            // also accepts null and falls back to its defaults.
            var info = XElement.Parse(deviceInfo);
            // Missing sizes fall back to a fixed letter page here, not to the page size in the
            // report definition as the report viewer does.
            double width = Inches(info, "PageWidth", 8.5), height = Inches(info, "PageHeight", 11);
            encoding = null;
            streams = new string[0];
            warnings = new Warning[0];
            switch (format)
            {
                case "PDF":
                    mimeType = "application/pdf";
                    fileNameExtension = "pdf";
                    return Pdf(lines, width * 72, height * 72);
                case "IMAGE":
                    var outputFormat = (string)info.Element("OutputFormat");
                    mimeType = "image/" + outputFormat.ToLower();
                    fileNameExtension = outputFormat.ToLower();
                    return Image(lines, (int)(width * 96), (int)(height * 96), (ImageFormat)typeof(ImageFormat)
                        .GetProperty(outputFormat, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null, null));
                case "Excel":
                    // The bytes are SpreadsheetML XML, though the type and extension given are
                    // those of the binary .xls that the report viewer's Excel renderer writes.
                    mimeType = "application/vnd.ms-excel";
                    fileNameExtension = "xls";
                    return Workbook(lines);
                default:
                    throw new NotSupportedException("The rendering extension '" + format + "' is not supported");
            }
        }

        // Raises SubreportProcessing for each subreport, at any depth, and lists the data the
        // handler hands in.
        void AddSubreports(List<string> lines, XDocument definition)
        {
            var ns = definition.Root.Name.Namespace;
            foreach (var name in definition.Descendants(ns + "Subreport").Select(s => s.Element(ns + "ReportName").Value))
            {
                XDocument subreport;
                if (!_subreports.TryGetValue(name, out subreport))
                    throw new InvalidOperationException("The definition of the subreport '" + name + "' has not been specified");
                var args = new SubreportProcessingEventArgs(name);
                if (SubreportProcessing != null)
                    SubreportProcessing(this, args);
                lines.Add("Subreport " + name);
                AddData(lines, args.DataSources);
                AddSubreports(lines, subreport);
            }
        }

        static void AddData(List<string> lines, IEnumerable<ReportDataSource> dataSources)
        {
            foreach (var dataSource in dataSources)
            {
                lines.Add("DataSource " + dataSource.Name);
                var table = dataSource.Value as DataTable;
                if (table != null)
                    lines.AddRange(table.Rows.Cast<DataRow>().Select(r =>
                        "  " + string.Join("; ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName + "=" + r[c]))));
                else
                    lines.AddRange(((IEnumerable)dataSource.Value).Cast<object>().Select(r =>
                        "  " + string.Join("; ", r.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(r, null)))));
            }
        }

        /// <summary>
        /// Only inch values such as "8.5in" are read here; the report viewer also takes other RDL
        /// size units such as cm or pt.
        /// </summary>
        static double Inches(XElement info, string name, double absent)
        {
            var value = (string)info.Element(name);
            return value == null ? absent : double.Parse(value.Replace("in", ""), CultureInfo.InvariantCulture);
        }

        // One Helvetica text object a page; every offset is a byte count, as Latin-1 has one byte a
        // character.
        static byte[] Pdf(List<string> lines, double width, double height)
        {
            const int leading = 12;
            int perPage = Math.Max(1, (int)((height - 72) / leading));
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var kids = new List<string>();
            for (int first = 0; first == 0 || first < lines.Count; first += perPage)
            {
                var text = new StringBuilder(string.Format(CultureInfo.InvariantCulture, "BT /F1 10 Tf {0} TL 36 {1} Td", leading, height - 36));
                foreach (var line in lines.Skip(first).Take(perPage))
                    text.Append(" (" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '");
                text.Append(" ET");
                objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0} {1}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>",
                    width, height, objects.Count));
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString());
        }

        static byte[] Image(List<string> lines, int width, int height, ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 10))
            using (var output = new MemoryStream())
            {
                bitmap.SetResolution(96, 96);
                graphics.Clear(Color.White);
                for (int i = 0; i < lines.Count; i++)
                    graphics.DrawString(lines[i], font, Brushes.Black, 48, 48 + i * 16);
                bitmap.Save(output, format);
                return output.ToArray();
            }
        }

        static byte[] Workbook(List<string> lines)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var workbook = new XDocument(new XProcessingInstruction("mso-application", "progid=\"Excel.Sheet\""),
                new XElement(ss + "Workbook", new XAttribute(XNamespace.Xmlns + "ss", ss),
                    new XElement(ss + "Worksheet", new XAttribute(ss + "Name", "Report"),
                        new XElement(ss + "Table", lines.Select(l => new XElement(ss + "Row",
                            new XElement(ss + "Cell", new XElement(ss + "Data", new XAttribute(ss + "Type", "String"), l))))))));
            using (var output = new MemoryStream())
            {
                workbook.Save(output);
                return output.ToArray();
            }
        }
    }
}
