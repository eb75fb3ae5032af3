using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Linq;

namespace LANRAVO.SSRS.Reports
{
	public class XMLReportImage : IReportImage
	{
		XElement _imageXml;
		XNamespace _ns;
		/// <summary>
		/// The namespace must match the target report's RDL namespace, because every element is
		/// rewritten into it.
		/// </summary>
		public XMLReportImage(Stream imageStream, XNamespace ns)
		{
			_ns = ns; // no checking, so caller must pass correct version matching rdl specified in embedded material
			_imageXml = XElement.Load(XmlReader.Create(imageStream));
			// Namespace needs to be rewritten since Load does not support a Namespace Manager
			_imageXml = FixElementNamespace(_imageXml);
		}

		XElement FixElementNamespace(XElement node)
		{
			// Rebuilds the tree recursively in _ns; attributes are copied unchanged, including any
			// namespace declarations.
			var fixedNSElement = new XElement(_ns + node.Name.LocalName, node.Elements().Select(e => FixElementNamespace(e)).Cast<object>().Union(node.Attributes().Cast<object>()));
			// Text is copied only for leaf elements, so mixed text beside child elements is lost.
			if (!node.HasElements) fixedNSElement.SetValue(node.Value);
			return fixedNSElement;
		}

		public XElement ImageXml { get { return _imageXml; } }
		/// <summary>
		/// Throws if the image XML has no Name attribute.
		/// </summary>
		public string Name { get { return _imageXml.Attribute("Name").Value; } }
		public IEnumerable<XElement> ImageProperties
		{
			get
			{
				return new[] {
					new XElement(_ns + "MIMEType", _imageXml.Element(_ns + "MIMEType").Value),
					new XElement(_ns + "Source", "Embedded"),
					new XElement(_ns + "Value", Name)
				};
			}
		}
	}
}
