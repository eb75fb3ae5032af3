/*
 * Holds report parameter values and derives default values from report data. ReportParameterValue
 * carries a name, a type name and either a single Value or, for multi-value parameters, a Values
 * array. ReportParameterValueSource reads a parameter's definition and, when its default value
 * refers to a data set, finds the ReportDataSource of the same name, reads it through
 * DataSourceReader and takes the referenced field from its rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{
    public class ReportParameterValue
    {
        public ReportParameterValue(string name, string value)
        {
            Name = name;
            Value = value;
            Type = "String";
        }

        public ReportParameterValue(string name, int value)
        {
            Name = name;
            Value = value.ToString();
            Type = "Integer";
        }

        public ReportParameterValue(string name, float value)
        {
            Name = name;
            // Numbers are formatted by ToString under the current culture, so 1.5f may become
            // '1,5'.
            Value = value.ToString();
            Type = "Float";
        }

        public ReportParameterValue()
        {
            NeedsParentToProvideValue = false;
        }

        public string Name { get; set; }
        public string Value { get; set; }
        public string[] Values { get; set; }
        public string Type { get; set; }

        public bool IsMultiValue
        {
            // Only Values decides this: a non-null Values array makes the parameter multi-value
            // even if Value is also set.
            get { return Values != null; }
        }

        public bool NeedsParentToProvideValue { get; set; }
    }

    public class ReportParameterValueSource
    {
        private readonly IEnumerable<ReportDataSource> _reportDataSources;

        public ReportParameterValueSource(IEnumerable<ReportDataSource> dataSources)
        {
            _reportDataSources = dataSources;
        }

        public ReportParameterValue GetParameterValue(XElement parameterDescription,
                                                      XElement dataSetsDescriptions)
        {
            // The namespace comes from the data sets element and is used for every lookup,
            // including those inside the parameter element.
            var ns = dataSetsDescriptions.Name.Namespace;
            // Read outside the try, so a missing Name attribute throws NullReferenceException
            // without the wrapper that names the parameter.
            var name = parameterDescription.Attribute("Name").Value;

            try
            {
                var dataType = parameterDescription.Element(ns + "DataType").Value;
                var dsr = parameterDescription.Elements(ns + "DefaultValue").Elements(ns + "DataSetReference")
                    .FirstOrDefault();
                // With no DataSetReference the parameter gets an empty string Value of its
                // declared type rather than an error.
                if (dsr == null)
                {
                    return new ReportParameterValue {Name = name, Value = "", Type = dataType};
                }

                var fieldName = dsr.Element(ns + "ValueField").Value;
                var dataSetName = dsr.Element(ns + "DataSetName").Value;

                // First throws when no DataSet has this name; like every failure in this block it
                // is rewrapped below with the parameter name and the original as InnerException.
                fieldName = MapFieldName(fieldName,
                                         dataSetsDescriptions.Elements(ns + "DataSet").First(e => e.Attribute("Name").Value == dataSetName),
                                         ns);

                // Data sources are matched by name against the data set name, so the two must be
                // named alike.
                var dataSource = _reportDataSources.First(ds => ds.Name == dataSetName);
                // MultiValue counts only when the element exists and its text is 'true' in any
                // letter case.
                var multiValue = parameterDescription.Element(ns + "MultiValue") != null &&
                                 parameterDescription.Element(ns + "MultiValue").Value.ToLower() == "true";

                return GetParameterValue(DataSourceReader.Create(dataSource), name, dataType, multiValue, fieldName);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("Could not find a value for parameter '{0}'.", name), e);
            }
        }

        private ReportParameterValue GetParameterValue(IEnumerable<IDataSourceRow> dataSource, string name, string type,
                                                       bool multiValue,
                                                       string fieldName)

        {
            // Multi-value takes the field from every row in order; otherwise only the first row is
            // read, and an empty source makes First throw, which the caller wraps.
            if (multiValue)
            {
                var values = dataSource.Select(r => r[fieldName]).ToList();
                return new ReportParameterValue {Name = name, Values = values.ToArray(), Type = type};
            }
            var value = dataSource.First()[fieldName];

            return new ReportParameterValue {Name = name, Value = value, Type = type};
        }

        /// <summary>
        /// Translates a report field name to the data field it is bound to, returning the name
        /// unchanged when there is no Fields element or matching Field; e.g. a Field
        /// Name='Customer' with DataField 'CustName' maps 'Customer' to 'CustName'.
        /// </summary>
        private string MapFieldName(string oldName, XElement dataSetDescription, XNamespace ns)
        {
            if (dataSetDescription == null)
                return oldName;

            if (dataSetDescription.Element(ns + "Fields") == null)
                return oldName;

            if (dataSetDescription.Element(ns + "Fields").Elements().FirstOrDefault(e => e.Attribute("Name").Value == oldName) == null)
                return oldName;

            return dataSetDescription.Element(ns + "Fields").Elements().First(e => e.Attribute("Name").Value == oldName).Element(ns + "DataField").Value;
        }
    }
}
