/*
 * Optionally embeds a watermark image, loaded from the assembly's manifest resources, into a
 * report definition and sets it as the Body background. The result is exposed as an XDocument or
 * as a stream of its XML; the passed document is changed in place and GetReportXml returns that
 * same instance.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace LANRAVO.SSRS.Reports
{
    public class Watermark
    {
        private XDocument _reportXml;
        private XNamespace _ns;

        public Watermark(XDocument report, string watermark)
        {
            _reportXml = report;
            _ns = _reportXml.Root.Name.Namespace;

            // null or 'None' means no watermark and leaves the document untouched.
            if (watermark != null && watermark != "None")
            {
                var stream = GetType().Assembly.GetManifestResourceStream("LANRAVO.SSRS.Reports.Resources." + watermark);
                if (stream == null)
                    throw new Exception(string.Format("Could not locate watermark image '{0}'", watermark));

                var reportImage = new XMLReportImage(stream, _ns);
                _reportXml.EmbedImage(reportImage);

                var body = _reportXml.Root.Element(_ns + "Body");
                body.SetBackgroundImage(reportImage);
            }
        }

        public Stream GetReportStream()
        {
            var reportStream = new MemoryStream();
            // Disposing the writer flushes its output into the stream before the rewind; the
            // stream stays open because XmlWriterSettings.CloseOutput defaults to false.
            using (var w = XmlWriter.Create(reportStream))
            {
                _reportXml.WriteTo(w);
            }
            reportStream.Seek(0, SeekOrigin.Begin);
            return reportStream;
        }

        public XDocument GetReportXml()
        {
            return _reportXml;
        }
    }
}
