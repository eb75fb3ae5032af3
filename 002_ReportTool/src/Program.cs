/*
 * Renders a report template against XML data into a file from the command line, or, in preview
 * mode, renders a page image and embeds it as a thumbnail in a copy of the template. Main picks
 * the mode from the first argument and calls Execute. Execute builds a renderer, and
 * ParseArguments fills the shared protected fields from the positional and key=value arguments.
 * Execute then layers an optional style template, a watermark and subreport lookup over the
 * template before rendering. Argument errors print usage and exit with code 1; any other exception
 * prints its message chain and exits with code 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using LANRAVO.SSRS.Reports;
using System.Xml.Linq;
using System.Reflection;

namespace ReportTool
{
    public class RenderReportProgram
    {
        /// <summary>
        /// Created fresh in each Execute call, so ParseArguments can only run after that
        /// assignment.
        /// </summary>
        protected IReportRenderer _reportRenderer;
        protected string _watermark;
        /// <summary>
        /// Stays null unless a style= argument is given.
        /// </summary>
        protected XDocument _styleTemplate;
        protected XDocument _reportData;

        internal virtual void Execute(string[] args)
        {
            _reportRenderer = new ReportRenderer();

            try
            {
                ParseArguments(args);

                // Unless the environment variable equals exactly "1", any outputType or watermark
                // arguments are overridden with PDF and "DemoMode.xml".
                if (!VerifyUC()) {
                    _reportRenderer.OutputType = ReportOutputType.PDF;
                    _watermark = "DemoMode.xml";
                }

                // Runs after all files named on the command line have been loaded, so those paths
                // resolve against the starting directory. The watermark file and the "Subreports"
                // folder used below resolve against the template's folder.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Path.GetFullPath(args[0])));

                if (_styleTemplate != null)
                {
                    // With a style, the style document becomes the top-level template and the
                    // caller's template is reachable as the subreport named "MainReport".
                    _reportRenderer.SubReports = new DictionarySubreportProvider(new Dictionary<string, XDocument>() { { "MainReport", _reportRenderer.TemplateFile } });
                    _reportRenderer.TemplateFile = _styleTemplate;
                }

                Watermark watermark = new Watermark(_reportRenderer.TemplateFile, _watermark);
                _reportRenderer.TemplateFile = watermark.GetReportXml();
                // The "Subreports" folder is searched first, and any provider set above is used as
                // the fallback.
                _reportRenderer.SubReports =
                    new DirectorySubreportProvider("Subreports") { FallbackProvider = _reportRenderer.SubReports };
                _reportRenderer.DataSources = new XMLDataSourceProvider(_reportData);

                _reportRenderer.Render();
            }
            catch (ArgumentException e)
            {
                Console.WriteLine(e.Message);
                Program.PrintUsage(args);
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // Prints every nested InnerException message, outermost first.
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    Console.WriteLine(e.Message);
                }

                Environment.Exit(2);
            }
        }

        protected bool VerifyUC()
        {
            string uc = Environment.GetEnvironmentVariable("ALTETIA_ApplicationStatus");

            if (uc == "1")
                return true;

            return false;

        }

        /// <summary>
        /// Positional order is template file, data file, output file, then any number of key=value
        /// options.
        /// </summary>
        protected virtual void ParseArguments(string[] args)
        {
            if (args.Length < 3)
                throw new ArgumentException("Too few arguments");

            using (FileStream tStream = File.Open(Path.GetFullPath(args[0]), FileMode.Open, FileAccess.Read))
            _reportRenderer.TemplateFile = XDocument.Load(System.Xml.XmlReader.Create(tStream));
            _reportRenderer.OutputFile = Path.GetFullPath(args[2]);
            // PDF is the default until an outputType= option or the check in Execute changes it.
            _reportRenderer.OutputType = ReportOutputType.PDF;
            using (FileStream dStream = File.Open(Path.GetFullPath(args[1]), FileMode.Open, FileAccess.Read))
                _reportData = XDocument.Load(System.Xml.XmlReader.Create(dStream));
            _watermark = "DemoMode.xml";
            _styleTemplate = null;

            // Options are applied in order, so a repeated key keeps its last value.
            foreach(string arg in args.Skip(3))
                ParseArgument(arg);
        }

        protected virtual void ParseArgument(string arg)
        {
            // The key is the text before the first '=' and the value is the text after the last
            // one, so "watermark=a=b" sets the watermark to "b". An argument with no '=' is its
            // own key and value.
            switch (arg.Split('=').First())
            {
                case "outputType":
                    try
                    { _reportRenderer.OutputType = (ReportOutputType)Enum.Parse(typeof(ReportOutputType), arg.Split('=').Last()); }
                    catch {
                        // Wraps the Enum.Parse failure so Execute treats it as a usage error (exit
                        // 1) rather than a general failure.
                        throw new ArgumentException(
                            String.Format(
                                "Unsupported output type: {0}{1}" +
                                "Supported output types are: {2} or {3}",
                                arg.Split('=').Last(), Environment.NewLine, ReportOutputType.Excel, ReportOutputType.TIFF));
                    }
                    break;

                case "watermark":
                    _watermark = arg.Split('=').Last();
                    break;

                case "style":
                    // The style path is resolved against the current directory at parse time,
                    // before Execute changes it.
                    using(FileStream tStream = File.Open(Path.GetFullPath(arg.Split('=').Last()), FileMode.Open, FileAccess.Read))
                    _styleTemplate = XDocument.Load(System.Xml.XmlReader.Create(tStream));
                    break;

                default:
                    throw new ArgumentException(string.Format("Unrecognized argument '{0}'", arg));
            }
        }
    }

    class UpdatePreviewProgram : RenderReportProgram
    {
        private string _tempImagePath;
        private string _reportOutputPath;
        private string _reportInputPath;

        internal override void Execute(string[] args)
        {
            // Drops the mode flag, so the base class sees the template as args[0].
            base.Execute(args.Skip(1).ToArray());

            // Only reached when rendering succeeds, because both failure paths in the base Execute
            // end the process.
            AddPreviewToReport(_reportInputPath);
        }

        private void AddPreviewToReport(string reportFile)
        {
            XDocument report;
            // Reloads the template file from disk rather than reusing the in-memory copy that was
            // watermarked for rendering.
            using (FileStream reportStream = File.Open(reportFile, FileMode.Open, FileAccess.Read))
                report = XDocument.Load(System.Xml.XmlReader.Create(reportStream));

            // Passing the root element's namespace keeps the embedded image in the same namespace
            // as the rest of the report.
            XNamespace ns = report.Root.Name.Namespace;
            System.Drawing.Image bmp = System.Drawing.Image.FromFile(_tempImagePath);
            // Scales to 232×300, close to the 7.2×9.2 page's ratio (about 0.77 versus 0.78).
            System.Drawing.Image scaledBmp = bmp.GetThumbnailImage(232, 300, ThumbnailCallback, IntPtr.Zero);
            string temp = Path.GetTempFileName();
            // Saving to a JPEG temp file and reloading it makes the embedded image JPEG-encoded.
            scaledBmp.Save(temp, System.Drawing.Imaging.ImageFormat.Jpeg);
            scaledBmp.Dispose();
            scaledBmp = System.Drawing.Image.FromFile(temp);
            ReportImage previewImage = new ReportImage(scaledBmp, "preview", ns);
            report.EmbedImage(previewImage);
            bmp.Dispose();
            scaledBmp.Dispose();
            File.Delete(temp);
            // Removes the rendered page image that ParseArguments assigned as the renderer's
            // output.
            File.Delete(_tempImagePath);

            report.Save(_reportOutputPath);
        }

        /// <summary>
        /// Fills the abort-callback parameter of GetThumbnailImage; returning false never requests
        /// an abort.
        /// </summary>
        public bool ThumbnailCallback()
        {
            return false;
        }

        protected override void ParseArguments(string[] args)
        {
            if (args.Length < 3)
                throw new ArgumentException("Too few arguments");

            _reportInputPath = Path.GetFullPath(args[0]);
            using (FileStream tStream = File.Open(_reportInputPath, FileMode.Open, FileAccess.Read))
                _reportRenderer.TemplateFile = XDocument.Load(System.Xml.XmlReader.Create(tStream));
            using (FileStream dStream = File.Open(Path.GetFullPath(args[1]), FileMode.Open, FileAccess.Read))
                _reportData = XDocument.Load(System.Xml.XmlReader.Create(dStream));
            _reportOutputPath = Path.GetFullPath(args[2]);
            // BMP is the default here, and the watermark is turned off with "None"; later
            // key=value options can still change both.
            _reportRenderer.OutputType = ReportOutputType.BMP;
            _watermark = "None";
            _styleTemplate = null;

            // GetTempFileName creates the file, and the renderer writes the page image into it.
            _tempImagePath = Path.GetTempFileName();
            _reportRenderer.OutputFile = Path.GetFullPath(_tempImagePath);
            // Margins and page size are set before the options so the preview renders one small
            // page.
            _reportRenderer.Margins = new Margins() { top = .1, bottom = .1, left = .1, right = .1 };
            _reportRenderer.PageSize = new PageSize { width = 7.2, height = 9.2 };

            foreach (string arg in args.Skip(3))
                ParseArgument(arg);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // Either "/p" or "updatePreview" selects preview mode; the flag must come first.
            if (args.Length > 0 && (args[0] == "/p" || args[0] == "updatePreview"))
            {
                UpdatePreviewProgram p = new UpdatePreviewProgram();
                p.Execute(args);
            }
            else
            {
                RenderReportProgram p = new RenderReportProgram();
                p.Execute(args);
            }
        }

        internal static void PrintUsage(string[] args)
        {
            // Shows the running assembly's file name without its extension as the command name;
            // the args parameter is not read.
            Console.WriteLine(string.Format("Usage: {0} [/p] reportTemplateFile reportDataFile outputFile [addlArguments]", Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location)));
            Console.WriteLine("If the /p flag is specified, the output written by this tool will be a copy of the reportTemplateFile with a preview image embedded.  Currently only the .bmp format is supported for this preview and is the default format when the /p flag is present.");
            Console.WriteLine();
            Console.WriteLine("Additional Arguments:");
            Console.WriteLine("watermark=[watermarkName] - Watermark the report with the given image.  Use");
            Console.WriteLine("        \"None\" for no watermark.  The default value for this parameter is");
            Console.WriteLine("        \"DemoMode.xml\".");
            Console.WriteLine("style=[styleReportTemplate] - Wrap this report in the report specified by");
            Console.WriteLine("        styleReportTemplate.");
            Console.WriteLine("outputType=[type] - Choose the type of output.  Supported type codes are BMP,");
            Console.WriteLine("        PNG, JPEG, TIFF, PDF, Excel");
        }
    }
}
