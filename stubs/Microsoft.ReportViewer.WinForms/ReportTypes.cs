// A stand-in for the report viewer's types around LocalReport (Microsoft.Reporting.WinForms),
// which NuGet does not serve: only the members that LANRAVO.SSRS.Reports calls.
using System.Collections.Generic;

namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public object Value { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value) : this(name, new[] { value }) { }

        public ReportParameter(string name, string[] values)
        {
            Name = name;
            Values = values;
        }

        internal string Name { get; private set; }
        internal string[] Values { get; private set; }
    }

    /// <summary>
    /// Empty here, unlike the report viewer's Warning, which carries a code, a message and a
    /// severity.
    /// </summary>
    public class Warning { }

    public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

    public class SubreportProcessingEventArgs : System.EventArgs
    {
        internal SubreportProcessingEventArgs(string reportPath)
        {
            ReportPath = reportPath;
            DataSources = new List<ReportDataSource>();
        }

        public string ReportPath { get; private set; }
        public IList<ReportDataSource> DataSources { get; private set; }
    }
}
