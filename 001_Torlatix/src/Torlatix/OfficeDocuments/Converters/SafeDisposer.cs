using System;
using System.Diagnostics;
using unoidl.com.sun.star.lang;

namespace Torlatix.OfficeDocuments.Converters
{
    /// <summary>
    /// Disposes from finally blocks: null is skipped and a failure is only logged, so it never
    /// hides the exception that is already on its way.
    /// </summary>
    static class SafeDisposer
    {
        public static void Dispose(XComponent component)
        {
            if (component != null)
            {
                dispose(component.dispose);
            }
        }

        public static void Dispose(IDisposable disposable)
        {
            if (disposable != null)
            {
                dispose(disposable.Dispose);
            }
        }

        private static void dispose(Action dispose)
        {
            try
            {
                dispose();
            }
            catch (Exception exception)
            {
                Trace.TraceWarning("An error occurred while disposing. {0}", exception);
            }
        }
    }
}
