using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using QuadeRex.Diagnostics;
using Newtonsoft.Json;

namespace Ellevo.Connectivity.AvalancheClient
{
    /// <summary>
    /// Helper class for compiling trace strings.
    /// </summary>
    public static class TraceHelpers
    {
        /// <summary>
        /// Gets the time span as string in the format "0.### s".
        /// </summary>
        /// <param name="ts">The time span.</param>
        /// <returns>The time span as string.</returns>
        public static string ToTraceString(this TimeSpan ts)
        {
            return $"{ts.TotalSeconds:0.###} s";
        }

        /// <summary>
        /// Gets the HTTP status code as string in the format "200 - OK".
        /// </summary>
        /// <param name="code">The code.</param>
        /// <returns></returns>
        public static string ToTraceString(this HttpStatusCode code)
        {
            return $"{(int) code} - {code}";
        }

        /// <summary>
        /// Returns the method as prescribed by the HTTP specification, that is all-uppercase letters.
        /// </summary>
        /// <param name="method">The method.</param>
        /// <returns>The method in plain text.</returns>
        public static string AsString(this RequestMethod method)
        {
            switch (method)
            {
                case RequestMethod.Get:
                    return "GET";
                case RequestMethod.Post:
                    return "POST";
                case RequestMethod.Auto:
                    return "AUTO";
                default:
                    throw new Exception($"Unknown method {method}");
            }
        }

        /// <summary>
        /// Traces that a request is happening.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="request">The request.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="extraContent">Any extra content to append to the trace message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceRequest(this TraceSource source, HttpWebRequest request, int requestId, string extraContent = null)
        {
            source.TraceInformation($"(R{requestId}) {request.Method} {request.RequestUri} {extraContent ?? string.Empty}");
        }

        /// <summary>
        /// Traces that a request is happening.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="request">The request.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="message">The error message.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceRequestError(this TraceSource source, HttpWebRequest request, int requestId, string message)
        {
            source.TraceError($"(R{requestId}) {request.Method} {request.RequestUri} - {message}");
        }

        /// <summary>
        /// Traces that a request is happening.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="request">The request.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="message">The error message.</param>
        /// <param name="requestDuration">The time taken for the request to finish.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceRequestError(this TraceSource source, HttpWebRequest request, int requestId, string message,
            TimeSpan requestDuration)
        {
            source.TraceError($"(R{requestId}) {request.Method} {request.RequestUri} - {message} [{requestDuration.ToTraceString()}]");
        }

        /// <summary>
        /// Traces that a response for a request has been received.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="response">The HTTP response.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="requestDuration">The time taken to process the request since it was created.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceResponse(this TraceSource source,
            TraceSwitch traceSwitch, HttpWebResponse response,
            int requestId, TimeSpan requestDuration)
        {
            if (traceSwitch.Level >= TraceLevel.Info)
            {
                source.TraceInformation($"(R{requestId}) {response.Method} {response.ResponseUri} - {response.StatusCode.ToTraceString()} [{requestDuration.ToTraceString()}]");
            }
        }

        /// <summary>
        /// Traces that a response for a request has failed with protocol error or similar.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="request">The HTTP request.</param>
        /// <param name="ex">The exception.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="requestDuration">The time taken to process the request since it was created.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceResponse(this TraceSource source,
            TraceSwitch traceSwitch, HttpWebRequest request, WebException ex,
            int requestId, TimeSpan requestDuration)
        {
            if (traceSwitch.Level >= TraceLevel.Error)
            {
                if (ex.Response is HttpWebResponse response)
                {
                    source.TraceError($"(R{requestId}) {response.Method} {response.ResponseUri} - {response.StatusCode.ToTraceString()} | {ex.Status} ({ex.Message}) [{requestDuration.ToTraceString()}]");
                }
                else
                {
                    source.TraceError($"(R{requestId}) {request.Method} {request.RequestUri} - {ex.Status} ({ex.Message}) [{requestDuration.ToTraceString()}]");
                }
            }
        }

        /// <summary>
        /// Traces the content of a request body.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="request">The HTTP request.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="body">The content body payload.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Conditional("TRACE")]
        public static void TraceRequestBody(this TraceSource source,
            TraceSwitch traceSwitch, HttpWebRequest request, int requestId,
            string body)
        {
            if (traceSwitch.Level >= TraceLevel.Info)
            {
                source.TraceInformation($"(R{requestId}) >> Body ({request.ContentType}):\n{body}");
            }
        }

        /// <summary>
        /// Traces the decoded response if the trace switch is set to <see cref="TraceLevel.Info"/>.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="element">The XML element.</param>
        [Conditional("TRACE")]
        public static void TraceDecodedResponseIfEnabled(this TraceSource source,
            TraceSwitch traceSwitch, int requestId, XElement element)
        {
            if (element != null)
            {
                try
                {
                    TraceString(source, traceSwitch, requestId, element.ToString());
                }
                catch (OutOfMemoryException)
                {
                    WarnOutOfMemory(source, traceSwitch, requestId);
                }
            }
        }

        /// <summary>
        /// Traces the decoded response if the trace switch is set to <see cref="TraceLevel.Info"/>.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="stringBuilder">The string builder containing the response.</param>
        [Conditional("TRACE")]
        public static void TraceDecodedResponseIfEnabled(this TraceSource source,
            TraceSwitch traceSwitch, int requestId, StringBuilder stringBuilder)
        {
            if (stringBuilder != null)
            {
                try
                {
                    TraceString(source, traceSwitch, requestId, stringBuilder.ToString());
                }
                catch (OutOfMemoryException)
                {
                    WarnOutOfMemory(source, traceSwitch, requestId);
                }
            }
        }

        /// <summary>
        /// Traces the decoded response if the trace switch is set to <see cref="TraceLevel.Info"/>.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="rawResponse">The raw response.</param>
        [Conditional("TRACE")]
        public static void TraceDecodedResponseIfEnabled(this TraceSource source,
            TraceSwitch traceSwitch, int requestId, string rawResponse)
        {
            if (rawResponse != null)
            {
                try
                {
                    TraceString(source, traceSwitch, requestId, rawResponse);
                }
                catch (OutOfMemoryException)
                {
                    WarnOutOfMemory(source, traceSwitch, requestId);
                }
            }
        }

        /// <summary>
        /// Warns that tracing the decoded response was not possible due to size constraints.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <exception cref="ArgumentNullException"><paramref name="source"/> or <paramref name="traceSwitch"/> are <c>null</c>.</exception>
        private static void WarnOutOfMemory(this TraceSource source, TraceSwitch traceSwitch, int requestId)
        {
            if (traceSwitch.Level >= TraceLevel.Warning)
            {
                source.TraceEvent(TraceEventType.Warning, 0, $"(R{requestId}) Failed to trace decoded response: Out of memory.");
            }
        }

        /// <summary>
        /// Traces an empty decoded response (e.g. this was an operation that has none).
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        [Conditional("TRACE")]
        public static void TraceEmptyDecodedResponseIfEnabled(this TraceSource source,
            TraceSwitch traceSwitch, int requestId)
        {
            TraceString(source, traceSwitch, requestId, "<empty response>");
        }

        /// <summary>
        /// Traces a string using the supplied trace source and trace switch.
        /// </summary>
        /// <param name="source">The trace source.</param>
        /// <param name="traceSwitch">The trace switch that controls passively the amount of output.</param>
        /// <param name="requestId">The request identifier.</param>
        /// <param name="str">The string.</param>
        private static void TraceString(this TraceSource source, TraceSwitch traceSwitch, int requestId, string str)
        {
            if (traceSwitch.Level < TraceLevel.Info)
            {
                return;
            }

            string prefix = str.StartsWith(Environment.NewLine)
                ? $"(R{requestId}) Decoded response"
                : $"(R{requestId}) Decoded response {Environment.NewLine}";

            if (str.Length > 1240)
            {
                if (traceSwitch.Level >= TraceLevel.Verbose)
                {
                    source.TraceInformation(prefix + str);
                }
                else
                {
                    source.TraceInformation(prefix + GetFirstLines(str, 20));
                }
            }
            else
            {
                source.TraceInformation(prefix + str);
            }
        }

        /// <summary>
        /// Appends an ad-hoc CSV field to the buffer.
        /// </summary>
        /// <param name="fieldIndex">The index of the field within the line.</param>
        /// <param name="fieldValue">The field value.</param>
        /// <param name="buffer">The buffer.</param>
        private static void AppendCsvField(int fieldIndex, string fieldValue, StringBuilder buffer)
        {
            bool RequiresQuotes()
            {
                for (int i = 0; i < fieldValue.Length; ++i)
                {
                    char c = fieldValue[i];
                    if (c == ',' || "\"\r\n".IndexOf(c) >= 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            void Enquote()
            {
                buffer.Append('\"');
                foreach (char c in fieldValue)
                {
                    if (c == '\"')
                    {
                        buffer.Append('\"');
                    }

                    buffer.Append(c);
                }

                buffer.Append('\"');
            }

            if (fieldIndex > 0)
            {
                buffer.Append(',');
            }

            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }

            if (RequiresQuotes())
            {
                Enquote();
            }
            else
            {
                buffer.Append(fieldValue);
            }
        }

        /// <summary>
        /// Appends an ad-hoc CSV line to the buffer.
        /// </summary>
        /// <param name="fieldValues">The field values.</param>
        /// <param name="buffer">The buffer.</param>
        public static bool AppendCsvLine(IList<string> fieldValues, StringBuilder buffer)
        {
            if (buffer == null)
            {
                return false;
            }
            try
            {
                buffer.AppendLine().Append(" >  ");
                for (int c = 0; c < fieldValues.Count; ++c)
                {
                    AppendCsvField(c, fieldValues[c],buffer);
                }
            }
            catch (OutOfMemoryException)
            {
                buffer.Clear();
                return false;
            }

            return true;
        }

        internal readonly struct JsonProperty
        {
            public readonly string Name;
            public readonly string Value;
            public readonly JsonToken TokenType;

            public JsonProperty(string name, string value, JsonToken tokenType)
            {
                this.Name = name ?? throw new ArgumentNullException(nameof(name));
                this.Value = value ?? String.Empty;
                this.TokenType = tokenType;
            }
        }

        internal static bool AppendJsonProperties(IList<JsonProperty> properties, StringBuilder buffer)
        {
            if (properties == null || buffer == null)
            {
                return false;
            }
            try
            {
                if (properties.Count > 0)
                {
                    buffer.Append("{ ");
                    for (int c = 0; c < properties.Count; ++c)
                    {
                        JsonProperty p = properties[c];
                        buffer.Append("\"" + EscapeJson(p.Name) + "\":");
                        if (p.TokenType == JsonToken.String) buffer.Append("\"");
                        buffer.Append(p.TokenType == JsonToken.String ? EscapeJson(p.Value) : (p.Value ?? ""));
                        if (p.TokenType == JsonToken.String) buffer.Append("\"");

                        if (c != properties.Count-1)
                        {
                            buffer.Append(",");
                        }
                    }

                    buffer.AppendLine(" }");
                }
            }
            catch (OutOfMemoryException)
            {
                buffer.Clear();
                return false;
            }

            return true;
        }

        private static string EscapeJson(string s)
        {
            string quoted = JsonConvert.ToString(s ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Gets a string consisting of the first <paramref name="lineCount"/> lines of
        /// <paramref name="str"/>. The last line will have no trailing new line.
        /// </summary>
        /// <param name="str">The string.</param>
        /// <param name="lineCount">The line count.</param>
        /// <returns>A string consisting of first lines of <paramref name="str"/>.</returns>
        private static string GetFirstLines(string str, int lineCount)
        {
            int linesFound = 0;
            for (int i = 0; i < str.Length; ++i)
            {
                // hard cut at certain size
                if (i >= 1024)
                {
                    return str.Substring(0, 1024);
                }

                // soft cut after N lines
                if (str[i] == '\n' && i > 1)
                {
                    if (++linesFound >= lineCount)
                    {
                        if (str[i - 1] == '\r')
                        {
                            return str.Substring(0, i - 1);
                        }

                        return str.Substring(0, i);
                    }
                }
            }

            return str;
        }
    }
}
