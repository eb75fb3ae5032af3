/*
 * Runs SQLDataSourceProvider against a separate local server process that the test starts, and
 * checks what reaches that server for a plain query, a stored procedure and a query without
 * parameters. The assertions expect each command to come back as one row echoing its command text
 * and its parameter values, so the test sees exactly which values were bound. The same provider
 * then feeds a PDF render, which shows that a report parameter takes its value from a data set
 * row.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LANRAVO.SSRS.Reports;
using Xunit;

namespace ReportTool.Tests
{
    // SQLDataSourceProvider against the SQL Server stand-in, started on a free port of 127.0.0.1.
    public class SqlDataSourceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own server process;
        /// standard output is redirected because the test reads the listening port from it.
        /// </summary>
        readonly Process _server = Process.Start(new ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerStandIn.exe") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });

        public void Dispose()
        {
            // Kill comes before Dispose because Dispose only releases the process handle and would
            // leave the server running.
            _server.Kill();
            _server.Dispose();
        }

        [Fact]
        public void QueriesAndProceduresRunWithTheirParametersAndFeedTheReport()
        {
            var report = Rdl.Report("<DataSets>" +
                "<DataSet Name='Orders'><Query><CommandText>SELECT Customer FROM Orders WHERE Customer = @Customer AND Region = @Region</CommandText><QueryParameters>" +
                "<QueryParameter Name='@Customer'><Value>=Parameters!Customer.Value</Value></QueryParameter>" +
                "<QueryParameter Name='@Region'><Value>=Parameters!Region.Value</Value></QueryParameter></QueryParameters></Query></DataSet>" +
                "<DataSet Name='Totals'><Query><CommandType>StoredProcedure</CommandType><CommandText>GetTotals</CommandText><QueryParameters>" +
                "<QueryParameter Name='@Year'><Value>=Parameters!Year.Value</Value></QueryParameter>" +
                "<QueryParameter Name='@Quarter'><Value>=Parameters!Quarter.Value</Value></QueryParameter></QueryParameters></Query></DataSet>" +
                "<DataSet Name='All'><Query><CommandText>SELECT Customer FROM Orders</CommandText></Query></DataSet>" +
                "</DataSets><ReportParameters>" + Rdl.Parameter("Shown", "Orders", "Customer") + "</ReportParameters>");
            var port = _server.StandardOutput.ReadLine().Split(':').Last();
            // Region gets no value at all and Quarter an explicit null, so the assertions below
            // can tell an unsupplied parameter from a null one.
            var provider = new SQLDataSourceProvider("Server=127.0.0.1," + port + ";User ID=report;Password=report",
                new[] { new ReportParameterValue("Customer", "Smith"), new ReportParameterValue("Year", 2026), new ReportParameterValue("Quarter", (string)null) });
            // Single makes the test fail unless the data set yields exactly one row.
            Func<string, DataRow> row = dataSet => ((DataTable)provider.DataSource(dataSet, report).Value).Rows.Cast<DataRow>().Single();

            var orders = row("Orders");
            Assert.Equal("SELECT Customer FROM Orders WHERE Customer = @Customer AND Region = @Region", orders["CommandText"]);
            Assert.Equal("Smith", orders["Customer"]);
            // Region was never supplied, and it reaches the server as an empty string rather than
            // a null.
            Assert.Equal("", orders["Region"]);
            var totals = row("Totals");
            Assert.Equal("GetTotals", totals["CommandText"]);
            // The integer 2026 comes back as the text 2026.
            Assert.Equal("2026", totals["Year"]);
            // The explicit null for Quarter comes back as DBNull, unlike the empty string for the
            // unsupplied Region.
            Assert.Equal(DBNull.Value, totals["Quarter"]);
            var all = row("All");
            Assert.Equal("SELECT Customer FROM Orders", all["CommandText"]);

            var output = Rdl.TempFile("report.pdf");
            new ReportRenderer { TemplateFile = report, DataSources = provider, OutputFile = output, OutputType = ReportOutputType.PDF }.Render();
            // Shown was declared with Orders and Customer, and no Shown value was passed to the
            // provider, so Smith can only come from the Orders row.
            Assert.Contains("Parameter Shown: Smith", ToolTests.PdfText(output));
        }
    }
}
