using Microsoft.Reporting.WinForms;
using System.Xml.Linq;
using System.Linq;
namespace LANRAVO.SSRS.Reports
{
    /// <summary>
    /// An interface representing a row from a datasource provider
    /// </summary>
    public interface IDataSourceRow
    {
        /// <summary>
        /// Implementations return field values as strings; the XML reader returns an empty string
        /// for an unknown field, while the table reader throws.
        /// </summary>
        string this[string fieldName] { get; }
    }
    /// <summary>
    /// An interface for supplying a datasource, given a name and a definition referencing it.
    /// </summary>
    public interface IDataSourceProvider
    {
        /// <summary>
        /// Retrieves a datasource for a given datasource name
        /// </summary>
        ReportDataSource DataSource(string name, XDocument report);
    }
}
