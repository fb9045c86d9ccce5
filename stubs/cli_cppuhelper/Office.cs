// Stand-in for the office that the CLI UNO bridge talks to: the service manager, the desktop and
// the loaded documents. Each store hands on to LibreOffice's "soffice --convert-to".
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.frame;
using unoidl.com.sun.star.lang;
using unoidl.com.sun.star.task;
using unoidl.com.sun.star.uno;

namespace uno.util
{
    /// <summary>
    /// The component context, its service manager and the desktop in one.
    /// </summary>
    class Office : XComponentContext, XMultiServiceFactory, XComponentLoader
    {
        public XMultiServiceFactory getServiceManager()
        {
            return this;
        }

        public object createInstance(string serviceName)
        {
            return serviceName == "com.sun.star.frame.Desktop" ? this : null;
        }

        /// <summary>
        /// A document that does not exist gives null, as the office does.
        /// </summary>
        public XComponent loadComponentFromURL(string url, string targetFrameName, int searchFlags,
                                               PropertyValue[] arguments)
        {
            string path = new Uri(url).LocalPath;
            return File.Exists(path) ? new Document(path) : null;
        }
    }

    class Document : XComponent, XStorable
    {
        private readonly string _path;

        public Document(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Nothing stays open between stores.
        /// </summary>
        public void dispose()
        {
        }

        /// <summary>
        /// Exports through the filter in FilterName, with FilterData as the filter's JSON options.
        /// A store error code of the office becomes ErrorCodeIOException; an office that ends
        /// abnormally without a result becomes DisposedException, as when it goes away.
        /// </summary>
        public void storeToURL(string url, PropertyValue[] arguments)
        {
            string filter = "pdf:" + argument(arguments, "FilterName");
            object filterData = argument(arguments, "FilterData");
            if (filterData != null)
            {
                filter += ":{" + string.Join(",", ((PropertyValue[])filterData).Select(
                    p => string.Format("\"{0}\":{{\"type\":\"string\",\"value\":\"{1}\"}}", p.Name, p.Value))) + "}";
            }

            string outDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var startInfo = new ProcessStartInfo("soffice", string.Format("--headless --convert-to \"{0}\" --outdir \"{1}\" \"{2}\"",
                                                                          filter.Replace("\"", "\\\""), outDir, _path))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
            string output;
            int exitCode;
            using (Process office = Process.Start(startInfo))
            {
                output = office.StandardOutput.ReadToEnd() + office.StandardError.ReadToEnd();
                office.WaitForExit();
                exitCode = office.ExitCode;
            }

            string result = Directory.GetFiles(outDir).SingleOrDefault();
            if (result != null)
            {
                string target = new Uri(url).LocalPath;
                File.Delete(target);
                File.Move(result, target);
            }
            Directory.Delete(outDir, true);
            if (result != null)
            {
                return;
            }

            Match errorCode = Regex.Match(output, "failed: 0x([0-9a-fA-F]+)");
            if (errorCode.Success)
            {
                throw new ErrorCodeIOException(output) { ErrCode = Convert.ToInt32(errorCode.Groups[1].Value, 16) };
            }
            if (exitCode != 0)
            {
                throw new DisposedException(output);
            }
            throw new IOException(output);
        }

        private static object argument(PropertyValue[] arguments, string name)
        {
            PropertyValue found = arguments.FirstOrDefault(p => p.Name == name);
            return found == null ? null : found.Value.Value;
        }
    }
}
