namespace Ellevo.Connectivity.IpcClient
{
    internal static class ErrorMessageHelper
    {
        /// <summary>
        /// The error of an error response: the server's code and text.
        /// </summary>
        public static ErrorMessage FromResponse(in ResponseMessage message)
            => message.ResponseCode.IsInternalParsingError
                ? new InternalErrorMessage(message.ErrorMessage ?? "The response could not be read.")
                : new ServerErrorMessage(message.ResponseCode.ErrorCode, message.ErrorMessage);
    }
}
