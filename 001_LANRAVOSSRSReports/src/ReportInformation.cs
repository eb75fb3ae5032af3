/*
 * Wraps one RDL report document and, while it is built, loads its data sources, resolves its
 * parameter values and builds the same information for each Subreport it contains, recursively.
 * The constructor keeps a fixed order. Data sources come first, because parameter values are
 * resolved from them. Subreports come last, because that step reads this report's parameters and
 * edits the XML. The edits are made in place on the XDocument passed in, so the caller's document
 * gains Subreport parameter bindings and extra ReportParameter declarations. ReportDefinition then
 * serializes the edited XML for the report viewer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{
	public class ReportInformation
	{
		/// <summary>
		/// Taken from the root element and prefixed to every element name looked up or created, so
		/// lookups match the document's own RDL namespace.
		/// </summary>
		readonly XNamespace ns;

		XDocument _reportXml;

		/// <summary>
		/// Serializes the current XML into a new MemoryStream on every read, so edits made during
		/// construction are included. The writer is disposed first so it flushes, and the stream is
		/// rewound to 0 before it is returned; the caller owns the stream.
		/// </summary>
		public Stream ReportDefinition { get {
			var reportStream = new MemoryStream();
			using (var reportXmlWriter = XmlWriter.Create(reportStream)) {
				_reportXml.WriteTo(reportXmlWriter);
			}
			reportStream.Seek(0, SeekOrigin.Begin);
			return reportStream;
		} }

		public IEnumerable<ReportDataSource> DataSources { get; private set;	}
		public IEnumerable<ReportParameterValue> Parameters { get; private set; }
		public IDictionary<string, ReportInformation> SubReports { get; private set; }

		public ReportInformation(XDocument reportDefinition, IDataSourceProvider dataSources, ReportObjectProvider<XDocument> subreportProvider)
		{
			_reportXml = reportDefinition;

			ns = _reportXml.Root.Name.Namespace;
			InitializeDataSources(dataSources);
			InitializeParameters();
			InitializeSubreports(subreportProvider, dataSources);
		}

		#region Private Methods

		void InitializeDataSources(IDataSourceProvider data)
		{
			// Each DataSet's Name is passed to the provider, and any null results are dropped.
			// ToList runs the provider calls once here rather than on every enumeration.
			var dataSources = _reportXml
				.Descendants(ns + "DataSet").Attributes("Name")
				.Select(a => a.Value);
			DataSources = dataSources
				.Select(n => data.DataSource(n, _reportXml))
				.Where(n => n != null)
				.ToList();
		}

		void InitializeParameters()
		{
			Parameters = GetParameterValues(DataSources);
		}

		/// <summary>
		/// Resolve the report parameters (defined by the report XML) to
		/// the corresponding value from the data sources.
		/// </summary>
		/// <param name="dataSources"></param>
		/// <returns></returns>
		IEnumerable<ReportParameterValue> GetParameterValues(IEnumerable<ReportDataSource> dataSources)
		{
			var pvs = new ReportParameterValueSource(dataSources);
			var reportParameters = _reportXml.Root.Element(ns + "ReportParameters");
			// A report without a ReportParameters element yields an empty list rather than null.
			if (reportParameters != null)
				return reportParameters.Elements(ns + "ReportParameter")
					.Select(e => pvs.GetParameterValue(e, _reportXml.Root.Element(ns + "DataSets")))
					.ToList();
			return new ReportParameterValue[] { };
		}

		void InitializeSubreports(ReportObjectProvider<XDocument> subreportProvider, IDataSourceProvider dataSources)
		{
			SubReports = new Dictionary<string, ReportInformation>();
			var subreports = _reportXml.Descendants(ns + "Subreport");
			foreach (var subreport in subreports)
			{
				var subreportPath = subreport.Element(ns + "ReportName").Value;
				var subreportXml = subreportProvider[subreportPath];
				if (subreportXml == null)
					throw new Exception(string.Format("Could not find a definition for subreport '{0}'", subreportPath));

				// The child gets the same providers, so its own nested subreports are resolved
				// before this loop moves on.
				var sri = new ReportInformation(subreportXml, dataSources, subreportProvider);
				// Dictionary.Add throws if the same ReportName appears in two Subreport elements
				// of this report.
				SubReports.Add(subreportPath, sri);

				// Have to manually add the parameters. If we don't do this, the designer
				// won't compile because it assumes that values will be set for all
				// parameters.
				if (sri.Parameters.Count() > 0)
				{
					var parameters = subreport.Element(ns + "Parameters");
					if (parameters == null)
					{
						parameters = new XElement(ns + "Parameters");
						subreport.Add(parameters);
					}
					foreach (var p in sri.Parameters.ToList())
					{
						var allParameters = parameters.Elements(ns + "Parameter");
						// A parameter already bound in the Subreport element is left as it is and
						// not flagged. Otherwise a binding to the parent's parameter of the same
						// name is added and the parameter is flagged. For example, a parameter
						// Year gets a Value of =Parameters!Year.Value.
						if (allParameters.SingleOrDefault(pn => pn.Attribute("Name").Value == p.Name) != null)
							continue;
						parameters.Add(
							new XElement(ns + "Parameter", new XAttribute("Name", p.Name),
								new XElement(ns + "Value", "=Parameters!" + p.Name + ".Value")
							)
						);
						p.NeedsParentToProvideValue = true;
					}
				}
			}

			// Add any parameters from subreports that were not defined in our parameters.
			// This will let existing subreports continue to work without requiring the
			// users to add new parameters to their templates.
			var missingSubreportParameters = SubReports
					.SelectMany(s => s.Value.Parameters)
					.Where(p => p.NeedsParentToProvideValue);
			// Flagged names this report already declares are skipped. The rest are declared below
			// with an empty prompt, blanks allowed, and the child's data type and multi-value
			// setting. They go into the XML only, not into Parameters.
			missingSubreportParameters = missingSubreportParameters.Where(n => !Parameters.Select(p => p.Name).Contains(n.Name));
			var missingParametersToAdd = missingSubreportParameters
				.Select(n => new XElement(ns + "ReportParameter",
					new XAttribute("Name", n.Name),
					new XElement(ns + "DataType", n.Type),
					new XElement(ns + "Prompt", ""),
					new XElement(ns + "AllowBlank", true),
					new XElement(ns + "MultiValue", n.IsMultiValue)
				)
			);
			// The query is lazy, so Count and the loop each build their own elements; only the
			// loop's copies are added.
			if (missingParametersToAdd.Count() > 0)
			{
				var reportParameters = _reportXml.Root.Element(ns + "ReportParameters");
				if (reportParameters == null)
				{
					reportParameters = new XElement(ns + "ReportParameters");
					_reportXml.Root.Add(reportParameters);
				}
				foreach (var mp in missingParametersToAdd)
					reportParameters.Add(mp);
			}
		}
		#endregion
	}
}
