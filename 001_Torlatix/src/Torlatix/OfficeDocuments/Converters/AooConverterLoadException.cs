/*
 * Thrown by initDocument when loading fails; toPdfThread retries on it while _retryLoadDocument
 * stays below RetryCount.
 */
using System;

namespace Torlatix.OfficeDocuments.Converters
{
    class AooConverterLoadException : AooConverterException
    {
        public AooConverterLoadException()
        {
        }

        public AooConverterLoadException(string message)
            : base(message)
        {
        }

        public AooConverterLoadException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
