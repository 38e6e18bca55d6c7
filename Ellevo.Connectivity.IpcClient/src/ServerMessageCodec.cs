/*
 * The frames of the binary server protocol (see the wire protocol in the README).
 * Request:  Int32 length | Int32 stream id | UInt8 length + service | UInt8 length + request
 *           | UInt16 length + fields | UInt16 length + conditions | data block (GV5 table) or nothing.
 * Response: Int32 length | Int32 stream id | Int64 response code | with the error bit, UInt16 length
 *           + error text | payload: the rest of the frame, a GV5 table, a GV6 table (with column
 *           names) or JSON text, as the code's format says; nothing left means no payload.
 * Strings are UTF-8.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json.Linq;

namespace Ellevo.Connectivity.IpcClient
{
    internal static class ServerMessageCodec
    {
        public static ArraySegment<byte> WriteRequest(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock)
        {
            var writer = new BigEndianWriter();
            writer.WriteInt32(streamId);
            WriteString(writer, serviceName, 1);
            WriteString(writer, requestName, 1);
            WriteString(writer, fields, 2);
            WriteString(writer, conditions, 2);
            writer.WriteBytes(dataBlock);
            return writer.ToMessage();
        }

        private static void WriteString(BigEndianWriter writer, string value, int lengthSize)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (lengthSize == 1)
            {
                if (bytes.Length > byte.MaxValue)
                    throw new ArgumentException("Name too long.");
                writer.WriteByte((byte)bytes.Length);
            }
            else
            {
                if (bytes.Length > ushort.MaxValue)
                    throw new ArgumentException("String too long.");
                writer.WriteInt16((short)bytes.Length);
            }
            writer.WriteBytes(bytes);
        }

        /// <summary>
        /// Reads one response frame. A frame whose payload can't be read still yields a message, with
        /// the internal parsing error set, and the stream stays at the next frame.
        /// </summary>
        public static ResponseMessage ReadResponse(Stream stream, byte[] buffer, int session)
        {
            var reader = BigEndianReader.BeginRead(stream, buffer, out var messageSize);
            if (messageSize < 16)
                throw new BigEndianReaderException("Response frame too short.");

            var streamId = reader.ReadInt32();
            var code = new ResponseCode(reader.ReadInt64());
            string errorMessage = null;

            if (code.IsError)
                errorMessage = reader.ReadString(reader.ReadUInt16(), Encoding.UTF8);

            Payload payload = null;
            try
            {
                if (reader.BytesRemaining > 0)
                {
                    switch (code.Format)
                    {
                        case MessageFormat.GV5:
                            payload = Gv5Serializer.ReadTable(ref reader, withColumnNames: false);
                            break;
                        case MessageFormat.GV6:
                            payload = Gv5Serializer.ReadTable(ref reader, withColumnNames: true);
                            break;
                        case MessageFormat.Json:
                            payload = new JsonPayload(JToken.Parse(reader.ReadString(reader.BytesRemaining, Encoding.UTF8)));
                            break;
                    }
                }
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                code = new ResponseCode(code.Value | ResponseCode.ErrorBit | ResponseCode.InternalParsingErrorBit | ResponseCode.StreamTerminationBit);
                errorMessage = "Unable to read the response: " + ex.Message;
                payload = null;
            }

            reader.ReadRemainingBytes();
            return new ResponseMessage(session, streamId, code, errorMessage, payload);
        }
    }
}
