/*
 * Base type of the converter's load, save and initialize exceptions; every constructor only
 * forwards to Exception.
 */
using System;

namespace Torlatix.OfficeDocuments.Converters
{
    [Serializable]
    class AooConverterException : Exception
    {
        public AooConverterException()
        {
        }

        public AooConverterException(string message)
            : base(message)
        {
        }

        public AooConverterException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt when it is deserialized.
        /// </summary>
        public AooConverterException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
