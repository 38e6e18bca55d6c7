using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Message counters of the server connection, readable for diagnostics.
    /// </summary>
    internal static class PerformanceCounterActions
    {
        private static long __outbox, __sent, __received, __dispatched;

        public static long OutboxMessages => Interlocked.Read(ref __outbox);
        public static long SentMessages => Interlocked.Read(ref __sent);
        public static long ReceivedMessages => Interlocked.Read(ref __received);
        public static long DispatchedMessages => Interlocked.Read(ref __dispatched);

        public static void IncrementOutboxMessages() => Interlocked.Increment(ref __outbox);
        public static void DecrementOutboxMessages() => Interlocked.Decrement(ref __outbox);
        public static void IncrementSentMessages()
        {
            Interlocked.Decrement(ref __outbox);
            Interlocked.Increment(ref __sent);
        }
        public static void IncrementReceivedMessages() => Interlocked.Increment(ref __received);
        public static void IncrementDispatchedMessages() => Interlocked.Increment(ref __dispatched);
    }
}
