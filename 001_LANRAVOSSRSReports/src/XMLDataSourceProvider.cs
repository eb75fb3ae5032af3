/*
 * Supplies data sets from one XML document. Each report DataSet's CommandText is read as an XML
 * query and paired with the whole document in an XMLDataSource.
 */
using System;
using System.Linq;
using System.Security.Permissions;
using System.Xml.Linq;

using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{
	public class XMLDataSourceProvider : IDataSourceProvider
	{
		#region Private Fields

		XDocument _data;
		
		#endregion

		#region Constructor

		public XMLDataSourceProvider(XDocument data) {
			_data = data;
		}

		#endregion
		#region Implementation

		public ReportDataSource DataSource(string name, XDocument report)
		{
			var ns = report.Root.Name.Namespace;
			var dataset = report
				.Descendants(ns + "DataSet")
				.FirstOrDefault(dsn => dsn.Attribute("Name").Value == name);

			// Returns null when the report has no DataSet of that name, and ReportInformation
			// drops such results.
			if (dataset == null) return null;

			var xmlDs = new XMLDataSourceDescription();
			xmlDs.Name = name;
			// XElement.Parse throws if the CommandText is not well-formed XML.
			xmlDs.Query = XElement.Parse(dataset.Element(ns + "Query").Element(ns + "CommandText").Value);

			return MakeDataSource(xmlDs, _data);
		}

		ReportDataSource MakeDataSource(XMLDataSourceDescription description, XDocument xmlData)
		{
			return new ReportDataSource(description.Name, new XMLDataSource(xmlData, description.Query));
		}

		#endregion
	}
}
