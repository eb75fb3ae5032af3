/*
 * Extension methods that edit an RDL document in place. One embeds an image, and the other makes a
 * report element use an embedded image as its background. Both replace any earlier entry rather
 * than adding a second one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace LANRAVO.SSRS.Reports
{
	public static class XDocumentReportExtensions
	{
		public static void EmbedImage(this XDocument report, IReportImage image)
		{
			var ns = report.Root.Name.Namespace;
			
			var rootEmbeddedImages = report.Root.Element(ns + "EmbeddedImages");
			// When there is no EmbeddedImages element, one is created as the root's first child.
			if (rootEmbeddedImages != null)
			{
				// An image with the same Name is removed before the new one is added, and elements
				// without a Name compare as empty. SingleOrDefault throws if several match.
				var existingRI = rootEmbeddedImages.Elements().SingleOrDefault(e => (e.Attribute("Name") ?? new XAttribute("Name", "")).Value == image.Name);
				if (existingRI != null)
					existingRI.Remove();
				rootEmbeddedImages.Add(image.ImageXml);
			}
			else
				report.Root.AddFirst(new XElement(ns + "EmbeddedImages", image.ImageXml));
		}

		public static void SetBackgroundImage(this XElement reportElement, IReportImage image)
		{
			var ns = reportElement.Name.Namespace;
			var style = reportElement.Element(ns + "Style");
			if (style != null)
			{
				var backgroundImage = style.Element(ns + "BackgroundImage");
				if (backgroundImage != null)
				{
					foreach (var prop in image.ImageProperties)
					{
						// Properties are matched by full element name. Calling AddAfterSelf before
						// Remove keeps the replacement at the old position.
						var existingProp = backgroundImage.Element(prop.Name);
						if (existingProp != null) {
							existingProp.AddAfterSelf(prop);
							existingProp.Remove();
						} else
							backgroundImage.Add(prop);
					}					
				}
				else
					style.Add(new XElement(ns + "BackgroundImage", image.ImageProperties));
			}
			else {
				reportElement.Add(new XElement(ns + "Style", new XElement(ns + "BackgroundImage", image.ImageProperties)));
			}
		}
	}
}
