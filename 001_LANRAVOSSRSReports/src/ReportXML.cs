using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Collections;
using Microsoft.Reporting.WinForms;
using System.IO;

namespace LANRAVO.SSRS.Reports
{
    internal class DataTableDataSourceReader : IEnumerable<IDataSourceRow>
    {
        System.Data.DataTable _table;
        public DataTableDataSourceReader(System.Data.DataTable table)
        {
            _table = table;
        }

        #region IEnumerable<IDataSourceRow> Members

        public IEnumerator<IDataSourceRow> GetEnumerator()
        {
            // Rows come from DefaultView, so any sort or row filter set on the view applies; rows
            // it hides are not returned.
            foreach (System.Data.DataRowView row in _table.DefaultView)
                yield return new DataTableDataSourceRow(row);

        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        internal class DataTableDataSourceRow : IDataSourceRow
        {
        System.Data.DataRowView _row;
        public DataTableDataSourceRow(System.Data.DataRowView row)
        {
            _row = row;
        }

            #region IDataSourceRow Members

            public string this[string fieldName]
            {
                get{ 
					// A DBNull value gives an empty string here, but an unknown field name throws
					// instead of returning a default.
					return _row[fieldName].ToString();
				}
            }

            #endregion
        }
    }

    internal class XmlDataSourceReader : IEnumerable<IDataSourceRow>
    {
        Type _recordType;
        XMLDataSource _dataSource;
        public XmlDataSourceReader(XMLDataSource dataSource)
        {
            // The first record's runtime type is used to look up fields for every row, so all
            // records must share that type. An empty source has no rows and no type.
            IEnumerator etor = dataSource.GetEnumerator();
            _recordType = etor.MoveNext() ? etor.Current.GetType() : null;
            _dataSource = dataSource;
        }

        #region IEnumerable<IDataSourceRow> Members

        public IEnumerator<IDataSourceRow> GetEnumerator()
        {
            foreach (object record in _dataSource)
                yield return new XmlDataSourceReaderRow(_recordType, record);
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal class XmlDataSourceReaderRow : IDataSourceRow
        {
            Type _recordType;
            object _record;
            public XmlDataSourceReaderRow(Type recordType, object record)
            {
                _recordType = recordType;
                _record = record;
            }
            #region IDataSourceRow Members

            public string this[string fieldName]
            {
                get {
                	// Property lookup is by exact, case-sensitive name on the first record's type.
                	// A missing property or a null value gives an empty string.
                	System.Reflection.PropertyInfo prop = _recordType.GetProperty(fieldName);
                	if (prop != null) return Convert.ToString(prop.GetValue(_record, null));
                	return "";
                }
            }

            #endregion

        }
        #endregion
    }

    /// <summary>
    /// Common items for use in Report Operations
    /// </summary>
    public class ReportXML
    {
        public static XNamespace NS
        {
            get { return "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition"; }
        }
    }

    /// <summary>
    /// Represents a provider of report-oriented objects
    /// e.g. SubReports, images, sample datasources
    /// </summary>
    public abstract class ReportObjectProvider<T> where T:class
    {
        /// <summary>
        /// Retrieves a report object from the provider (e.g. subreport)
        /// </summary>
        protected abstract T GetReportObject(string name);

    /// <summary>
    /// Sets a fallback object provider
    /// </summary>
        public ReportObjectProvider<T> FallbackProvider {get;set;}

        /// <summary>
        /// Retrieves an object from the provider
        /// </summary>
        public T this[string key]
        {
            get {
                // A null result is the only signal to try the fallback. Fallbacks chain, so a
                // provider must not end up as its own fallback, or a missing key recurses without
                // end.
                T val = GetReportObject(key);
                if (val == null)
                {
                    //No subreport, use fallback
                    if (FallbackProvider == null) /*Nothing else we can do - return null */ 
                        return null;
                    else
                        val = FallbackProvider[key];


                }
                return val;
            }
        }
    }
    /// <summary>
    /// Provides subreports from a directory
    /// </summary>
    public class DirectorySubreportProvider : ReportObjectProvider<XDocument>
    {
        string _dir;
        /// <summary>
        /// Sets the directory to retrieve subreports from
        /// </summary>
        /// <param name="dir">Path to the directory</param>
        public DirectorySubreportProvider(string dir) {
            // Resolved once here, so later changes to the working directory do not change where
            // subreports are found.
            this._dir = Path.GetFullPath(dir); //we have to work with full paths not relative as we look at all reports in this path
        }
        #region ReportObjectProvider<XDocument> Members

        protected override XDocument GetReportObject(string name)
        {
            // Any extension on the name is replaced with .rdl, so "Sales" and "Sales.xml" both map
            // to Sales.rdl. A rooted name makes Combine ignore the directory.
            string filename = Path.ChangeExtension(Path.Combine(_dir, name),"rdl");
            if (System.IO.File.Exists(filename))
            {
                // The file is opened read-only, and the stream is closed once the whole document
                // has been loaded.
                using (System.IO.FileStream f = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // An unreadable or malformed file throws here rather than returning null, so
                    // the fallback is not tried.
                    return XDocument.Load(System.Xml.XmlReader.Create(f));
                }
            }
            else //No subreport available
                return null;
        }

        #endregion
    }
    /// <summary>
    /// Provides Subreports from a Dictionary object
    /// </summary>
    public class DictionarySubreportProvider : ReportObjectProvider<XDocument> 
    {
        private Dictionary<string, XDocument> _subreports;

        /// <summary>
        /// The dictionary is kept by reference, so later changes by the caller show up in lookups.
        /// Its comparer decides whether names are case-sensitive.
        /// </summary>
        public DictionarySubreportProvider(Dictionary<string, XDocument> subreports)
        {
            _subreports = subreports;

        }
        protected override XDocument GetReportObject(string name)
        {
            // A key present with a null value also falls through to the fallback provider.
            if (_subreports.ContainsKey(name)) return _subreports[name];
            else return null;
        }
    }


    public interface IReportImage
    {
        XElement ImageXml { get; }
        string Name { get; }
        IEnumerable<XElement> ImageProperties { get; }
    }

    /// <summary>
    /// Stores Output types for a report
    /// </summary>
    public enum ReportOutputType
    {
        /// <summary>
        /// A Valid output type has yet to be set.
        /// </summary>
        Unset,
        /// <summary>
        /// Output as JPEG
        /// </summary>
        JPEG,
        /// <summary>
        /// Output as PNG
        /// </summary>
        PNG,
        /// <summary>
        /// Output as TIFF
        /// </summary>
        TIFF,
        /// <summary>
        /// Output as Bitmap
        /// </summary>
        BMP,
        /// <summary>
        /// Output as PDF
        /// </summary>
        PDF, 
        /// <summary>
        /// Output as Excel
        /// </summary>
        Excel
    }
}
