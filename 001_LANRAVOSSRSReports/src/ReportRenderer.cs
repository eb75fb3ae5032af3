/*
 * Renders an RDL template to a file through a LocalReport. Render checks its inputs, then
 * InitializeReport builds a ReportInformation tree from the template. It loads the main definition
 * and every nested subreport definition, adds the data sources and sets the merged parameters.
 * RenderReport then produces the bytes in the chosen format, and they are written to OutputFile.
 * Subreport data is supplied later, during rendering, by the SubreportProcessing handler, which
 * looks subreports up by path in the flattened map kept from InitializeReport.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Linq;

using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{
	public class ReportRenderer : IReportRenderer
	{
		readonly XNamespace ns = ReportXML.NS;
		LocalReport _report;
		ReportInformation _reportInfo;
		Dictionary<string,ReportInformation> _allSubreports;

		public ReportRenderer()
		{
			OutputType = ReportOutputType.Unset;
			SubReports = new DictionarySubreportProvider(new Dictionary<string,XDocument>());
		}

		public ReportOutputType OutputType { get; set; }
		public XDocument TemplateFile { get; set; }
		public string OutputFile { get; set;}
		public IDataSourceProvider DataSources { get; set; }
		public ReportObjectProvider<XDocument> SubReports { get; set; }
		public Margins Margins { get; set; }
		public PageSize PageSize { get; set; }

		public void Render()
		{
			if (TemplateFile == null)
				throw new ArgumentNullException("ReportTemplateFile");
			if (DataSources == null)
				throw new ArgumentNullException("ReportDataSource");
			if (OutputFile == null)
				throw new ArgumentNullException("ReportOutputFile");
			if (!Path.IsPathRooted(OutputFile))
				throw new ArgumentException("Path must be absolute", "OutputFile");

			InitializeReport();
			var result = RenderReport();
			// OutputFile itself is changed when it has no extension: the type's FileExtension is
			// appended, so C:\out\report might become C:\out\report.pdf. FileMode.Create
			// overwrites any existing file.
			if(String.IsNullOrEmpty(Path.GetExtension(OutputFile)))
				OutputFile += "." + OutputType.FileExtension();
			using (var fstream = File.Open(OutputFile, FileMode.Create))
				fstream.Write(result, 0, result.Length);
		}

		byte[] RenderReport()
		{
			string mimeType, encoding, extension;
			string deviceInfo = DeviceInfo();
			Warning[] warnings;
			string[] streamIds;

			// All image output types use the IMAGE renderer, and the specific format travels in
			// DeviceInfo's OutputFormat. Other types pass their enum name as the format.
			return _report.Render(
					OutputType.IsImageType() ? "IMAGE" : OutputType.ToString(),
					deviceInfo,
					out mimeType, out encoding, out extension, out streamIds, out warnings);
		}

		string DeviceInfo()
		{
			if (OutputType == ReportOutputType.Unset)
				throw new Exception("Report output type not set");

			var deviceInfo = "<DeviceInfo>" +
				"  <OutputFormat>" + OutputType + "</OutputFormat>" +
				"  <StartPage>0</StartPage>";

			// Margins and page size are written only when they are set; otherwise the renderer's
			// own values apply.
			if (this.Margins != null) {
				// The invariant culture keeps a decimal point in the inch values whatever the
				// thread culture is. For example, a top margin of 0.5 gives
				// <MarginTop>0.5in</MarginTop>.
				deviceInfo += String.Format(CultureInfo.InvariantCulture, @"<MarginTop>{0}in</MarginTop><MarginLeft>{1}in</MarginLeft><MarginRight>{2}in</MarginRight><MarginBottom>{3}in</MarginBottom>",
			    	this.Margins.top,
					this.Margins.left,
					this.Margins.right,
					this.Margins.bottom);
			}
			if (this.PageSize != null)
			{
				deviceInfo += String.Format(CultureInfo.InvariantCulture, @"<PageHeight>{0}in</PageHeight><PageWidth>{1}in</PageWidth>",
				                            this.PageSize.height,
				                            this.PageSize.width
				);
			}
			deviceInfo += "</DeviceInfo>";

			return deviceInfo;
		}

		void InitializeReport()
		{
			_reportInfo = new ReportInformation(TemplateFile, DataSources, SubReports);

			_report = new LocalReport();
			_report.EnableExternalImages = true;

			// The definition is read after ReportInformation has added its parameter bindings and
			// declarations, so those are part of what is loaded.
			_report.LoadReportDefinition(_reportInfo.ReportDefinition);
			_report.SubreportProcessing += RenderSubreport;
			
			foreach (var ds in _reportInfo.DataSources)
				_report.DataSources.Add(ds);

			// Subreports at every depth are loaded by path into this one LocalReport, because
			// nested subreports are resolved through it as well.
			_allSubreports = FlattenedSubreports(_reportInfo);
			foreach (var ri in _allSubreports)
			{
				_report.LoadSubreportDefinition(ri.Key, ri.Value.ReportDefinition);
				// Sigh. Because of the manner in which ReportDefinition is exposed to
				// to the ReportInformation class, each call to it regenerates the stream,
				// which in turn resets the position of the stream to 0. To be consistent with
				// how the main report's stream is handled, rewind the stream here.
				ri.Value.ReportDefinition.Seek(0, System.IO.SeekOrigin.Begin);
			}
				

			// Filter the parameters of this report and the parameters of the
			// subreports to find unique parameters and those that our subreports
			// needed from their parent.
			var parameters = _reportInfo.Parameters.ToDictionary(p => p.Name);
			// The parent's parameters win. A flagged subreport parameter is added only when no
			// parameter of that name exists yet, and only direct subreports are checked.
			// ToDictionary above throws if the report declares a name twice.
			var parentProvidedSubreportParameters =
				_reportInfo.SubReports.Values
					.SelectMany(sr => sr.Parameters)
					.Where(p => p.NeedsParentToProvideValue);
			foreach (var p in parentProvidedSubreportParameters)
			{
				if (!parameters.ContainsKey(p.Name))
					parameters.Add(p.Name, p);
			}
			
			// Multi-value parameters pass their Values list, and the others pass their single
			// Value.
			_report.SetParameters(parameters.Values.Select(p => p.IsMultiValue ? new ReportParameter(p.Name, p.Values) : new ReportParameter(p.Name, p.Value)));
		}

		static Dictionary<string,ReportInformation> FlattenedSubreports(ReportInformation parent)
		{
			// Joins the direct subreports with those found recursively below them. Union drops
			// identical pairs, but ToDictionary throws if one path maps to two different
			// ReportInformation objects.
			return parent.SubReports.Union(
				parent.SubReports.SelectMany(sr => FlattenedSubreports(sr.Value))
			).ToDictionary(p => p.Key, p => p.Value);
		}

		void RenderSubreport(object sender, SubreportProcessingEventArgs reportArgs)
		{
			// The indexer throws KeyNotFoundException for a path that InitializeReport did not
			// load. The data sources are added again each time the event fires.
			var subreportInfo = _allSubreports[reportArgs.ReportPath];
			foreach (var ds in subreportInfo.DataSources)
				reportArgs.DataSources.Add(ds);
		}
	}
}
