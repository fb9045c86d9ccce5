/*
 * Converts office documents to PDF by starting a headless soffice process, bootstrapping a UNO
 * Desktop loader, loading the file hidden and storing it through a PDF export filter. The static
 * constructor does shared setup once: the normalized install path, the per-user OpenOffice
 * configuration, the optional registry key and UNO_PATH. ToPdf serializes conversions on a named
 * mutex and calls toPdfThread, which runs a retry loop on a worker thread under an overall
 * timeout. Each pass of toPdfSofficeSync starts soffice, converts and stops soffice again. When a
 * whole-document store fails, saveDocument switches to exporting fixed page ranges into temp files
 * across passes and merges them with PdfSharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using unoidl.com.sun.star.beans;
using unoidl.com.sun.star.frame;
using Torlatix.OfficeDocuments.Converters.Properties;
using PdfSharp.Pdf;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using System.Xml;

namespace Torlatix.OfficeDocuments.Converters
{
    public class AooConverter : IDisposable
    {
        #region Constants and Fields

        /// <summary>
        /// Named, so every instance, and other processes in the same session that use this name,
        /// share one lock; ToPdf holds it for a whole conversion.
        /// </summary>
        private readonly Mutex _mutex = new Mutex(false, "Torlatix.OfficeDocuments.Converters.AooConverter.Mutex");
        /// <summary>
        /// Desktop component loader, assigned by the bootstrap thread in initLoader and used by
        /// initDocument.
        /// </summary>
        private XComponentLoader _loader;
        private bool disposed;
        /// <summary>
        /// Default value of the registry key as it was before patchRegistry changed it;
        /// rollbackRegistry writes it back when _isRegistryChanged is set.
        /// </summary>
        private string _defaultOpenOfficeValue;
        private bool _isRegistryChanged;
        /// <summary>
        /// Set once by the static constructor and compared, ignoring case, with
        /// GetParentDirectoryNameWithSlash of running soffice executables to pick out this
        /// installation's processes.
        /// </summary>
        private static readonly string _normalizedAooBinPath;
        /// <summary>
        /// Opened only when PatchRegistry is on; otherwise it stays null, and the registry methods
        /// check the same setting before touching it.
        /// </summary>
        private static RegistryKey _key;
        /// <summary>
        /// Page-range PDFs in export order; pdfCombine merges them in this order, and
        /// deleteTempFile removes them at the end of each conversion.
        /// </summary>
        private List<string> _listTempFiles = new List<string>();
        /// <summary>
        /// True while the conversion is in page-range mode; the retry loop in toPdfThread keeps
        /// running passes as long as it stays set.
        /// </summary>
        private bool _isRetry;
        /// <summary>
        /// Last page of the most recent range handed to the exporter; with ranges of 50 it goes 0,
        /// 50, 100 as passes succeed.
        /// </summary>
        private int _lastProcessedPage = 0;
        /// <summary>
        /// Failed page-range saves and failed loads in the current conversion, each compared with
        /// RetryCount by the retry loop.
        /// </summary>
        private int _retrySaveDocument = 0;
        private int _retryLoadDocument = 0;

        #endregion
        #region Constructors

        public AooConverter()
        {
        }

        /// <summary>
        /// Runs once per application domain before first use; UNO_PATH depends on the normalized
        /// path being set first. Rethrowing makes the failure surface as a
        /// TypeInitializationException, and the type stays unusable in that domain.
        /// </summary>
        static AooConverter()
        {
            try
            {
                Trace.TraceInformation("AooBinPath: {0}", Settings.Default.AooBinPath);
                _normalizedAooBinPath = Settings.Default.AooBinPath.GetFullPathWithSlash();
                Trace.TraceInformation("NormalizedAooBinPath: {0}", _normalizedAooBinPath);
                initUserConfig();
                initRegistryPatch();
                initEnvironmentVariables();
            }
            catch (Exception exception)
            {
                Trace.TraceError("Static constructor failed. {0}", exception);
                throw;
            }
        }

        ~AooConverter()
        {
            Dispose(false);
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Checks the input before taking the lock, so a missing file fails at once. The mutex is
        /// waited on and released on the calling thread, because a Mutex is owned by the thread
        /// that acquired it; the worker thread never touches it.
        /// </summary>
        public void ToPdf(string inputFile, string outputFile, Extension extension)
        {
            if (!File.Exists(inputFile))
            {
                throw new FileNotFoundException();
            }

            _mutex.WaitOne();
            try
            {
                toPdfThread(inputFile, outputFile, extension);
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.ToString());
                throw;
            }
            finally
            {
                Trace.TraceInformation("Releasing general mutex and stopping soffice...");
                // Stops any soffice left from this installation, also after a timeout or failure,
                // before another caller gets the lock.
                stopOpenOffice();
                _mutex.ReleaseMutex();
                Trace.TraceInformation("General mutex has been released.");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path releases the mutex and drops references; from the finalizer only
        /// the flag is set. Temp files are not handled here, since each conversion removes its own.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Trace.TraceInformation("Disposing resource...");
                    _mutex.Dispose();
                    _loader = null;
                    _listTempFiles = null;
                    Trace.TraceInformation("Resource has been disposed...");
                }
            }
            disposed = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs the conversion on its own thread so it can be abandoned after ConversionTimeout
        /// seconds, a limit that covers all retries together. Errors come back through the captured
        /// variable and are rethrown on the calling thread.
        /// </summary>
        private void toPdfThread(string inputFile, string outputFile, Extension extension)
        {
            // Each conversion starts in one piece, at the first range, with all retries and no
            // parts of an earlier conversion.
            _isRetry = false;
            _lastProcessedPage = 0;
            _retrySaveDocument = 0;
            _retryLoadDocument = 0;
            _listTempFiles.Clear();
            Exception exception = null;
            Thread thread = new Thread(() =>
                                      {
                                          try
                                          {
                                              // Each pass runs toPdfSofficeSync with a fresh
                                              // soffice. A pass that ends with _isRetry still true
                                              // has just saved one page range, so the loop moves
                                              // on to the next range; the loop ends when a pass
                                              // finishes with _isRetry false.
                                              while (true)
                                              {
                                                  try
                                                  {
                                                      toPdfSofficeSync(inputFile, outputFile, extension);
                                                      if (!_isRetry)
                                                      {
                                                          break;
                                                      }
                                                  }
                                                  catch (AooConverterLoadException)
                                                  {
                                                      // initDocument has already counted the failure, so
                                                      // with RetryCount 3 the document is loaded at most
                                                      // three times: counts 1 and 2 retry, and count 3
                                                      // rethrows.
                                                      if (_retryLoadDocument < Settings.Default.RetryCount)
                                                      {
                                                          continue;
                                                      }
                                                      throw; 
                                                  }
                                                  catch (AooConverterSaveException)
                                                  {
                                                      // The first failed whole-document store leaves this
                                                      // counter at zero, so it always retries in page mode
                                                      // when RetryCount is above zero; only page-range
                                                      // failures count toward the limit.
                                                      if (_retrySaveDocument < Settings.Default.RetryCount)
                                                      {
                                                          continue;
                                                      }
                                                      throw; 
                                                  }
                                              }
                                          }
                                          catch (ThreadAbortException)
                                          {
                                              // An abort comes only from the timeout path, which
                                              // throws its own TimeoutException, so no error is
                                              // recorded here.
                                              exception = null;
                                          }
                                          catch (Exception e)
                                          {
                                              exception = e;
                                          }
                                          finally
                                          {
                                              // Temp range files are removed whether the
                                              // conversion merged them, failed or was aborted.
                                              deleteTempFile();
                                          }
                                      });
            thread.Start();
            if (!thread.Join(TimeSpan.FromSeconds(Settings.Default.ConversionTimeout)))
            {
                Trace.TraceWarning("Abort conversion thread by timeout...");
                // Abort raises a ThreadAbortException in the worker, whose catch and finally
                // blocks still run.
                thread.Abort();
                throw new TimeoutException(string.Format(Resources.ConversionTimeout,
                                                         Settings.Default.ConversionTimeout));
            }

            if (exception != null)
            {
                throw exception;
            }
        }

        /// <summary>
        /// A failure while starting soffice or bootstrapping stops soffice before rethrowing. After
        /// that point soffice is stopped in the finally whether conversion succeeded or not, so
        /// every pass of the retry loop starts a new process.
        /// </summary>
        private void toPdfSofficeSync(string inputFile, string outputFile, Extension extension)
        {
            try
            {
                startOpenOffice();
                initLoader();
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("An error occurred while loading: {0}.", exception);
                stopOpenOffice();
                throw;
            }

            try
            {
                rawConvertToPdf(inputFile, outputFile, extension);
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("An error occurred while converting: {0}", exception);
                throw;
            }
            finally
            {
                stopOpenOffice();
            }
        }

        private void rawConvertToPdf(string inputFile, string outputFile, Extension extention)
        {
            Trace.TraceInformation("Converting {0} document...", inputFile);
            unoidl.com.sun.star.lang.XComponent document = null;
            try
            {
                // The _blank target makes the loader open the document in a new frame; both the
                // input and output paths go through PathConverter first.
                document = initDocument(inputFile.PathConverter(), "_blank");
                saveDocument(document, inputFile, outputFile.PathConverter(), extention);
            }
            finally
            {
                // Handed to SafeDisposer on success and on failure, also when loading left it
                // null.
                SafeDisposer.Dispose(document);
            }
        }

        /// <summary>
        /// Makes the per-user OpenOffice settings file under ApplicationData mark the first-start
        /// wizard as completed. It writes the embedded resource when no file exists and edits the
        /// existing file otherwise. A mutex named after the user serializes this between processes;
        /// the name joins the user name with itself, so for user u the suffix is u_u.
        /// </summary>
        private static void initUserConfig()
        {
            string userName = Environment.UserName + "_" + Environment.UserName;
            Trace.TraceInformation("User who started the process: {0}", userName);
            Mutex mutex = new Mutex(false, "Torlatix.OfficeDocuments.Converters.AooConverter.Mutext_" + userName);

            Trace.TraceInformation("Waiting for mutex...");
            mutex.WaitOne();
            Trace.TraceInformation("Waiting for mutex has been finished.");

            try
            {
                string rootConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                    Consts.OpenOfficeUserConfigSubPath);
                string configPath = Path.Combine(rootConfigDir, Consts.OpenOfficeUserConfigFileName);
                if (!Directory.Exists(rootConfigDir))
                {
                    Trace.TraceInformation("user config folder '{0}' does not exist.", rootConfigDir);
                    Directory.CreateDirectory(rootConfigDir);
                    Trace.TraceInformation("user config folder was created.", rootConfigDir);
                }

                if (!File.Exists(configPath))
                {
                    Trace.TraceInformation("user config file '{0}' does not exist.", configPath);
                    File.WriteAllBytes(configPath, Resources.FileRegistryModifications);
                    Trace.TraceInformation("The file '{0}' was created.", configPath);
                }
                else
                {
                    modifyConfigFile(configPath);
                }
            }
            catch (IOException exception)
            {
                // Only I/O errors are swallowed; other exceptions, such as an XmlException from a
                // malformed file, propagate and fail the static constructor.
                Trace.TraceWarning("File cannot be modified. {0}", exception.Message);
            }
            finally
            {
                Trace.TraceInformation("Releasing mutex...");
                // Released in the finally so that a failure here does not block another process
                // waiting on the same per-user name.
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        /// <summary>
        /// Sets UNO_PATH in this process's environment, which the UNO bootstrap reads and which
        /// soffice, started later from this process, inherits.
        /// </summary>
        private static void initEnvironmentVariables()
        {
            Trace.TraceInformation("initialize EnvironmentVariables: {0}",
                                   Settings.Default.PatchEnvironmentVariables);
            if (Settings.Default.PatchEnvironmentVariables)
            {
                Environment.SetEnvironmentVariable("UNO_PATH", _normalizedAooBinPath);
                Trace.TraceInformation("Variable named UNO_PATH was set with {0} value.", _normalizedAooBinPath);
            }
        }

        /// <summary>
        /// Binds the oor prefix to the root element's namespace so the XPath can address the
        /// namespaced name attribute, then looks for the FirstStartWizardCompleted prop. An
        /// existing prop gets its first child's text set to true unless that text already says true
        /// in any casing; a missing prop is added by createElement. The file is written back only
        /// when something changed.
        /// </summary>
        private static void modifyConfigFile(string userConfigFilePath)
        {
            Trace.TraceInformation("Modification config file - {0}...", userConfigFilePath);
            bool isModified = false;
            XmlDocument document = new XmlDocument();
            document.Load(userConfigFilePath);
            Trace.TraceInformation("{0} file was loaded.", userConfigFilePath);
            XmlElement root = document.DocumentElement;
            Trace.TraceInformation("{0} root element was received.", root.Name);
            // Holds the namespace URI that the root binds to oor, not the prefix itself;
            // createElement uses it as the namespace of the attributes it adds.
            string prefix = root.GetNamespaceOfPrefix(Consts.Prefix_oor);
            Trace.TraceInformation("{0} prefix was received.", prefix);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.NameTable);
            nsmgr.AddNamespace(Consts.Prefix_oor, document.DocumentElement.NamespaceURI);
            XmlNode nodeProp = root.SelectSingleNode(Consts.Query_xpath, nsmgr);
            if (nodeProp != null)
            {
                Trace.TraceInformation("{0} element with {1} attribute was found. Inner text is {2}.", Consts.Element_prop,
                                       Consts.AttributeValue_name, nodeProp.FirstChild.InnerText);
                if (!nodeProp.FirstChild.InnerText.Equals(Consts.InnerText_true, StringComparison.InvariantCultureIgnoreCase))
                {
                    nodeProp.FirstChild.InnerText = Consts.InnerText_true;
                    Trace.TraceInformation("Inner text was replaced on {0}.", nodeProp.FirstChild.InnerText);
                    isModified = true;
                }
            }
            else
            {
                Trace.TraceInformation("{0} element with {1} attribute was not found.", Consts.Element_prop,
                                       Consts.AttributeValue_name);
                createElement(document, root, prefix);
                isModified = true;
            }

            if (isModified)
            {
                Trace.TraceInformation("Saving config file...");
                document.Save(userConfigFilePath);
                Trace.TraceInformation("{0} config file was saved.", userConfigFilePath);
            }
        }

        /// <summary>
        /// Appends an item whose oor:path is the Setup/Office node, holding a prop with oor:op fuse
        /// and oor:name FirstStartWizardCompleted, which holds a value of true. The elements get no
        /// namespace, matching the unprefixed item and prop steps of the XPath query.
        /// </summary>
        private static void createElement(XmlDocument document, XmlElement root, string prefix)
        {
            Trace.TraceInformation("Creating element...");
            XmlElement itemElement = document.CreateElement(Consts.Element_item);
            itemElement.SetAttribute(Consts.AttributeName_path, prefix, Consts.AttributeValue_path);

            XmlElement propElement = document.CreateElement(Consts.Element_prop);
            propElement.SetAttribute(Consts.AttributeName_op, prefix, Consts.AttributeValue_op);
            propElement.SetAttribute(Consts.AttributeName_name, prefix, Consts.AttributeValue_name);

            XmlElement valueElement = document.CreateElement(Consts.Element_value);
            valueElement.InnerText = Consts.InnerText_true;

            propElement.AppendChild(valueElement);
            itemElement.AppendChild(propElement);
            root.AppendChild(itemElement);
            Trace.TraceInformation("Element was created.");
        }

        /// <summary>
        /// CreateSubKey opens the HKLM key for writing and creates it if it is missing; the key
        /// stays open in the static field.
        /// </summary>
        private static void initRegistryPatch()
        {
            Trace.TraceInformation("initialize RegistryPatch: {0}", Settings.Default.PatchRegistry);
            if (Settings.Default.PatchRegistry)
            {
                _key = Registry.LocalMachine.CreateSubKey(Consts.OpenOfficeRegistryPath);
                Trace.TraceInformation("{0} registry key has been opened.", _key.Name);
            }
        }

        /// <summary>
        /// patchRegistry runs before bootstrapping and rollbackRegistry runs in the finally, so the
        /// registry default points at this installation only while the loader is being created. The
        /// do-while makes at least one attempt even when RetryCount is zero. With RetryCount 3 it
        /// stops after the first success or the third failure, and then rethrows the last error.
        /// </summary>
        private void initLoader()
        {
            patchRegistry();
            try
            {
                Trace.TraceInformation("Initializing loader...");
                Trace.TraceInformation("Initialize retry - {0}", Settings.Default.RetryCount);
                Exception lastException = null;
                int count = 0;

                do
                {
                    try
                    {
                        lastException = null;
                        count++;
                        Trace.TraceInformation("Retry count: {0}", count);
                        // The helper assembly is loaded from a path relative to AooBinPath before
                        // each bootstrap attempt.
                        Assembly.LoadFrom(Path.Combine(Settings.Default.AooBinPath, Consts.FilePath_cli_cppuhelper));
                        // Bootstrap runs on a separate thread so it can be abandoned after
                        // InitializeTimeout seconds; its error reaches the loop through
                        // lastException.
                        Thread initializeThread = new Thread(() =>
                            {
                                try
                                {
                                    unoidl.com.sun.star.lang.XMultiServiceFactory remoteFactory =
                                        (unoidl.com.sun.star.lang.XMultiServiceFactory)
                                        uno.util.Bootstrap.bootstrap().getServiceManager();
                                    Trace.TraceInformation("Remote factory has been created.");
                                    _loader = (XComponentLoader) remoteFactory.createInstance("com.sun.star.frame.Desktop");
                                    Trace.TraceInformation("Loader has been initialized.");
                                }
                                catch (ThreadAbortException)
                                {
                                }
                                catch (Exception exception)
                                {
                                    lastException = exception;
                                }
                            });
                        initializeThread.Start();
                        if (!initializeThread.Join(TimeSpan.FromSeconds(Settings.Default.InitializeTimeout)))
                        {
                            initializeThread.Abort();
                            lastException = new TimeoutException(string.Format("Initializing timeout {0} seconds has been expired.", Settings.Default.InitializeTimeout));
                        }
                    }
                    catch (Exception exception)
                    {
                        lastException = exception;
                    }

                    if (lastException != null)
                    {
                        Trace.TraceWarning("Attempt #{0} to initialize OpenOffice failed. {1}", count, lastException);
                        // After an out-of-memory failure, a full collection runs before the next
                        // attempt.
                        if (lastException is OutOfMemoryException)
                        {
                            Trace.TraceInformation("Collect garbage...");
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                    }
                } while (count < Settings.Default.RetryCount && lastException != null);
                if (lastException != null)
                {
                    throw lastException;
                }
                Trace.TraceInformation("Local context has been created.");
            }
            finally
            {
                rollbackRegistry();
            }
        }

        /// <summary>
        /// Loads the file with Hidden set to true. A null result or any exception increments
        /// _retryLoadDocument and is wrapped in an AooConverterLoadException, which the retry loop
        /// in toPdfThread uses to decide on another pass.
        /// </summary>
        private unoidl.com.sun.star.lang.XComponent initDocument(string file, string target)
        {
            unoidl.com.sun.star.lang.XComponent document = null;
            Exception exception = null;
            try
            {
                Trace.TraceInformation("Loading document...");
                document = _loader.loadComponentFromURL(file, target, 0, new[]
                    {
                        new PropertyValue { Name = Consts.PropertyName_Hidden, Value = new uno.Any(true) }
                    });
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            if (document == null || exception != null)
            {
                _retryLoadDocument++;
                throw new AooConverterLoadException(string.Format("{0} document could not be loaded.", file), exception);
            }
            return document;
        }

        /// <summary>
        /// Builds the store arguments fresh on every call, so the FilterData added by
        /// exportPageByPage never piles up across passes. It waits MaxFreeingMemoryTimeout seconds,
        /// then either stores the whole document or, in page mode, exports the next range into a
        /// temp file.
        /// </summary>
        private void saveDocument(unoidl.com.sun.star.lang.XComponent document, string sourceFile,
                                  string destinationFile, Extension extension)
        {
            PropertyValueList properties = new PropertyValueList();
            properties.Add(Consts.PropertyName_FilterName, convertExtensionToFilterType(extension));
            properties.Add(Consts.PropertyName_Version, Settings.Default.VersionPdf);

            Trace.TraceInformation("Save arguments: {0}", properties);
            Trace.TraceInformation("Freeing memory timeout: {0}. Process id: {1}", Settings.Default.MaxFreeingMemoryTimeout, Process.GetCurrentProcess().Id);
            Thread.Sleep(TimeSpan.FromSeconds(Settings.Default.MaxFreeingMemoryTimeout));
            
            if (!_isRetry)
            {
                try
                {
                    Trace.TraceInformation("Saving {0} document into {1}...", sourceFile, destinationFile);
                    ((XStorable)document).storeToURL(destinationFile, properties.ToArray());
                    Trace.TraceInformation("Saved successfully. {0} document has been converted into {1}.", sourceFile,
                                           destinationFile);
                }
                catch (unoidl.com.sun.star.lang.DisposedException)
                {
                    // A disposed document switches the conversion to page mode; this first failure
                    // does not increment _retrySaveDocument.
                    _isRetry = true;
                    Trace.TraceInformation("Saving failed. Trying to save document page-by-page.");
                    throw new AooConverterSaveException(string.Format("{0} document could not be saved.", destinationFile));
                }
            }
            else
            {
                try
                {
                    Trace.TraceInformation("Trying to save page range {0}-{1}.", _lastProcessedPage + 1, _lastProcessedPage + Settings.Default.TempOutputPdfMaxPages);
                    _listTempFiles.Add(exportPageByPage(document, properties, destinationFile));
                    Trace.TraceInformation("Saved successfully.");
                }
                catch (unoidl.com.sun.star.task.ErrorCodeIOException ex)
                {
                    // Code 3088 on a range export is what ends page mode: the flag is cleared, so
                    // the retry loop stops after this pass, and the temp files collected so far
                    // are merged into the destination.
                    if (ex.ErrCode == 3088)
                    {
                        Trace.TraceInformation("Saving temp files into {0}", destinationFile);
                        _isRetry = false;
                        pdfCombine(destinationFile);
                        Trace.TraceInformation("Saved successfully. {0} document has been converted into {1}.", sourceFile,
                                           destinationFile);
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (unoidl.com.sun.star.lang.DisposedException exception)
                {
                    // exportPageByPage advanced the counter before the store failed, so stepping
                    // back makes the next pass repeat the same range. With ranges of 50 and 100
                    // pages done, 101-150 fails, the counter returns to 100, and 101-150 is tried
                    // again.
                    _lastProcessedPage -= Settings.Default.TempOutputPdfMaxPages;
                    _retrySaveDocument++;
                    throw new AooConverterSaveException(string.Format("{0} document could not be saved.", destinationFile), exception);
                }
            }
        }

        /// <summary>
        /// Maps text-type extensions to the Writer export filter, spreadsheets to the Calc filter
        /// and presentations to the Impress filter; any other value gives null as the filter name.
        /// </summary>
        private string convertExtensionToFilterType(Extension extension)
        {
            switch (extension)
            {
                case Extension.Doc:
                case Extension.Docx:
                case Extension.Txt:
                case Extension.Rtf:
                case Extension.Html:
                case Extension.Odt:
                    return "writer_pdf_Export";
                case Extension.Xls:
                case Extension.Xlsx:
                case Extension.Ods:
                    return "calc_pdf_Export";
                case Extension.Ppt:
                case Extension.Pptx:
                case Extension.Odp:
                    return "impress_pdf_Export";
            }
            return null;
        }

        /// <summary>
        /// Reuses a running soffice whose executable lies in this installation's directory and for
        /// which Is64Bitness returns false. Otherwise it starts soffice.exe from that directory,
        /// headless and without the first-start wizard. Every failure is wrapped in a general
        /// Exception.
        /// </summary>
        private void startOpenOffice()
        {
            try
            {
                Trace.TraceInformation("Starting {0}soffice.exe...", _normalizedAooBinPath);
                foreach (var process in Process.GetProcessesByName("soffice"))
                {
                    // Each process object from GetProcessesByName is disposed, including on the
                    // early return.
                    using (process)
                    {
                        if (!process.HasExited)
                        {
                            if (!process.Is64Bitness())
                            {
                                string processDir = process.MainModule.FileName.GetParentDirectoryNameWithSlash();
                                Trace.TraceInformation("ProcessDir {0}", processDir);
                                if (
                                    string.Equals(processDir, _normalizedAooBinPath,
                                                  StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Trace.TraceInformation("{0}sofice.exe has already started.", _normalizedAooBinPath);
                                    return;
                                }
                            }
                        }
                    }
                }
                // Disposing the Process object releases only the handle; the started soffice keeps
                // running until stopOpenOffice ends it.
                using (Process process = new Process())
                {
                    process.StartInfo.Arguments = "-headless -nofirststartwizard";
                    process.StartInfo.FileName = Path.Combine(_normalizedAooBinPath, "soffice.exe");
                    process.StartInfo.CreateNoWindow = true;
                    if (!process.Start())
                    {
                        throw new InvalidProgramException("OpenOffice failed to start.");
                    }
                }
                Trace.TraceInformation("soffice.exe has been started.");
            }
            catch (Exception exception)
            {
                throw new Exception("An error occurred while starting soffice.exe.", exception);
            }
        }

        /// <summary>
        /// Stops soffice.bin processes from this installation and then their parent. It never
        /// throws: a Win32Exception for one process is logged after a one-second pause and the loop
        /// goes on, and any other error is only logged. This lets callers run it in finally blocks
        /// without replacing the original error.
        /// </summary>
        private void stopOpenOffice()
        {
            try
            {
                Trace.TraceInformation("Stoping for OpenOffice...");
                foreach (var process in Process.GetProcessesByName("soffice.bin"))
                {
                    Process parentProcess = null;
                    try
                    {
                        if (!process.HasExited)
                        {
                            if (!process.Is64Bitness())
                            {
                                string processDir = process.MainModule.FileName.GetParentDirectoryNameWithSlash();
                                Trace.TraceInformation("ProcessDir: {0}", processDir);
                                if (
                                    string.Equals(processDir, _normalizedAooBinPath,
                                                  StringComparison.InvariantCultureIgnoreCase))
                                {
                                    parentProcess = process.GetParent();
                                    process.Stop();
                                    if (parentProcess != null && !parentProcess.HasExited)
                                    {
                                        parentProcess.Stop();
                                    }
                                }
                            }
                        }
                    }
                    catch (System.ComponentModel.Win32Exception win32Exception)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                        Trace.TraceWarning("An error occured during process closing. {0}", win32Exception);
                    }
                    finally
                    {
                        // Both process objects are disposed whether stopping worked or not;
                        // parentProcess stays null when the directory did not match.
                        SafeDisposer.Dispose(process);
                        SafeDisposer.Dispose(parentProcess);
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("An error occurred while stopping OpenOffice. {0}", exception);
            }
        }

        /// <summary>
        /// Reads the key's default value and, when it differs from the normalized path, overwrites
        /// it and sets _isRegistryChanged. A missing default reads as null, and CompareTo with null
        /// returns a positive number, so a missing default counts as different.
        /// </summary>
        private void patchRegistry()
        {
            try
            {
                if (Settings.Default.PatchRegistry)
                {
                    Trace.TraceInformation("Registry fixing...");

                    _defaultOpenOfficeValue = (string)_key.GetValue(String.Empty);

                    if (_normalizedAooBinPath.CompareTo(_defaultOpenOfficeValue) != 0)
                    {
                        Trace.TraceInformation("Name of key by default {0}.", _defaultOpenOfficeValue);
                        _key.SetValue(String.Empty, _normalizedAooBinPath);
                        Trace.TraceInformation("New name of key has been installed: {0}.", _normalizedAooBinPath);
                        _isRegistryChanged = true;
                    }
                    else
                    {
                        Trace.TraceInformation("Old and new names of key are equal.");
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.TraceInformation("Registry error: {0}", exception);
                throw;
            }
        }

        private void rollbackRegistry()
        {
            try
            {
                // Restores only a non-empty saved value; when the key had no default before, the
                // installation path written by patchRegistry stays in place.
                if (Settings.Default.PatchRegistry && !String.IsNullOrEmpty(_defaultOpenOfficeValue) && _isRegistryChanged)
                {
                    _key.SetValue(String.Empty, _defaultOpenOfficeValue);
                    Trace.TraceInformation("Set old name of key {0}.", _defaultOpenOfficeValue);
                }
            }
            catch (Exception exception)
            {
                Trace.TraceInformation("Registry error: {0}", exception);
                throw;
            }
        }

        /// <summary>
        /// Deletes each temp range file after RemovePrefixFile; the first failure ends the loop and
        /// is only logged, so any later files in the list remain.
        /// </summary>
        private void deleteTempFile()
        {
            try
            {
                foreach (string tempFile in _listTempFiles)
                {
                    File.Delete(tempFile.RemovePrefixFile());
                }
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("An error while occurred deleting temp files. {0}", exception);
            }
        }

        /// <summary>
        /// Appends every temp range file, in export order, to one new PdfSharp document and saves
        /// it at the destination. RemovePrefixFile is applied to each path first, just as
        /// PathConverter was applied when the files were named.
        /// </summary>
        private void pdfCombine(string destinationFile)
        {
            using (var outputPDFDocument = new PdfDocument())
            {
                foreach (string tempFile in _listTempFiles)
                {
                    Trace.TraceInformation("Adding {0} temp files into pdf document.", tempFile);
                    outputPDFDocument.AddDocument(tempFile.RemovePrefixFile());
                    Trace.TraceInformation("Added successfully.");
                }
                outputPDFDocument.Save(destinationFile.RemovePrefixFile());
            }
        }

        /// <summary>
        /// Builds the next range and advances _lastProcessedPage in one expression. The left
        /// operand is read first, so with 0 pages done and TempOutputPdfMaxPages 50 the range is
        /// 1-50 and the counter becomes 50. The range goes into FilterData as PageRange, and the
        /// file is written to the temp folder under the destination name plus the range, so out.pdf
        /// gives out_1-50.pdf.
        /// </summary>
        private string exportPageByPage(unoidl.com.sun.star.lang.XComponent document, PropertyValueList propertyValues, string destinationFile)
        {
            Trace.TraceInformation("Trying to get range of pages.");
            string singleRange = (_lastProcessedPage + 1) + "-" + (_lastProcessedPage += Settings.Default.TempOutputPdfMaxPages);
            Trace.TraceInformation("Range of pages - {0}.", singleRange);
            PropertyValueList proValueList = new PropertyValueList();
            proValueList.Add(Consts.PropertyName_PageRange, singleRange);
            propertyValues.Add(Consts.PropertyName_FilterData, proValueList.ToArray());
            Trace.TraceInformation("Trying to get temp name of file.");
            string file = (Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(destinationFile)) + "_" + singleRange + Path.GetExtension(destinationFile)).PathConverter();
            Trace.TraceInformation("Temp name of file - {0}.", file);
            Trace.TraceInformation("Trying to save temp file.");
            ((XStorable)document).storeToURL(file, propertyValues.ToArray());
            Trace.TraceInformation("Temp file was saved successfully.");
            return file;
        }

        #endregion
    }
}
