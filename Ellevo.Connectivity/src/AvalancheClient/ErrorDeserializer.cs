/*
 * Turns the body of a failed server response into an ErrorMessage. Deserialize reads the whole
 * body as UTF-8 and traces it at verbose level. It then tries the parser for the request's format
 * first, falls back to the other two, and finally wraps the raw text. Each Try method catches any
 * parse exception, traces it at error level and returns null so the next parser runs. A null
 * stream or an empty body yields a generic message built from the HTTP status. Any other exception
 * in the process, including an unsupported format, is caught and returned as a
 * GenericErrorMessage. The method therefore does not throw to its caller.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json.Linq;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal static class ErrorDeserializer
    {
        private const string __indentStr = "  > ";

        public static ErrorMessage Deserialize(RequestFormat format, [CanBeNull] Stream stream, HttpStatusCode statusCode, int requestId)
        {
            string ReadStreamToString(Stream input)
            {
                // With its default settings, disposing the StreamReader also closes the given
                // stream.
                using var reader = new StreamReader(input, Encoding.UTF8);

                return reader.ReadToEnd();
            }

            ErrorMessage? decodedContent = null;

            try
            {
                if (stream != null)
                {
                    string streamContent = ReadStreamToString(stream);

                    if (!string.IsNullOrEmpty(streamContent))
                    {
                        if (TraceSwitches.AvalancheDecodedResponses.Level >= TraceLevel.Verbose)
                        {
                            // Trace output is indented with the prefix above to keep multi-line
                            // bodies readable in the log.
                            TraceSources.TraceVerbose(AvalancheConnection.TraceSource, $"(R{requestId}) received error response content\n{TextUtilities.Indent(streamContent, __indentStr)}");
                        }

                        // The order only sets which parser is tried first; every format ends with
                        // the plain-text fallback, so a non-empty body always yields a message.
                        return format switch
                        {
                            RequestFormat.Xml =>
                                TryGetXmlErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetJsonErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetCsvErrorMessage(streamContent, statusCode, requestId)
                                ?? GetErrorMessageAsPlainText(streamContent, statusCode),
                            RequestFormat.Csv =>
                                TryGetCsvErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetXmlErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetJsonErrorMessage(streamContent, statusCode, requestId)
                                ?? GetErrorMessageAsPlainText(streamContent, statusCode),
                            RequestFormat.Json =>
                                TryGetJsonErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetXmlErrorMessage(streamContent, statusCode, requestId)
                                ?? TryGetCsvErrorMessage(streamContent, statusCode, requestId)
                                ?? GetErrorMessageAsPlainText(streamContent, statusCode),
                            _ => throw new System.ArgumentException($"Unsupported request format: {format}", nameof(format))
                        };
                    }
                }

                // Reached only when there is no stream or its body is empty.
                return decodedContent ?? GetGenericErrorMessage(statusCode);
            }
            catch (System.Exception ex)
            {
                if (TraceSwitches.AvalancheTraffic.Level >= TraceLevel.Error)
                {
                    TraceSources.TraceError(AvalancheConnection.TraceSource, $"Failed to parse error response for ID={requestId}:{System.Environment.NewLine}{TextUtilities.Indent(ex.ToString(), __indentStr)}");
                }

                // Status codes print as number and name, for example "code 404: NotFound".
                return new GenericErrorMessage($"Failed to parse error response (code {(int)statusCode}: {statusCode}): {ex.Message}");
            }
        }

        [UsedImplicitly]
        private static ErrorMessage? TryGetXmlErrorMessage(string streamContent, HttpStatusCode statusCode, int requestId)
        {
            try
            {
                using var streamReader = new StringReader(streamContent);

                return DeserializeXml(streamReader);
            }
            catch (System.Exception ex)
            {
                if (TraceSwitches.AvalancheTraffic.Level >= TraceLevel.Error)
                {
                    TraceSources.TraceError(AvalancheConnection.TraceSource,
                        $"(R{requestId}) failed to parse XML:{System.Environment.NewLine}" +
                        $"{TextUtilities.Indent(ex.ToString(), __indentStr)}");
                }

                return null;
            }
        }

        [UsedImplicitly]
        private static ErrorMessage? TryGetCsvErrorMessage(string streamContent, HttpStatusCode statusCode, int requestId)
        {
            try
            {
                using var streamReader = new StringReader(streamContent);

                return DeserializeCsv(streamReader);
            }
            catch (System.Exception ex)
            {
                if (TraceSwitches.AvalancheTraffic.Level >= TraceLevel.Error)
                {
                    TraceSources.TraceError(AvalancheConnection.TraceSource,
                        $"(R{requestId}) failed to parse server message as CSV:{System.Environment.NewLine}" +
                        $"{TextUtilities.Indent(ex.ToString(), __indentStr)}");
                }

                return null;
            }
        }

        private static ErrorMessage? TryGetJsonErrorMessage(string streamContent, HttpStatusCode statusCode, int requestId)
        {
            try
            {
                return DeserializeJson(streamContent);
            }
            catch (System.Exception ex)
            {
                if (TraceSwitches.AvalancheTraffic.Level >= TraceLevel.Error)
                {
                    TraceSources.TraceError(AvalancheConnection.TraceSource,
                        $"(R{requestId}) failed to parse server message as JSON:{System.Environment.NewLine}" +
                        $"{TextUtilities.Indent(ex.ToString(), __indentStr)}");
                }

                return null;
            }
        }

        private static ErrorMessage GetErrorMessageAsPlainText(string streamContent, HttpStatusCode statusCode)
        {
            if (streamContent.StartsWith("{"))
            {
                // Sometimes Avalanche returns the error report as plain (JSON) text
                streamContent = TextUtilities.Flatten(streamContent, " ");
            }

            // Error code 0 marks a body that no parser understood; the raw text is kept for
            // diagnosis.
            return new ServerErrorMessage(0, $"Error response (code {(int)statusCode}: {statusCode}); raw content=" + streamContent);
        }

        [UsedImplicitly]
        private static ErrorMessage GetGenericErrorMessage(HttpStatusCode statusCode)
        {
            return new GenericErrorMessage($"Error response (code {(int)statusCode}: {statusCode}).");
        }

        [UsedImplicitly]
        private static ErrorMessage? DeserializeXml(TextReader streamReader)
        {
            // Throws on input that is not XML; TryGetXmlErrorMessage turns that into null.
            var xml = XElement.Load(streamReader);

            // Only a root element named Error is accepted.
            if (xml == null || xml.Name != "Error")
            {
                return null;
            }

            int? errorCode = xml.GetAttributeAsInt("Code");
            string? errorMessage = xml.GetAttributeAsString("Message");

            // Both a numeric Code attribute and a non-empty Message attribute are required;
            // otherwise the next parser is tried.
            if (errorCode == null || string.IsNullOrEmpty(errorMessage))
            {
                return null;
            }

            return new ServerErrorMessage(errorCode.Value, errorMessage);
        }

        [UsedImplicitly]
        private static ErrorMessage? DeserializeCsv(TextReader streamReader)
        {
            if (streamReader.Peek() == -1)
            {
                // Empty input returns a placeholder rather than null, so no later parser is tried.
                return new ServerErrorMessage(0, "<missing error message content>");
            }

            var stringBuffer = new StringBuilder();

            var headerValues = new List<string>(2);
            // The header must be exactly two fields, ErrorCode and ErrorMessage, compared without
            // regard to case. For example, "ErrorCode,ErrorMessage\n42,Bad input" gives code 42
            // and message "Bad input".
            bool headerOk = CsvParser.SplitCsvLine(streamReader, headerValues, stringBuffer) &&
                            headerValues.Count == 2 &&
                            string.Equals(headerValues[0], "ErrorCode", System.StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(headerValues[1], "ErrorMessage", System.StringComparison.OrdinalIgnoreCase);


            int errorCode = 0;
            var fieldValues = new List<string>(2);
            // The data line is read even when the header check fails; the result counts only if
            // both checks pass. NumberStyles.Any also accepts signs, surrounding whitespace and
            // thousands separators in the code.
            bool dataOk = CsvParser.SplitCsvLine(streamReader, fieldValues, stringBuffer) &&
                          fieldValues.Count == 2 &&
                          int.TryParse(fieldValues[0], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out errorCode) &&
                          fieldValues[1] != null;

            if (headerOk && dataOk)
            {
                return new ServerErrorMessage(
                    errorCode,
                    string.IsNullOrEmpty(fieldValues[1]) ? "<missing error message>" : fieldValues[1]);
            }

            return null;
        }

        [UsedImplicitly]
        private static ErrorMessage? DeserializeJson(string streamReader)
        {
            // Throws unless the text is a JSON object; TryGetJsonErrorMessage turns that into
            // null.
            var jObject = JObject.Parse(streamReader);

            // Key lookup is case-sensitive, so only lowercase "errorcode" and "message" match.
            if (!jObject.ContainsKey("errorcode") || !jObject.ContainsKey("message"))
            {
                return null;
            }

            // The explicit int cast throws if the value cannot be converted, which sends the body
            // to the next parser. For example, {"errorcode":7,"message":"x"} gives code 7 and
            // message "x".
            int errorCode = (int)jObject["errorcode"]!;
            string fieldValue = (string)jObject["message"]!;

            return new ServerErrorMessage(errorCode, fieldValue);
        }
    }
}
