/*
 * Synchronous helpers for reading HTTP response bodies and parsing them as XML or JSON, plus the
 * buffer-growth routine the async readers share. Bodies are read in StartingBufferSize chunks and
 * appended into one array that grows as needed. The array is then trimmed into a byte array or
 * wrapped in a MemoryStream, and an empty body gives null.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;


namespace Ellevo.Connectivity.AvalancheClient.Structured
{
    public static class HttpResponseHelpers
    {
        public enum CompressionType
        {
            GZip,
            Deflate
        }

        internal const int StartingBufferSize = 4096;

        /// <summary>
        /// Matches by substring after lower-casing, so "x-gzip" counts as GZip. Gzip wins when both
        /// names appear, and null means neither is present.
        /// </summary>
        public static CompressionType? TryGetCompressionType(HttpWebResponse response)
        {
            var contentEncoding = response.ContentEncoding.ToLowerInvariant();
            if (contentEncoding.Contains("gzip"))
                return CompressionType.GZip;
            if (contentEncoding.Contains("deflate"))
                return CompressionType.Deflate;
            return null;
        }


        /// <summary>
        /// Copies count bytes from buffer after the first readDataLength bytes of readData and
        /// returns the new length. The first call allocates at least StartingBufferSize; later
        /// calls grow by half or to the exact need, whichever is larger. With 4096-byte reads the
        /// capacity goes 4096, then 8192 (max of 6144 and 8192), then 12288, then 18432.
        /// </summary>
        public static int AppendReadData(ref byte[] readData, int readDataLength, byte[] buffer, int count)
        {
			if (readData == null)
			{
				readData = new byte[Math.Max(StartingBufferSize, count)];
				readDataLength = 0;
			}
			else if (readDataLength + count > readData.Length)
			{
				Array.Resize(ref readData, Math.Max(readData.Length * 3 / 2, readDataLength + count));
			}
			Array.Copy(buffer, 0, readData, readDataLength, count);
			readDataLength += count;

			return readDataLength;
        }

        /// <summary>
        /// Decodes the stream as UTF-8. Disposing the reader also disposes the stream.
        /// </summary>
        public static XElement MakeXMLResponse(Stream responseStream, LoadOptions loadOptions = LoadOptions.None)
        {
            using ( var sr = new StreamReader(responseStream,Encoding.UTF8))
            {
                var responsedoc = XElement.Load(sr, loadOptions);
                return responsedoc;
            }
        }

        /// <summary>
        /// The root must be a JSON array. A reader error becomes NotSupportedException, and any
        /// other exception during parsing returns null.
        /// </summary>
        public static JArray MakeJsonResponse(Stream responseStream, LoadOptions loadOptions = LoadOptions.None)
        {
            var strm = new StreamReader(responseStream);
            var s = strm.ReadToEnd();
            try
            {
                var responsedoc = Newtonsoft.Json.Linq.JArray.Parse(s);
                return responsedoc;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                throw new NotSupportedException("Expected json Array as root element");
            }
            catch (Exception)
            {
                return null;
            }
            
        }

        static byte[] GetResponseBytes(HttpWebResponse response, out int dataLength)
        {
            using (var stream = response.GetResponseStream())
            {
                dataLength = 0;
                var buffer = new byte[StartingBufferSize];
                byte[] data = null;
                for (; ; )
                {
                    // Blocking read; a count of zero marks the end of the body.
                    var readByteCount = stream.Read(buffer, 0, buffer.Length);
                    if (readByteCount == 0)
                        return dataLength > 0 ? data : null;
                    dataLength = AppendReadData(ref data, dataLength, buffer, readByteCount);
                }
            }
        }

        public static byte[] GetResponseBytes(HttpWebResponse response)
        {
            int dataLength;
            var data = GetResponseBytes(response, out dataLength);
            if (data != null && dataLength >= 0)
            {
                Array.Resize(ref data, dataLength);
                return data;
            }
            return null;
        }

        public static MemoryStream GetResponseStream(HttpWebResponse response)
        {
            int dataLength;
            var data = GetResponseBytes(response, out dataLength);
            if (data != null && dataLength >= 0)
            {
                return new MemoryStream(data, 0, dataLength, false);
            }
            return null;
        }
    }
}
