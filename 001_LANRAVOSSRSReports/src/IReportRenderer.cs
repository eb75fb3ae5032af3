using System.Xml.Linq;
using Microsoft.Reporting.WinForms;
namespace LANRAVO.SSRS.Reports
{
    /// <summary>
    /// An interface for an SSRS Report Render
    /// </summary>
    public interface IReportRenderer
    {
        /// <summary>
        /// The type of output to render - must be set before Render is called.
        /// </summary>
        ReportOutputType OutputType { get; set; }
        /// <summary>
        /// An XDocument representing the RDL containing the report design to render
        /// </summary>
        XDocument TemplateFile { get; set; }
        /// <summary>
        /// The location on the local file system to save the outputted file
        /// </summary>
        string OutputFile { get; set; }
        /// <summary>
        /// The Datasource provider to use for binding the template to
        /// </summary>
        IDataSourceProvider DataSources { get; set; }
        /// <summary>
        /// A Subreport provider for the report
        /// </summary>
        ReportObjectProvider<XDocument> SubReports { get; set; }

        /// <summary>
        /// The margins to use for the full rendering (in mm)
        /// </summary>
        Margins Margins { get; set; }

        /// <summary>
        /// The size of the final page (in mm) 
        /// </summary>
        PageSize PageSize { get; set; }

        /// <summary>
        /// Render the report with the specified settings
        /// </summary>
        void Render();
    }
}
