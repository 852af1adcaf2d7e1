using System;
using System.Runtime.Serialization;

namespace Siemens.TiaPortal.OpennessContracts
{
    /// <summary>
    /// Exception type used when a TIA Openness API call cannot be performed.
    /// </summary>
    [Serializable]
    public sealed class OpennessAccessException : Exception
    {
        /// <summary>
        /// Initializes a new instance without an explicit message.
        /// </summary>
        public OpennessAccessException()
        {
        }

        /// <summary>
        /// Initializes a new instance with an explicit message.
        /// </summary>
        /// <param name="message">Describes why the failure occurred.</param>
        public OpennessAccessException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance with inner exception details.
        /// </summary>
        /// <param name="message">Describes why the failure occurred.</param>
        /// <param name="innerException">The exception that triggered this failure.</param>
        public OpennessAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Called through reflection when the exception is deserialized, so it can stay private on
        /// a sealed type. Without it, deserializing this type fails. The base call restores the
        /// message and inner exception; this type adds no fields.
        /// </summary>
        private OpennessAccessException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
