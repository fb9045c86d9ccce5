/*
 * Subclass of AooConverterException that adds no state; its three constructors forward the message
 * and inner exception to the base.
 */
using System;

namespace Torlatix.OfficeDocuments.Converters
{
    class AooConverterInitializeException : AooConverterException
    {
        public AooConverterInitializeException()
        {
        }

        public AooConverterInitializeException(string message) : base(message)
        {
        }

        public AooConverterInitializeException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
