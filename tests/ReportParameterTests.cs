using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LANRAVO.SSRS.Reports;
using Xunit;

namespace ReportTool.Tests
{
    // Report parameters resolved by ReportInformation from the data sets, and handed on by ReportRenderer.
    public class ReportParameterTests
    {
        /// <summary>
        /// Two orders: Id 1 with customer Smith, then Id 2 with Jones. A single-value parameter is
        /// expected to take the first, so "1" or "Smith".
        /// </summary>
        const string Orders = "<Orders><Order><Id>1</Id><Customer>Smith</Customer></Order><Order><Id>2</Id><Customer>Jones</Customer></Order></Orders>";
        /// <summary>
        /// The field Buyer reads the element Customer, so a parameter that names Buyer can only get
        /// "Smith" by going through the DataField mapping.
        /// </summary>
        static readonly string OrdersDataSet = Rdl.DataSet("Orders", "Orders/Order",
            "<Fields><Field Name='Id'><DataField>Id</DataField></Field><Field Name='Buyer'><DataField>Customer</DataField></Field></Fields>");

        static ReportParameterValue Resolve(string parameter, string xml = Orders)
        {
            var report = Rdl.Report("<DataSets>" + OrdersDataSet + "</DataSets><ReportParameters>" + parameter + "</ReportParameters>");
            // Single() also fails the test if resolution yields anything other than exactly one
            // parameter.
            return new ReportInformation(report, new XMLDataSourceProvider(XDocument.Parse(xml)), null).Parameters.Single();
        }

        [Fact]
        public void ASingleValueComesFromTheFirstRow()
        {
            var value = Resolve(Rdl.Parameter("FirstId", "Orders", "Id"));
            Assert.Equal("1", value.Value);
            Assert.False(value.IsMultiValue);
        }

        [Fact]
        public void AMultiValueComesFromEveryRow()
        {
            Assert.Equal(new[] { "1", "2" }, Resolve(Rdl.Parameter("Ids", "Orders", "Id", multiValue: true)).Values);
            // "<Root/>" has no Orders/Order elements, so a multi-value parameter gets an empty
            // list rather than an error.
            Assert.Empty(Resolve(Rdl.Parameter("Ids", "Orders", "Id", multiValue: true), "<Root/>").Values);
        }

        [Fact]
        public void TheFieldNameIsMappedThroughItsDataField()
        {
            Assert.Equal("Smith", Resolve(Rdl.Parameter("FirstBuyer", "Orders", "Buyer")).Value);
        }

        [Fact]
        public void AMissingDataSetNamesTheParameter()
        {
            // No data set named "Nowhere" exists, and the message is expected to name the
            // parameter, not the data set.
            var e = Assert.Throws<Exception>(() => Resolve(Rdl.Parameter("Lost", "Nowhere", "Id")));
            Assert.Equal("Could not find a value for parameter 'Lost'.", e.Message);
        }

        [Fact]
        public void ASubreportsParameterIsAddedToTheParentAndSetOnTheRenderer()
        {
            var main = Rdl.Report("<DataSets>" + OrdersDataSet + "</DataSets>", Rdl.Subreport("Detail"));
            var detail = Rdl.Report("<DataSets>" + OrdersDataSet + "</DataSets><ReportParameters>" +
                Rdl.Parameter("FirstBuyer", "Orders", "Buyer") + "</ReportParameters>");
            var output = Rdl.TempFile("report.pdf");

            new ReportRenderer
            {
                TemplateFile = main,
                DataSources = new XMLDataSourceProvider(XDocument.Parse(Orders)),
                SubReports = new DictionarySubreportProvider(new Dictionary<string, XDocument> { { "Detail", detail } }),
                OutputFile = output,
                OutputType = ReportOutputType.PDF,
            }.Render();

            var ns = Rdl.Ns;
            // The assertions read the main template object itself, so Render is expected to change
            // it in place. The Subreport gains a Parameter passing =Parameters!FirstBuyer.Value,
            // and the main report gains its own FirstBuyer parameter.
            var passed = main.Descendants(ns + "Subreport").Elements(ns + "Parameters").Elements(ns + "Parameter").Single();
            Assert.Equal("FirstBuyer", passed.Attribute("Name").Value);
            Assert.Equal("=Parameters!FirstBuyer.Value", passed.Element(ns + "Value").Value);
            Assert.Equal("FirstBuyer", main.Root.Element(ns + "ReportParameters").Element(ns + "ReportParameter").Attribute("Name").Value);
            Assert.Contains("Parameter FirstBuyer: Smith", ToolTests.PdfText(output));
        }
    }
}
