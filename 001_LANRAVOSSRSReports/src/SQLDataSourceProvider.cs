/*
 * Supplies report data sets from SQL Server. For a DataSet name it finds that DataSet in the RDL,
 * builds a SqlCommand from its Query, binds the query parameters from the values given at
 * construction and fills a DataTable. Every command shares one SqlConnection, and
 * SqlDataAdapter.Fill opens and closes it when it is closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Reporting.WinForms;

namespace LANRAVO.SSRS.Reports
{

	public class SQLDataSourceProvider : IDataSourceProvider
	{
		#region Private Fields

		SqlConnection _connection;
		Dictionary<string, ReportParameterValue> _parameters;

		#endregion
		#region Constructor

		public SQLDataSourceProvider(string connectionString, IEnumerable<ReportParameterValue> parameters)
		{
			_connection = new SqlConnection(connectionString);
			_parameters = new Dictionary<string, ReportParameterValue>();

			// Dictionary.Add throws if two parameters share a name.
			foreach (var p in parameters)
				_parameters.Add(p.Name, p);
		}

		#endregion

		#region Implementation

		public ReportDataSource DataSource(string name, XDocument report)
		{
			var command = GetDatasourceCommand(name, report);
			var dataTable = new DataTable();
			var dataAdapter = new SqlDataAdapter(command);
			dataAdapter.Fill(dataTable);
			return new ReportDataSource(name, dataTable);
		}

		SqlCommand GetDatasourceCommand(string name, XDocument report)
		{
			var ns = report.Root.Name.Namespace;
			// First throws when no DataSet has that name, unlike the XML provider, which returns
			// null.
			var dataset = report
				.Descendants(ns + "DataSet")
				.First(n => n.Attribute("Name").Value == name);

			var command = new SqlCommand();

			var query = dataset.Element(ns + "Query");
			var commandText = query.Element(ns + "CommandText").Value;
			// A query without a QueryParameters element has no parameters.
			var queryParameters = query.Elements(ns + "QueryParameters").Elements(ns + "QueryParameter");

			// Only a CommandType of StoredProcedure switches modes; a missing CommandType or any
			// other value is sent as text.
			if (query.Element(ns + "CommandType") != null && query.Element(ns + "CommandType").Value == "StoredProcedure")
			{
				command.CommandType = System.Data.CommandType.StoredProcedure;

				foreach (var n in queryParameters)
				{
					var p = GetParameterSource(n);
					// Stored procedure parameters take their name from the node's first attribute
					// and pass a null value on as a database NULL.
					var sqlParameter = new SqlParameter(n.Attributes().First().Value, SqlDbType.NVarChar) {Value = (object)p.Value ?? DBNull.Value};
					command.Parameters.Add(sqlParameter);
				}
			}
			else
			{
				foreach (var n in queryParameters)
				{
					var p = GetParameterSource(n);
					var parameter = n.Attribute("Name").Value;
					// In text queries a null value is sent as an empty string rather than as NULL.
					command.Parameters.Add(new SqlParameter(parameter, SqlDbType.NVarChar) {Value = p.Value ?? ""});
				}
			}

			command.CommandText = commandText;
			command.Connection = _connection;
			return command;
		}

		ReportParameterValue GetParameterSource(XElement parameterNode)
		{
			var ns = parameterNode.Name.Namespace;
			var source = parameterNode.Element(ns + "Value").Value;
			var parameterName = source.Replace("=Parameters!", "").Replace(".Value", "");
			// A value is bound only when it has exactly the form =Parameters!Name.Value and Name
			// is known; for example, =Parameters!Year.Value gives Year. Anything else, such as
			// another expression or an unknown name, yields a new parameter with an empty value.
			if ("=Parameters!" + parameterName + ".Value" == source && _parameters.ContainsKey(parameterName))
				return _parameters[parameterName];

			return new ReportParameterValue(parameterName, "");
		}

		#endregion
	}
}
