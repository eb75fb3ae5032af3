/*
 * Supplies string-built RDL in the library's namespace for the tests. Report wraps content and
 * report items in a Report root, while DataSet, Parameter and Subreport return fragments to splice
 * into it as text. Records reads one data set's rows through XMLDataSourceProvider, and TempFile
 * gives each call a fresh directory.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LANRAVO.SSRS.Reports;

namespace ReportTool.Tests
{
    // Builds the templates and data the library tests hand in, as a caller of the library does.
    static class Rdl
    {
        internal static readonly XNamespace Ns = ReportXML.NS;

        internal static XDocument Report(string content, string reportItems = "")
        {
            return XDocument.Parse("<Report xmlns='" + Ns + "'>" + content + "<Body><ReportItems>" + reportItems + "</ReportItems></Body></Report>");
        }

        internal static string DataSet(string name, string elementPath, string fields = "")
        {
            // Converting the XText to a string escapes the inner Query markup, so CommandText
            // holds the query as text rather than as child elements.
            return "<DataSet Name='" + name + "'><Query><CommandText>" + new XText("<Query><ElementPath>" + elementPath +
                "</ElementPath></Query>") + "</CommandText></Query>" + fields + "</DataSet>";
        }

        internal static string Parameter(string name, string dataSet, string field, bool multiValue = false)
        {
            // The bool is concatenated as "True" or "False".
            return "<ReportParameter Name='" + name + "'><DataType>String</DataType><DefaultValue><DataSetReference><DataSetName>" +
                dataSet + "</DataSetName><ValueField>" + field + "</ValueField></DataSetReference></DefaultValue><MultiValue>" +
                multiValue + "</MultiValue></ReportParameter>";
        }

        internal static string Subreport(string name)
        {
            return "<Subreport Name='" + name + "'><ReportName>" + name + "</ReportName></Subreport>";
        }

        // The records of one data set, each as "Field=value" pairs in field order.
        internal static string[] Records(XDocument report, string dataSet, string xml)
        {
            var records = (XMLDataSource)new XMLDataSourceProvider(XDocument.Parse(xml)).DataSource(dataSet, report).Value;
            return records.Cast<object>().Select(r => string.Join("; ",
                r.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(r, null)))).ToArray();
        }

        internal static string TempFile(string name)
        {
            // A new GUID-named folder on each call keeps the outputs of different tests apart,
            // even when they share a file name such as "report.pdf".
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString())).FullName, name);
        }
    }
}
