using System;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class QueryExceptionHelper
    {
        /// <summary>
        /// The exception of an error response: the server's code and text, or an internal error
        /// when the response could not be read.
        /// </summary>
        public static Exception FromResponse(in ResponseMessage message)
            => message.ResponseCode.IsInternalParsingError
                ? new InternalException(message.ErrorMessage ?? "The response could not be read.")
                : new QueryException(message.ResponseCode.ErrorCode, message.ErrorMessage ?? $"Server error {message.ResponseCode.ErrorCode}.");
    }
}
