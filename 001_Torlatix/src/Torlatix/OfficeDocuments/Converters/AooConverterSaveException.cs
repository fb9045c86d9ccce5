/*
 * Thrown by saveDocument when a store hits a disposed document; toPdfThread retries on it while
 * _retrySaveDocument stays below RetryCount.
 */
using System;

namespace Torlatix.OfficeDocuments.Converters
{
    class AooConverterSaveException : AooConverterException
    {
        public AooConverterSaveException()
        {
        }

        public AooConverterSaveException(string message)
            : base(message)
        {
        }

        public AooConverterSaveException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
