/*
 * Async helpers for reading HTTP responses and waiting on requests with cancellation and timeouts.
 * GetResponseAsync chooses between a plain path and a cancellable path in which cancelling aborts
 * the underlying request. GetResponseBytesAsync, GetResponseStreamAsync and ReadXmlResponseAsync
 * share one internal read loop that gathers the whole body into a growing buffer; an empty body
 * yields null from each of them. WaitResult blocks on an IAsyncResult against both a timeout and
 * the cancellation token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;


namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public static class HttpResponseAsyncHelpers
    {
        /// <summary>
        /// A null token means no cancellation, so nothing is checked.
        /// </summary>
        public static void ThrowIfCancellationRequested(CancellationToken? cancellationToken)
        {
            if (cancellationToken != null)
                cancellationToken.Value.ThrowIfCancellationRequested();
        }


        public static void ThrowOperationCancelled(CancellationToken? cancellationToken)
        {
            if (cancellationToken != null)
                throw new OperationCanceledException(cancellationToken.Value);
            throw new OperationCanceledException();
        }


        /// <summary>
        /// Waits, with the timeout in milliseconds, on the operation's handle and the token's
        /// handle together. WaitAny returns the index of the first signalled handle: 0 returns
        /// normally, 1 means cancellation, and WaitTimeout becomes a Timeout-status exception. With
        /// no token, CancellationToken.None's handle is never signalled, so only completion or
        /// timeout ends the wait.
        /// </summary>
        public static void WaitResult(IAsyncResult asyncResult, int timeout, CancellationToken? cancellationToken)
        {
            var hWaits = new[]
            {
                asyncResult.AsyncWaitHandle,
                (cancellationToken ?? CancellationToken.None).WaitHandle
            };
            var index = WaitHandle.WaitAny(hWaits, timeout);
            if (index == WaitHandle.WaitTimeout)
                throw new AvalancheStructuredResponseException(AvalancheStructuredResponseStatus.Timeout);
            if (index == 1)
                ThrowOperationCancelled(cancellationToken);
            else if (index != 0)
                throw new InvalidOperationException("Internal error occured: Invalid wait handle index in wait for Avalanche request.");
        }

        /// <summary>
        /// Runs the blocking WaitResult on a task started on the current task scheduler, so a
        /// thread is held for the whole wait. Exceptions surface when the task is awaited.
        /// </summary>
        public static Task WaitResultAsync(this IAsyncResult asyncResult, int timeout, CancellationToken? cancellationToken = null)
        {
            Action action = () => WaitResult(asyncResult, timeout, cancellationToken);
            var task = new Task(action);
            task.Start();
            return task;
        }

        /// <summary>
        /// Returns the byte count together with the buffer, which is usually larger than the count.
        /// Returns null when the body is empty.
        /// </summary>
        static async Task<KeyValuePair<int, byte[]>?> GetResponseBytesInternalAsync(HttpWebResponse response, CancellationToken? cancellationToken)
        {
            ThrowIfCancellationRequested(cancellationToken);
            var dataLength = 0;
            byte[] data;
            using (var asyncStream = response.GetResponseStream())
            {
                var buffer = new byte[HttpResponseHelpers.StartingBufferSize];
                data = null;
                for (; ; )
                {
                    ThrowIfCancellationRequested(cancellationToken);
                    var readByteCount = await asyncStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken ?? CancellationToken.None);
                    if (readByteCount == 0)
                    {
                        if (dataLength <= 0)
                            return null;
                        break;
                    }
                    dataLength = HttpResponseHelpers.AppendReadData(ref data, dataLength, buffer, readByteCount);
                }
            }
            return new KeyValuePair<int, byte[]>(dataLength, data);
        }

        public static async Task<byte[]> GetResponseBytesAsync(HttpWebResponse response, CancellationToken? cancellationToken)
        {
            var result = await GetResponseBytesInternalAsync(response, cancellationToken);
            var data = result != null ? result.Value.Value : null;
            if (data != null)
            {
                var dataLength = result.Value.Key;
                if (dataLength >= 0)
                {
                    // Trims the buffer to the exact byte count; Array.Resize copies into a new
                    // array when the sizes differ.
                    Array.Resize(ref data, dataLength);
                    return data;
                }
            }
            return null;
        }

        public static async Task<MemoryStream> GetResponseStreamAsync(HttpWebResponse response, CancellationToken? cancellationToken)
        {
            var result = await GetResponseBytesInternalAsync(response, cancellationToken);
            var data = result != null ? result.Value.Value : null;
            if (data != null)
            {
                var dataLength = result.Value.Key;
                if (dataLength >= 0)
                {
                    // Wraps the buffer without trimming; the read-only stream exposes only the
                    // first dataLength bytes.
                    return new MemoryStream(data, 0, dataLength, false);
                }
            }
            return null;
        }

        public static async Task<XElement> ReadXmlResponseAsync(this HttpWebResponse response, CancellationToken? cancellationToken = null, LoadOptions loadOptions = LoadOptions.None)
        {
            ThrowIfCancellationRequested(cancellationToken);
            using (var ms = await GetResponseStreamAsync(response, cancellationToken))
            {
                return ms != null ? HttpResponseHelpers.MakeXMLResponse(ms, loadOptions) : null;
            }
        }

        /// <summary>
        /// Cached so that registering for cancellation needs no closure; the request is passed as
        /// the callback state.
        /// </summary>
        static readonly Action<object> __cancelCallback = obj => ((WebRequest)obj).Abort();

        /// <summary>
        /// An abort caused by this token surfaces as a RequestCanceled WebException, which is
        /// turned into OperationCanceledException tied to the token; other WebExceptions pass
        /// through.
        /// </summary>
        static async Task<HttpWebResponse> GetCancellableResponseAsync(this CancellationToken token, HttpWebRequest request)
        {
            try
            {
                // Cancelling while the response is pending aborts the request. Disposing the
                // registration once the response arrives stops a later cancellation from aborting
                // it.
                using (token.Register(__cancelCallback, request))
                {
                    var httpResponse = (HttpWebResponse)await request.GetResponseAsync();
                    return httpResponse;
                }
            }
            catch (WebException e) when (token.IsCancellationRequested && e.Status == WebExceptionStatus.RequestCanceled)
            {
                throw new OperationCanceledException(e.Message, e, token);
            }
        }

        static async Task<HttpWebResponse> GetResponseAsync(HttpWebRequest request)
        {
            var httpResponse = (HttpWebResponse)await request.GetResponseAsync();
            return httpResponse;
        }

        public static async Task<HttpWebResponse> GetResponseAsync(this HttpWebRequest request, CancellationToken? token)
        {
            // A null token takes the path with no cancellation registration.
            var task = token?.GetCancellableResponseAsync(request) ?? GetResponseAsync(request);
            var response = await task;
            return response;
        }
    }
}
