/*
 * Wraps a System.Drawing image as an embedded report image. ImageXml produces an EmbeddedImage
 * element carrying the name, base64 data and MIME type, and ImageProperties produces the MIMEType,
 * Source and Value elements that refer to that image by name. Both are built in the namespace
 * given at construction, and neither property caches its result, so each access encodes the image
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Drawing;

namespace LANRAVO.SSRS.Reports
{
    public class ReportImage : IReportImage
    {
        private XNamespace _ns;
        private string _name;
        private Image _image;

        public ReportImage(Image image, string name, XNamespace ns)
        {
            _ns = ns;
            _image = image;
            _name = name;
        }

        private string MIMEType
        {
            get
            {
                // Matching is by the format GUID of the image's RawFormat; any format other than
                // BMP, JPEG, GIF or PNG gives 'image/unknown'.
                var guid = _image.RawFormat.Guid;

                if (System.Drawing.Imaging.ImageFormat.Bmp.Guid == guid) return "image/bmp";
                if (System.Drawing.Imaging.ImageFormat.Jpeg.Guid == guid) return "image/jpeg";
                if (System.Drawing.Imaging.ImageFormat.Gif.Guid == guid) return "image/gif";
                if (System.Drawing.Imaging.ImageFormat.Png.Guid == guid) return "image/png";

                return "image/unknown";
            }
        }

        private string ImageData
        {
            get
            {
                // Saves in the image's own RawFormat, rewinds the stream and reads its full
                // length, so the base64 text covers the whole saved file.
                var stream = new MemoryStream();
                _image.Save(stream, _image.RawFormat);
                stream.Flush();
                stream.Seek(0L, SeekOrigin.Begin);

                var r = new BinaryReader(stream);
                return Convert.ToBase64String(r.ReadBytes((int)stream.Length));
            }
        }

        public XElement ImageXml
        {
            get
            {
                return new XElement(_ns + "EmbeddedImage",
                    new XAttribute("Name", Name),
                    new XElement(_ns + "ImageData", ImageData),
                    new XElement(_ns + "MIMEType", MIMEType));
            }
        }

        public string Name
        {
            get { return _name; }
        }

        public IEnumerable<XElement> ImageProperties
        {
            get
            {
                // Value carries the same Name that ImageXml writes on the EmbeddedImage element,
                // which is what ties these properties to that image.
                return new []
                    {
                        new XElement(_ns + "MIMEType",MIMEType),
                        new XElement(_ns + "Source","Embedded"),
                        new XElement(_ns + "Value",Name),
                    };
            }
        }
    }
}
