/*
 * Writes trace output to a log file when the enable attribute in the listener's configuration says
 * so, and otherwise discards it. Every public write, flush and close goes through getWriterImpl.
 * On first use, getWriterImpl builds either a TextWriterTraceListener for the file or the private
 * do-nothing listener, based on Enable, and that choice then holds for the listener's lifetime.
 * The file path comes from the constructor with environment variables expanded, or defaults to a
 * log named after the process in the temp folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime;

namespace Torlatix.Diagnostics
{
    public class FileWriterTraceListener : TraceListener
    {
        #region Constants and Fields

        private const string EnableAttrName = "enable";

        /// <summary>
        /// Holds the last value read from the enable attribute or assigned through the setter;
        /// Enable returns it unchanged when no such attribute is present.
        /// </summary>
        private bool _enable;

        private string _fileName;

        /// <summary>
        /// Null until the first write, flush or close; after that it is the single sink every call
        /// forwards to.
        /// </summary>
        private TraceListener _writerImpl;

        private bool _disposed;

        #endregion

        #region Constructors and Destructors

        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public FileWriterTraceListener()
            : this(string.Empty)
        {
        }

        [TargetedPatchingOptOut("Performance critical to inline this type of method across NGen image boundaries")]
        public FileWriterTraceListener(string fileName)
        {
            // A null, empty or blank name falls back to the default path; otherwise variables such
            // as %TEMP% in the name are replaced before the name is stored.
            _fileName = string.IsNullOrWhiteSpace(fileName)
                            ? generateDefaultFilePath()
                            : Environment.ExpandEnvironmentVariables(fileName);
        }

        #endregion

        #region Properties

        [ConfigurationProperty(EnableAttrName, DefaultValue = false, IsRequired = false)]
        public bool Enable
        {
            get
            {
                // Rescans the configured attributes on each read, matching the key without regard
                // to case, so a configured value overrides one set earlier; Convert.ToBoolean
                // throws a FormatException for text other than true or false in any casing.
                foreach (DictionaryEntry de in Attributes)
                {
                    if (de.Key.ToString().ToLower() == EnableAttrName)
                    {
                        _enable = Convert.ToBoolean(de.Value);
                        break;
                    }
                }

                return _enable;
            }

            set { _enable = value; }
        }

        #endregion

        #region Public Methods and Operators

        public override void Write(string message)
        {
            // Only Write adds the prefix: a local-time stamp in year-month-day hour:minute:second
            // form, followed by a space.
            getWriterImpl().Write(string.Format("{0} {1}", DateTime.Now.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss"), message));
        }

        public override void WriteLine(string message)
        {
            // Passes the message on unchanged, without the timestamp that Write adds.
            getWriterImpl().WriteLine(message);
        }

        public override void Close()
        {
            getWriterImpl().Close();
        }

        public override void Flush()
        {
            getWriterImpl().Flush();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds enable to the base list so the attribute is accepted from configuration and shows
        /// up in Attributes, where Enable reads it.
        /// </summary>
        protected override string[] GetSupportedAttributes()
        {
            List<string> list = new List<string>();
            string[] supported_attributes = base.GetSupportedAttributes();
            if (supported_attributes != null)
            {
                list.AddRange(supported_attributes);
            }

            list.Add(EnableAttrName);

            return list.ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The inner listener exists only after a call went through getWriterImpl, so nothing
            // is disposed for a listener that was never used; the flag makes repeated Dispose
            // calls do nothing.
            if (disposing && (_writerImpl != null))
            {
                _writerImpl.Dispose();
            }

            _disposed = true;

            base.Dispose(disposing);
        }

        private TraceListener getWriterImpl()
        {
            if (_writerImpl == null)
            {
                // Enable is read only here, on the first call, so a later change to it does not
                // switch between the file and discarding output.
                if (Enable)
                {
                    _writerImpl = new TextWriterTraceListener(_fileName);
                }
                else
                {
                    _writerImpl = new NoneTraceListener();
                }
            }

            return _writerImpl;
        }

        private string generateDefaultFilePath()
        {
            string tempPath = Path.GetTempPath();
            string processName = Process.GetCurrentProcess().ProcessName;
            const string ext = ".log";
            // Arguments are placed as temp path, separator, process name, extension, so for a
            // process named app the result is the temp path, a separator, then app.log.
            return string.Format("{0}{3}{1}{2}", tempPath, processName, ext, Path.DirectorySeparatorChar);
        }

        #endregion

        /// <summary>
        /// Sink used when logging is disabled: both write overloads drop the message.
        /// </summary>
        private class NoneTraceListener : TraceListener
        {
            #region Public Methods and Operators

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }

            #endregion
        }
    }
}
