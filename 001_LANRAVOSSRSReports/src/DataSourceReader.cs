/*
 * Picks a row reader for a report data source by the runtime type of its Value, so callers can
 * read XML and DataTable sources as one IDataSourceRow sequence.
 */
using System.Collections.Generic;
using System.Data;
using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{
    public static class DataSourceReader
    {
        public static IEnumerable<IDataSourceRow> Create(ReportDataSource dataSource)
        {
            // A null Value matches neither test and reaches the else branch, where GetType throws
            // NullReferenceException.
            if (dataSource.Value is XMLDataSource)
                return new XmlDataSourceReader(dataSource.Value as XMLDataSource);
            else if (dataSource.Value is DataTable)
                return new DataTableDataSourceReader(dataSource.Value as DataTable);
            else
                throw new System.Exception("Unknown data source type: "+dataSource.Value.GetType());
        }
    }
}
