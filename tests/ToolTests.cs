/*
 * Checks ReportTool.exe end to end by running it under mono with quoted arguments, capturing its
 * standard output and exit code, and reading rendered PDFs back as text through pdftotext. The
 * tests fix the exit code contract: 0 on success, 1 for argument errors, which also print the
 * usage, and 2 for other failures, which print the message without the usage. Run and PdfText are
 * internal so the SQL data source tests can reuse them. Input files come from the example folder
 * next to the test binaries, and outputs go to paths from Rdl.TempFile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ReportTool.Tests
{
    // The built ReportTool.exe, started under mono as its user starts it, unlicensed.
    public class ToolTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Example = Path.Combine(Here, "example");

        internal static string Run(string file, string arguments, out int exitCode)
        {
            // UseShellExecute must be false for RedirectStandardOutput to work.
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, because waiting first could hang
                // once the child fills the pipe buffer and blocks on writing.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        static int Tool(out string output, params string[] args)
        {
            int exitCode;
            // The exe path comes first and every argument is wrapped in double quotes, so a path
            // with spaces stays one argument.
            output = Run("mono", string.Join(" ", new[] { Path.Combine(Here, "ReportTool.exe") }.Concat(args).Select(a => "\"" + a + "\"")), out exitCode);
            return exitCode;
        }

        internal static string PdfText(string pdf)
        {
            int exitCode;
            // The trailing - makes pdftotext write the text to standard output, which Run returns;
            // a nonzero exit fails the test right here.
            var text = Run("pdftotext", "\"" + pdf + "\" -", out exitCode);
            Assert.Equal(0, exitCode);
            return text;
        }

        [Fact]
        public void RendersTheExampleAsDemoPdfWhateverTypeAndWatermarkSay()
        {
            string output;
            // The output name has no extension and the type asks for PNG, yet the file is expected
            // at orders.pdf, and the demo background must appear although the watermark is None.
            var outFile = Rdl.TempFile("orders");
            Assert.Equal(0, Tool(out output, Path.Combine(Example, "report.rdl"), Path.Combine(Example, "orders.xml"), outFile, "outputType=PNG", "watermark=None"));

            var text = PdfText(outFile + ".pdf");
            Assert.Contains("Parameter FirstCustomer: Smith and Sons", text);
            Assert.Contains("Id=1002; Customer=Jones Ltd; Total=99.00", text);
            Assert.Contains("Subreport OrderLines", text);
            Assert.Contains("Id=1002; Product=Sprocket; Qty=7", text);
            Assert.Contains("Background DemoMode", text);
        }

        [Fact]
        public void StyleWrapsTheTemplateAsSubreportMainReport()
        {
            string output;
            var outFile = Rdl.TempFile("styled.pdf");
            Assert.Equal(0, Tool(out output, Path.Combine(Example, "report.rdl"), Path.Combine(Example, "orders.xml"), outFile, "style=" + Path.Combine(Example, "style.rdl")));

            var text = PdfText(outFile);
            // IndexOf gives -1 for missing text, so once MainReport is known to be found, each
            // later comparison also fails when its text is absent, not only when it comes earlier.
            var mainReport = text.IndexOf("Subreport MainReport");
            Assert.True(mainReport >= 0, text);
            Assert.True(text.IndexOf("Id=1001; Customer=Smith and Sons") > mainReport, text);
            Assert.True(text.IndexOf("Subreport OrderLines") > mainReport, text);
        }

        [Fact]
        public void ArgumentErrorsExitOneWithTheUsage()
        {
            string output;
            var template = Path.Combine(Example, "report.rdl");
            var data = Path.Combine(Example, "orders.xml");
            var outFile = Rdl.TempFile("out.pdf");

            // Only two of the three required arguments are given.
            Assert.Equal(1, Tool(out output, template, data));
            Assert.Contains("Too few arguments", output);
            Assert.Contains("Usage: ReportTool", output);

            Assert.Equal(1, Tool(out output, template, data, outFile, "colour=red"));
            Assert.Contains("Unrecognized argument 'colour=red'", output);
            Assert.Contains("Usage: ReportTool", output);

            Assert.Equal(1, Tool(out output, template, data, outFile, "outputType=Word"));
            Assert.Contains("Unsupported output type: Word", output);
            // An unsupported type must be rejected before any output file is written.
            Assert.False(File.Exists(outFile));
        }

        [Fact]
        public void OtherFailuresExitTwoWithTheMessages()
        {
            string output;
            var data = Path.Combine(Example, "orders.xml");
            var outFile = Rdl.TempFile("out.pdf");

            // A template path that does not exist is not an argument error: the exit code is 2,
            // the message names the file, and no usage is printed.
            Assert.Equal(2, Tool(out output, Rdl.TempFile("missing.rdl"), data, outFile));
            Assert.Contains("missing.rdl", output);
            Assert.DoesNotContain("Usage:", output);

            // The style report names a subreport that its folder lacks.
            var style = Rdl.TempFile("style.rdl");
            File.WriteAllText(style, File.ReadAllText(Path.Combine(Example, "style.rdl")).Replace("MainReport", "Absent"));
            Assert.Equal(2, Tool(out output, Path.Combine(Example, "report.rdl"), data, outFile, "style=" + style));
            Assert.Contains("Could not find a definition for subreport 'Absent'", output);
        }
    }
}
