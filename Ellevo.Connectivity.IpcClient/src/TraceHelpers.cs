using System.Diagnostics;
using System.Text;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class TraceHelpers
    {
        public static void TraceDecodedResponse(in ResponseMessage message, string header)
        {
            var text = new StringBuilder(header);
            if (message.ResponseCode.IsError)
                text.Append(" error ").Append(message.ResponseCode.ErrorCode).Append(": ").Append(message.ErrorMessage);
            message.Payload?.Match(
                binary =>
                {
                    for (var row = 0; row < binary.Rows; row++)
                    {
                        text.AppendLine();
                        for (var column = 0; column < binary.Columns; column++)
                            text.Append(column == 0 ? "  " : " | ").Append(binary.Data[row * binary.Columns + column]);
                    }
                },
                json => text.AppendLine().Append(json.Data.ToString()));
            Trace.TraceInformation(text.ToString());
        }

        public static void TraceDecodedResponse<R>(in ResponseMessage message, RowDeserializerType<R> deserializer, string header)
            => TraceDecodedResponse(in message, header);

        public static void TraceDecodedResponseError(string error, string header)
            => Trace.TraceError(header + ": " + error);
    }
}
