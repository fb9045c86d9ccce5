/*
 * Runs whole conversions through the COM class, by Program.Main or Save, and through the library
 * converter, and counts the pages of the resulting PDFs with PdfSharp. xUnit builds a new instance
 * for each test, so each test gets its own temp folder and the constructor's settings. Dispose
 * reloads the settings and deletes the folder, so a value that one test changes does not reach the
 * next. A temporary trace listener shows which filter or fallback the converter chose. The profile
 * test runs the converter type's static constructor again in throwaway app domains.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DcAooConverter;
using DcAooConverter.Example;
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using Torlatix.OfficeDocuments.Converters;
using Torlatix.OfficeDocuments.Converters.Properties;
using Xunit;
using LibraryConverter = Torlatix.OfficeDocuments.Converters.AooConverter;

// The conversions share one office and the converter's settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConverterTests : IDisposable
    {
        private readonly string _folder =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Under Mono a test domain, which has no entry assembly, reads no application settings
        /// from its config, so the tests set those that a host's config gives.
        /// </summary>
        public ConverterTests()
        {
            // The relative path resolves against the current directory, as the UNO_PATH check in
            // ToPdfConvertsAndRestoresTheRegistry shows.
            Settings.Default["AooBinPath"] = "../../../../stubs/office/program/";
            Settings.Default["MaxFreeingMemoryTimeout"] = 0;
        }

        public void Dispose()
        {
            // Reload drops the values set in memory by the constructor and the tests.
            Settings.Default.Reload();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void SaveTurnsDocumentsIntoPdfs()
        {
            // letter.fodt has three page breaks, so letter.docx and its PDF should come out at
            // three pages.
            string docx = make("letter.fodt", flatText(3), "docx");
            string xlsx = make("sheet.csv", "Fruit,Count\nApples,3\n", "xlsx");

            // With only two arguments, Main uses AOODT_Auto.
            Assert.Equal(0, Program.Main(new[] { docx, docx + ".pdf" }));
            Assert.Equal(0, Program.Main(new[] { xlsx, xlsx + ".pdf", "AOODT_Table" }));

            Assert.Equal(3, pages(docx + ".pdf"));
            Assert.Equal(1, pages(xlsx + ".pdf"));
            // Assert.Throws checks the exact type, so Save must throw a plain Exception here and
            // not a subclass.
            Exception exception = Assert.Throws<Exception>(
                () => new DcAooConverter.AooConverter().Save(docx + ".missing", docx + ".pdf", TAooDocumentType.AOODT_Auto));
            Assert.StartsWith("DDCModule: ", exception.Message);
        }

        /// <summary>
        /// The wait before the store outlasts the conversion timeout, so each case ends right after
        /// the filter is chosen.
        /// </summary>
        [Theory]
        [InlineData("a.DOCX", TAooDocumentType.AOODT_Auto, "writer_pdf_Export")]
        [InlineData("a.Xlsx", TAooDocumentType.AOODT_Auto, "calc_pdf_Export")]
        [InlineData("a.ppt", TAooDocumentType.AOODT_Auto, "impress_pdf_Export")]
        [InlineData("a.xyz", TAooDocumentType.AOODT_Auto, "writer_pdf_Export")]
        [InlineData("a.xlsx", TAooDocumentType.AOODT_Document, "writer_pdf_Export")]
        [InlineData("a.docx", TAooDocumentType.AOODT_Table, "calc_pdf_Export")]
        [InlineData("a.txt", TAooDocumentType.AOODT_Presentation, "impress_pdf_Export")]
        [InlineData("a.pptx", (TAooDocumentType)7, "writer_pdf_Export")]
        public void DocumentTypePicksTheExportFilter(string fileName, TAooDocumentType type, string filter)
        {
            // The cases show three rules. Auto picks the filter by extension regardless of case.
            // An unknown extension or an undefined type value such as 7 falls back to the writer
            // filter. An explicit type overrides the extension.
            string input = write(fileName, "");
            Settings.Default["ConversionTimeout"] = 1;
            Settings.Default["MaxFreeingMemoryTimeout"] = 10;

            // Save is expected to fail on the timeout. The argument line is traced before the
            // store, so it is still captured.
            string trace = traced(() => Assert.Throws<Exception>(
                () => new DcAooConverter.AooConverter().Save(input, input + ".pdf", type)));

            // The trailing ";" makes the filter name match whole.
            Assert.Contains("Save arguments: FilterName = " + filter + ";", trace);
        }

        [Fact]
        public void ToPdfConvertsAndRestoresTheRegistry()
        {
            string input = write("plain.txt", "Library text");
            // Left open: under Mono, closing a key closes the converter's handle to it as well.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OpenOffice\UNO\InstallPath");
            // The value is set before the converter is built, so the check below shows it is back
            // after Dispose.
            key.SetValue("", "/opt/office/program/");
            using (var converter = new LibraryConverter())
            {
                // A missing input throws FileNotFoundException, and the same converter still
                // converts the next file.
                Assert.Throws<FileNotFoundException>(() => converter.ToPdf(input + ".missing", input + ".pdf", Extension.Txt));
                converter.ToPdf(input, input + ".pdf", Extension.Txt);
            }

            Assert.Equal("/opt/office/program/", key.GetValue(""));
            // Removed so that no later test or run finds the value.
            key.DeleteValue("");
            Assert.Equal(1, pages(input + ".pdf"));
            // The converter points UNO_PATH at the full form of AooBinPath.
            Assert.Equal(Path.GetFullPath(Settings.Default.AooBinPath), Environment.GetEnvironmentVariable("UNO_PATH"));
        }

        [Fact]
        public void ConversionPastTheTimeoutEndsInTimeoutException()
        {
            string input = write("slow.txt", "Slow");
            Settings.Default["ConversionTimeout"] = 1;
            Settings.Default["MaxFreeingMemoryTimeout"] = 10;

            using (var converter = new LibraryConverter())
            {
                var exception = Assert.Throws<TimeoutException>(() => converter.ToPdf(input, input + ".pdf", Extension.Txt));
                // The message is the resource text formatted with the timeout value, 1.
                Assert.Equal(string.Format(Resources.ConversionTimeout, 1), exception.Message);
            }
        }

        /// <summary>
        /// The first office that starts in each conversion is killed, so the whole-document store
        /// fails. The second conversion on the same converter starts again at the first range.
        /// </summary>
        [Fact]
        public void DisposedStoreFallsBackToMergedPageRanges()
        {
            string input = write("long.fodt", flatText(25));
            string output = Path.Combine(_folder, "long.pdf");
            string second = write("short.fodt", flatText(12));

            string trace = traced(() =>
                {
                    using (var converter = new LibraryConverter())
                    {
                        // Each conversion gets its own killer thread. The thread polls for the
                        // office and kills the first one it finds while the whole-document store
                        // runs.
                        new Thread(killFirstOffice).Start();
                        converter.ToPdf(input, output, Extension.Odt);
                        new Thread(killFirstOffice).Start();
                        converter.ToPdf(second, second + ".pdf", Extension.Odt);
                    }
                });

            Assert.Contains("Trying to save document page-by-page.", trace);
            // The page-range fallback must still yield every page: 25 here and 12 below.
            Assert.Equal(25, pages(output));
            Assert.Equal(12, pages(second + ".pdf"));
            // No page-range file named after the output may remain in the temp folder.
            Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "long_*.pdf"));
        }

        /// <summary>
        /// Each run of the type's static constructor, in a domain of its own, meets the profile as
        /// the previous step left it.
        /// </summary>
        [Fact]
        public void UserProfileMarksTheFirstStartWizardCompleted()
        {
            string profile = Path.Combine(_folder, "OpenOffice", "4", "user", "registrymodifications.xcu");
            string applicationData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // Redirecting XDG_CONFIG_HOME keeps the converter's profile under the test folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
            try
            {
                startConverterType();
                Assert.Equal("true", wizardCompleted(profile));

                // Flipping the value to false checks that a second run sets it back to true.
                File.WriteAllText(profile, File.ReadAllText(profile).Replace("<value>true</value>", "<value>false</value>"));
                startConverterType();
                Assert.Equal("true", wizardCompleted(profile));

                // This profile has the Misc item but no property. The run must add the property
                // and keep the item.
                File.WriteAllText(profile, "<oor:items xmlns:oor=\"http://openoffice.org/2001/registry\"><item oor:path=\"/org.openoffice.Office.Common/Misc\"/></oor:items>");
                startConverterType();
                Assert.Equal("true", wizardCompleted(profile));
                Assert.Contains("/org.openoffice.Office.Common/Misc", File.ReadAllText(profile));
            }
            finally
            {
                // Restored even on failure. A null from the earlier read removes the variable
                // again.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", applicationData);
            }
        }

        private static void startConverterType()
        {
            // A static constructor runs once per domain, so each run needs a new domain. Copying
            // the setup information lets the new domain find the test assemblies.
            AppDomain domain = AppDomain.CreateDomain("profile", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(runStaticConstructor);
            }
            finally
            {
                // Unloading drops the domain, so the next call starts with the type not yet
                // initialized.
                AppDomain.Unload(domain);
            }
        }

        private static void runStaticConstructor()
        {
            RuntimeHelpers.RunClassConstructor(typeof(LibraryConverter).TypeHandle);
        }

        private static string wizardCompleted(string profile)
        {
            XNamespace oor = "http://openoffice.org/2001/registry";
            // Single also checks that the profile holds exactly one such property.
            return XDocument.Load(profile).Descendants("prop")
                            .Single(p => (string)p.Attribute(oor + "name") == "FirstStartWizardCompleted").Value;
        }

        private static void killFirstOffice()
        {
            // Polls every 10 ms for up to 30 seconds. If no office appears, it returns quietly and
            // the test fails on the trace instead.
            for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; Thread.Sleep(10))
            {
                Process office = Process.GetProcessesByName("soffice.bin").FirstOrDefault();
                if (office != null)
                {
                    office.Kill();
                    return;
                }
            }
        }

        private static string traced(Action action)
        {
            var capture = new Capture();
            // The listener is attached only while the action runs. The finally removes it even
            // when the action throws.
            Trace.Listeners.Add(capture);
            try
            {
                action();
            }
            finally
            {
                Trace.Listeners.Remove(capture);
            }
            return capture.Text.ToString();
        }

        private string write(string name, string content)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A document as a user makes it: written as the source, then saved in the format by LibreOffice.
        /// </summary>
        private string make(string name, string content, string format)
        {
            string source = write(name, content);
            // soffice writes into _folder under the source's base name with the new extension,
            // e.g. letter.fodt gives letter.docx.
            var startInfo = new ProcessStartInfo("soffice", string.Format("--headless --convert-to {0} --outdir \"{1}\" \"{2}\"", format, _folder, source))
                {
                    UseShellExecute = false
                };
            using (Process office = Process.Start(startInfo))
            {
                office.WaitForExit();
            }
            // Only the expected path is returned. A failed conversion shows up later, when the
            // file is read.
            return Path.ChangeExtension(source, format);
        }

        /// <summary>
        /// A flat OpenDocument text whose every paragraph starts a page.
        /// </summary>
        private static string flatText(int pageCount)
        {
            // Each paragraph uses style P1, whose break-before puts it on a new page. So pageCount
            // 3 gives "Page 1" to "Page 3" on three pages.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\"" +
                   " xmlns:style=\"urn:oasis:names:tc:opendocument:xmlns:style:1.0\"" +
                   " xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"" +
                   " xmlns:fo=\"urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0\"" +
                   " office:version=\"1.2\" office:mimetype=\"application/vnd.oasis.opendocument.text\">" +
                   "<office:automatic-styles><style:style style:name=\"P1\" style:family=\"paragraph\">" +
                   "<style:paragraph-properties fo:break-before=\"page\"/></style:style></office:automatic-styles>" +
                   "<office:body><office:text>" +
                   string.Concat(Enumerable.Range(1, pageCount).Select(i => "<text:p text:style-name=\"P1\">Page " + i + "</text:p>")) +
                   "</office:text></office:body></office:document>";
        }

        private static int pages(string pdf)
        {
            using (var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                return document.PageCount;
            }
        }

        private class Capture : TraceListener
        {
            public readonly StringBuilder Text = new StringBuilder();

            public override void Write(string message)
            {
                // Tracing can come from several threads, and the lock keeps their appends from
                // interleaving in the builder.
                lock (Text)
                {
                    Text.Append(message);
                }
            }

            public override void WriteLine(string message)
            {
                Write(message + Environment.NewLine);
            }
        }
    }
}
