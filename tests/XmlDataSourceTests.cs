/*
 * Checks how XMLDataSourceProvider turns XML into records, by building a report with one data set
 * named Data whose element path is the case under test and comparing the resulting records as
 * text. The expected records read as field=value pairs joined by a semicolon and a space, in
 * document order.
 */
using Xunit;

namespace ReportTool.Tests
{
    // XMLDataSourceProvider flattens the XML into one record per match of the data set's ElementPath.
    public class XmlDataSourceTests
    {
        static string[] Records(string elementPath, string xml)
        {
            return Rdl.Records(Rdl.Report("<DataSets>" + Rdl.DataSet("Data", elementPath) + "</DataSets>"), "Data", xml);
        }

        [Fact]
        public void LastSegmentsLeafChildrenAndAttributesBecomeFields()
        {
            // Lines has a child element, so it is not a leaf and gives no field, while the id
            // attribute does, listed after the child fields.
            Assert.Equal(new[] { "Customer=Smith; id=1", "Customer=Jones; id=2" }, Records("Orders/Order",
                "<Orders><Order id='1'><Customer>Smith</Customer><Lines><Line>x</Line></Lines></Order><Order id='2'><Customer>Jones</Customer></Order></Orders>"));
        }

        [Fact]
        public void NestedGroupsGiveOneRecordALeaf()
        {
            // Order 1 has two lines and order 2 has one, so there is one record for each Line, and
            // each carries the Id of its own order.
            Assert.Equal(new[] { "Id=1; Qty=3; Price=2.50", "Id=1; Qty=1; Price=9.00", "Id=2; Qty=7; Price=1.00" },
                Records("Orders/Order{Id,Lines{Line{Qty,Price}}}",
                    "<Orders><Order><Id>1</Id><Lines><Line><Qty>3</Qty><Price>2.50</Price></Line><Line><Qty>1</Qty><Price>9.00</Price></Line></Lines></Order>" +
                    "<Order><Id>2</Id><Lines><Line><Qty>7</Qty><Price>1.00</Price></Line></Lines></Order></Orders>"));
        }

        [Fact]
        public void ARepeatedNameIsQualifiedWithItsParentsName()
        {
            // Id appears under Order and under Customer, and the inner one becomes Customer.Id so
            // that the two fields stay apart.
            Assert.Equal(new[] { "Id=1; Customer.Id=C7" },
                Records("Orders/Order{Id,Customer{Id}}", "<Orders><Order><Id>1</Id><Customer><Id>C7</Id></Customer></Order></Orders>"));
        }

        [Fact]
        public void WithoutElementPathTheFirstRepeatingLeafIsTakenElseTheFirstLeaf()
        {
            // Tag repeats, so it is taken even though Name comes first.
            Assert.Equal(new[] { "Tag=a", "Tag=b" }, Records("", "<Root><Name>n</Name><Tags><Tag>a</Tag><Tag>b</Tag></Tags></Root>"));
            // With a single Tag nothing repeats, so the first leaf, Name, gives the one record.
            Assert.Equal(new[] { "Name=n" }, Records("", "<Root><Name>n</Name><Tags><Tag>a</Tag></Tags></Root>"));
            // An empty root is itself the leaf and gives one field with an empty value.
            Assert.Equal(new[] { "Root=" }, Records("", "<Root/>"));
        }

        [Fact]
        public void AnElementMissingFromOneRecordGivesEmpty()
        {
            // The second order has no Note, yet the field is still present with an empty value.
            Assert.Equal(new[] { "Id=1; Note=late", "Id=2; Note=" },
                Records("Orders/Order{Id,Note}", "<Orders><Order><Id>1</Id><Note>late</Note></Order><Order><Id>2</Id></Order></Orders>"));
        }
    }
}
