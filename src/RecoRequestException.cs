namespace Microsoft.Speech.Tools.AppDev
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Represents recognition request exception.
    /// </summary>
    [Serializable]
    public class RecoRequestException : Exception
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public RecoRequestException()
        {
        }

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">Message or reason for exception.</param>
        public RecoRequestException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Constructor with message and inner exception.
        /// </summary>
        /// <param name="message">Message or reason for exception.</param>
        /// <param name="innerException">Inner exception that triggered this exception.</param>
        public RecoRequestException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor Serialization
        /// </summary>
        /// <param name="info">An object that describes the target and source Stream to which data should
        /// be serialized.</param>
        /// <param name="context">An object describing the source and destination of the serialized data.</param>
        protected RecoRequestException(
            SerializationInfo info, 
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
