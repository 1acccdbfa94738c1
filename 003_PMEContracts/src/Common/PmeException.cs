using System;
using System.Runtime.Serialization;

namespace PME.Contracts.Common
{
    /// <summary>
    /// Generalisierte PMException, bietet beim geeigneten loggen von Exceptions noch mehr Informationen zur Definition/Idendifizierung
    /// </summary>
    [Serializable]
    public abstract class PmeException : ApplicationException
    {
        /// <summary>
        /// Einheitliche Fehlercodes
        /// </summary>
        public abstract string PmeCode { get; }

        /// <summary>
        /// For derived errors that have no inner exception.
        /// </summary>
        protected PmeException(string message) : base(message)
        {

        }

        /// <summary>
        /// For derived errors that pass a message and an inner exception.
        /// </summary>
        protected PmeException(string message, Exception ex) : base(message, ex)
        {

        }

        /// <summary>
        /// Deserialization needs this; each derived error must declare a matching constructor that
        /// chains here.
        /// </summary>
        protected PmeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {

        }
    }
}
