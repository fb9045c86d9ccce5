/*
 * Checks the example host's registry work and the file trace listeners that the test configuration
 * declares.
 */
using System;
using System.Diagnostics;
using System.IO;
using DcAooConverter.Example;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        [Fact]
        public void RegisterWritesTheDllSurrogateAndUnregisterRemovesIt()
        {
            string clsid = typeof(DcAooConverter.AooConverter).GUID.ToString("B");

            // Main writes only the class key's default value. The AppID value and the AppID key
            // checked below come from AooConverter.Register.
            Assert.Equal(0, Program.Main(new[] { "register" }));
            using (RegistryKey classKey = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid))
            using (RegistryKey appIdKey = Registry.ClassesRoot.OpenSubKey(@"AppID\" + clsid))
            {
                Assert.Equal(clsid, classKey.GetValue("AppID"));
                Assert.Equal("DcAooConverter.AooConverter", appIdKey.GetValue(""));
                // An empty DllSurrogate value is expected on the AppID key.
                Assert.Equal("", appIdKey.GetValue("DllSurrogate"));
            }

            Assert.Equal(0, Program.Main(new[] { "unregister" }));
            // Unregister must remove both keys.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"AppID\" + clsid));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid));
        }

        /// <summary>
        /// The test configuration holds two listeners: "trace-on.log" enabled, "trace-off.log" not.
        /// </summary>
        [Fact]
        public void FileTraceListenerWritesOnlyWhenEnabled()
        {
            string probe = Guid.NewGuid().ToString("N");

            Trace.TraceInformation("Probe {0}", probe);
            // The flush makes the enabled listener write out buffered text before the log is read.
            Trace.Flush();

            // ReadWrite sharing lets the file open while the listener still holds it for writing.
            using (var log = new StreamReader(new FileStream("trace-on.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Each entry begins with a date and time stamp, then other text, then the message.
                Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d .*: Probe " + probe, log.ReadToEnd());
            }
            // The disabled listener never creates its file.
            Assert.False(File.Exists("trace-off.log"));
        }
    }
}
