/*
 * Mutable record of one connection attempt, stamped with its UTC start time at construction, that
 * can report the elapsed connect time once an end time is set.
 */
using System;

namespace  Ellevo.Connectivity.IpcClient
{
    public class ConnectionDetails
    {
        public string ConnectionType;
        public string ServerName;
        public string Environment;
        public string Proxy;
        public string LocalIp;
        public string ErrorMsg;
        public DateTime? ConnectEndTime;
        public TimeSpan? LoginTime;
        /// <summary>
        /// Static, so one value is shared by every instance in the process.
        /// </summary>
        public static string InstanceGuid = Guid.NewGuid().ToString();
        public string SignOnGuid;
        public readonly DateTime ConnectStartTime = DateTime.UtcNow;
        public string UserAgent;

        public string ConnectionTime
        {
            get
            {
                // Lifted subtraction gives null while ConnectEndTime is unset, so the property
                // returns null. The subtraction ignores DateTimeKind, so the end time should also
                // be UTC.
                var time = (ConnectEndTime - ConnectStartTime);
                return time != null 
                    ? time.Value.ToString() 
                    : null;
            }
        }

    }
}
