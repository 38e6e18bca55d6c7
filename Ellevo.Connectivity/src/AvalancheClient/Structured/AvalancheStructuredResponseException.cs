/*
 * Exception carrying an Avalanche response status and a numeric error code, convertible to and
 * from AvalancheStructuredResponse. The shorter constructors chain to fuller ones, defaulting the
 * status to GeneralError and the error code to 0. Status and ErrorCode take part in binary
 * serialization: GetObjectData writes them under their property names and the protected
 * constructor reads them back under the same names, so the two must change together.
 */
using System;
using System.Runtime.Serialization;


namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    [Serializable]
    public class AvalancheStructuredResponseException : ApplicationException
    {
        public AvalancheStructuredResponseStatus Status { get; }

        public int ErrorCode { get; }

        public AvalancheStructuredResponseException()
            : this(AvalancheStructuredResponseStatus.GeneralError)
        {
        }

        public AvalancheStructuredResponseException(string message)
            : this(AvalancheStructuredResponseStatus.GeneralError, message)
        {
        }

        public AvalancheStructuredResponseException(string message, Exception innerException)
            : this(AvalancheStructuredResponseStatus.GeneralError, message, innerException)
        {
        }

        /// <summary>
        /// With no message given, the text is built from the enum name, so a Timeout status gives
        /// "Avalanche response error: Timeout".
        /// </summary>
        public AvalancheStructuredResponseException(AvalancheStructuredResponseStatus status, int errorCode = 0)
            : base($"Avalanche response error: {status}")
        {
            Status = status;
            ErrorCode = errorCode;
        }

        public AvalancheStructuredResponseException(AvalancheStructuredResponseStatus status, string message, int errorCode = 0)
            : base(message)
        {
            Status = status;
            ErrorCode = errorCode;
        }

        /// <summary>
        /// This overload has no error-code parameter, so ErrorCode is always 0 here.
        /// </summary>
        public AvalancheStructuredResponseException(AvalancheStructuredResponseStatus status, string message, Exception innerException)
            : base(message, innerException)
        {
            Status = status;
            ErrorCode = 0;
        }

        public AvalancheStructuredResponseException(AvalancheStructuredResponseStatus status, string message, int errorCode, Exception innerException)
            : base(message, innerException)
        {
            Status = status;
            ErrorCode = errorCode;
        }

        protected AvalancheStructuredResponseException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
            Status = (AvalancheStructuredResponseStatus)serializationInfo.GetValue(nameof(Status), typeof(AvalancheStructuredResponseStatus));
            ErrorCode = serializationInfo.GetInt32(nameof(ErrorCode));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(Status), Status, typeof(AvalancheStructuredResponseStatus));
            info.AddValue(nameof(ErrorCode), ErrorCode);
        }

        public static AvalancheStructuredResponseException FromAvalancheResponse(AvalancheStructuredResponse response)
        {
            // Only Status and Message are copied; the response's own Exception is not attached as
            // the inner exception.
            return new AvalancheStructuredResponseException(response.Status, response.Message);
        }

        public static AvalancheStructuredResponseException FromAvalancheResponse(AvalancheStructuredResponse response, Exception innerException)
        {
            return new AvalancheStructuredResponseException(response.Status, response.Message, innerException);
        }

        /// <summary>
        /// Produces a status-only response with no result sets. ErrorCode and InnerException are
        /// not carried over, so a round trip through this conversion loses them.
        /// </summary>
        public static implicit operator AvalancheStructuredResponse(AvalancheStructuredResponseException e)
        {
            return new AvalancheStructuredResponse(e.Status, e.Message);
        }
    }
}
