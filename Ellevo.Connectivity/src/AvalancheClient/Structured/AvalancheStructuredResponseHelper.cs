/*
 * Turns raw Avalanche HTTP responses into AvalancheStructuredResponse values and maps request
 * failures onto exceptions. ProcessResponseAsync reads the whole body into a growing buffer, then
 * parses it as XML or JSON according to the request format. The XML path expects a Results root
 * holding Result elements, each with Row elements, each with Field elements named by a Name
 * attribute; these become result sets, rows and fields in the same nesting. The JSON path expects
 * a root array, and each element becomes a result set with one row whose fields are flattened from
 * that element's properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public static class AvalancheStructuredResponseHelper
    {
        /// <summary>
        /// Forwards to SendRequestAsync with null for its first two arguments; an
        /// OperationCanceledException passes through unchanged.
        /// </summary>
        public static async Task<AvalancheStructuredResponse> TrapSendRequestAsync(AvalancheStructuredRequest request, CancellationToken? cancellationToken = null)
        {
            try
            {
                return await request.SendRequestAsync(null, null, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AvalancheStructuredResponseException e)
            {
                // A Cancelled status is rewrapped as OperationCanceledException, keeping the
                // original as inner exception and tying it to the token when one was given, so
                // callers catch both cancellation routes the same way. Other statuses are rethrown
                // as is.
                if (e.Status == AvalancheStructuredResponseStatus.Cancelled)
                {
                    throw cancellationToken != null
                        ? new OperationCanceledException("Avalanche request cancelled", e, cancellationToken.Value)
                        : new OperationCanceledException("Avalanche request cancelled", e);
                }
                throw;
            }
        }

        /// <summary>
        /// The connector is used only for tracing on the XML path. Cancellation is checked before
        /// opening the stream and before each read, and the token is also passed to ReadAsync.
        /// </summary>
        internal static async Task<AvalancheStructuredResponse> ProcessResponseAsync(this AvalancheStructuredClientConnector connector, HttpWebResponse response, int requestId, CancellationToken? cancellationToken, RequestFormat format = RequestFormat.Xml)
        {
            HttpResponseAsyncHelpers.ThrowIfCancellationRequested(cancellationToken);
            using (var responseStream = response.GetResponseStream())
            {
                var buffer = new byte[HttpResponseHelpers.StartingBufferSize];
                byte[] data = null;
                var dataLength = 0;
                for (; ; )
                {
                    HttpResponseAsyncHelpers.ThrowIfCancellationRequested(cancellationToken);
                    var readByteCount = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken ?? CancellationToken.None);
                    if (readByteCount == 0)
                    {
                        // An empty body is not an error: it yields SuccessEmpty without parsing.
                        // Otherwise only the first dataLength bytes of the over-allocated buffer
                        // are wrapped for parsing.
                        if (dataLength > 0)
                        {
                            using (var ms = new MemoryStream(data, 0, dataLength))
                            {
                                switch (format)
                                {
                                    case RequestFormat.Xml:
                                            return MakeResponse(HttpResponseHelpers.MakeXMLResponse(ms), connector, requestId);
                                    case RequestFormat.Json:
                                        return MakeJsonResponse(HttpResponseHelpers.MakeJsonResponse(ms), connector, requestId);
                                }
                                // Reached for any format other than Xml or Json.
                                throw new NotImplementedException();
                            }
                        }
                        else
                            return AvalancheStructuredResponse.SuccessEmpty;
                    }
                    // AppendReadData allocates data on the first read and grows it as needed,
                    // returning the new total length.
                    dataLength = HttpResponseHelpers.AppendReadData(ref data, dataLength, buffer, readByteCount);
                }
            }
        }

        /// <summary>
        /// A null array, which HttpResponseHelpers.MakeJsonResponse returns for parse failures
        /// other than reader errors, gives FailedEmpty, and an empty array gives SuccessEmpty.
        /// Result sets keep the array's order; elements with no child tokens, such as {} or a bare
        /// value, become ResultSet.Empty.
        /// </summary>
        private static AvalancheStructuredResponse MakeJsonResponse(Newtonsoft.Json.Linq.JArray elements, AvalancheStructuredClientConnector connector, int requestId)
        {
            if (elements ==null)
                return AvalancheStructuredResponse.FailedEmpty;

            if (elements.Count > 0)
            {
                var resultSets = new ResultSet[elements.Count];
                for (var i = 0; i < elements.Count; i++)
                {
                    if (elements[i].HasValues)
                        resultSets[i] = MakeResultSetFromJson(
                            elements[i]
                        );
                    else
                    {
                        resultSets[i] = ResultSet.Empty;
                    }
                }
                return new AvalancheStructuredResponse(resultSets);
            }
            return AvalancheStructuredResponse.SuccessEmpty;
        }

        /// <summary>
        /// The whole JSON element becomes a single row wrapped in a result set.
        /// </summary>
        private static ResultSet MakeResultSetFromJson(Newtonsoft.Json.Linq.JToken element)
        {
            ResultRow resultRow = MakeResultRowFromJson(element);
            return new ResultSet(resultRow);
        }

        /// <summary>
        /// Anything other than a non-empty JSON object, for example an array, becomes
        /// ResultRow.Empty.
        /// </summary>
        private static ResultRow MakeResultRowFromJson(Newtonsoft.Json.Linq.JToken element)
        {
            var dataelement = element as Newtonsoft.Json.Linq.JObject;
            if (dataelement != null && dataelement.HasValues)
            {
                IEnumerable<ResultField> result = GetResultFieldsFromJson(dataelement);                    
                return new ResultRow(result);
            }
            return ResultRow.Empty;
        }

        /// <summary>
        /// Walks the object's properties in order. A nested object is flattened recursively into
        /// the same list, dropping the outer property name; an array is converted to strings and
        /// joined with commas; any other value is read as a string. For example
        /// {"a":"1","b":{"c":"2"},"d":["x","y"]} gives a=1, c=2, d="x,y", so flattening can yield
        /// duplicate names.
        /// </summary>
        private static IEnumerable<ResultField> GetResultFieldsFromJson(Newtonsoft.Json.Linq.JObject element)
        {
            var fields = new List<ResultField>();
            var property = element.First as Newtonsoft.Json.Linq.JProperty;
            if (property != null)
            {
                // Next is the following sibling token; the cast to JProperty ends the loop after
                // the last property.
                for (var item = property; item != null; item = item.Next as Newtonsoft.Json.Linq.JProperty)
                {
                    var child = item.Children().FirstOrDefault();
                    if (child is Newtonsoft.Json.Linq.JObject childobject)
                    {
                        var childfields = GetResultFieldsFromJson(childobject);
                        fields.AddRange(childfields);
                    }
                    else
                    {
                        var name = item.Name;
                        string value;
                        if (child is Newtonsoft.Json.Linq.JArray array)
                        {
                            var data = array.ToObject<string[]>() ;
                            value = string.Join(",", data);
                        }
                        else
                        {
                            value = child.Value<string>();
                        }
                        // Null names or values are stored as empty strings.
                        fields.Add(new ResultField(name ?? string.Empty, value ?? string.Empty));
                    }
                }
            }
            else
            {
                // Fallback when the first child is not a property: recurse into it if it is an
                // object.
                var dataelement = element.First as Newtonsoft.Json.Linq.JObject;
                if (dataelement != null)
                {
                    var result = GetResultFieldsFromJson(dataelement);
                    fields.AddRange(result);
                }
            }
            return fields;
        }

        /// <summary>
        /// Only a root named Results is accepted. Any other root yields a GeneralError status
        /// response rather than an exception. The decoded XML is traced before conversion.
        /// </summary>
        static AvalancheStructuredResponse MakeResponse(XElement resultsElement, AvalancheStructuredClientConnector connector, int requestId)
        {
            if (resultsElement.Name == __resultsName)
            {
                TraceHelpers.TraceDecodedResponseIfEnabled(connector.TraceSource, connector.ResponsesSwitch, requestId, resultsElement);
                return MakeResponse(resultsElement.Elements(__resultName).ToArray());
            }
            return MakeStatusResponse(AvalancheStructuredResponseStatus.GeneralError, "Malformed response XML: Expected 'Results' XML node.");
        }


        static AvalancheStructuredResponse MakeStatusResponse(AvalancheStructuredResponseStatus status, string message, Exception exception = null)
        {
            return new AvalancheStructuredResponse(status, message, exception);
        }

        /// <summary>
        /// Builds one result set per Result element, in document order, reading only Row children.
        /// No Result elements gives SuccessEmpty.
        /// </summary>
        static AvalancheStructuredResponse MakeResponse(XElement[] resultElements)
        {
            if (resultElements.Length == 0)
                return AvalancheStructuredResponse.SuccessEmpty;
            var resultSets = new ResultSet[resultElements.Length];
            for (var i = 0; i < resultElements.Length; i++)
            {
                resultSets[i] = MakeResultSet(
                    resultElements[i].Elements(__rowName).ToArray()
                );
            }
            return new AvalancheStructuredResponse(resultSets);
        }


        /// <summary>
        /// Zero rows map to the shared ResultSet.Empty; only Field children of each Row are read.
        /// </summary>
        static ResultSet MakeResultSet(XElement[] rowElements)
        {
            if (rowElements.Length == 0)
                return ResultSet.Empty;
            var resultRows = new ResultRow[rowElements.Length];
            for (var i = 0; i < rowElements.Length; i++)
            {
                resultRows[i] = MakeResultRow(
                    rowElements[i].Elements(__fieldName).ToArray()
                );
            }
            return new ResultSet(resultRows);
        }


        static ResultRow MakeResultRow(XElement[] fieldElements)
        {
            if (fieldElements.Length == 0)
                return ResultRow.Empty;
            var resultFields = new ResultField[fieldElements.Length];
            for (var i = 0; i < fieldElements.Length; i++)
            {
                resultFields[i] = MakeResultField(fieldElements[i]);
            }
            return new ResultRow(resultFields);
        }


        /// <summary>
        /// If the first child node is an element, the value is that element's XML markup, so
        /// &lt;Field Name="a"&gt;&lt;x/&gt;&lt;/Field&gt; gives "&lt;x /&gt;". Otherwise the value
        /// is the field's concatenated text. Without a Name attribute the name is empty.
        /// </summary>
        static ResultField MakeResultField(XElement fieldElement)
        {
            var nameAttribute = fieldElement.Attribute(__nameAttributeName);
            if (nameAttribute != null)
            {
                var firstNode = fieldElement.FirstNode;
                if (firstNode != null && firstNode.NodeType == System.Xml.XmlNodeType.Element)
                {
                    return new ResultField(nameAttribute.Value ?? string.Empty, firstNode.ToString());
                }
                return new ResultField(nameAttribute.Value ?? string.Empty, fieldElement.Value ?? string.Empty);
            }
            return new ResultField(string.Empty, fieldElement.Value ?? string.Empty);
        }

        /// <summary>
        /// Maps WebException statuses: Timeout to Timeout, RequestCanceled to Cancelled, everything
        /// else to ProtocolError, each with the WebException as inner exception. A ProtocolError
        /// carrying HTTP 401 or 407 is thrown from here as CredentialsError instead of being
        /// returned.
        /// </summary>
        static AvalancheStructuredResponseException TransformWebException(System.Net.WebException webException)
        {
            if (webException.Status == System.Net.WebExceptionStatus.Timeout)
                return new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.Timeout, "Server request timed out.", webException);
            if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
            {
                if (webException.Response is System.Net.HttpWebResponse httpWebResponse)
                {
                    if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized ||
                        httpWebResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.CredentialsError, "Invalid credentials.", webException);
                }
            }
			if (webException.Status == System.Net.WebExceptionStatus.RequestCanceled)
				return new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.Cancelled, "Server request canceled.", webException);
            return new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.ProtocolError, "Network error occured.", webException);
        }

        /// <summary>
        /// Element and attribute names matched by the XML parsing methods; XName comparison is
        /// case-sensitive.
        /// </summary>
        static readonly XName __resultsName = "Results";
        static readonly XName __resultName = "Result";
        static readonly XName __rowName = "Row";
        static readonly XName __fieldName = "Field";
        static readonly XName __nameAttributeName = "Name";
    }
}
