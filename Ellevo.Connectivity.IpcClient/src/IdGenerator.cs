using System.Threading;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// Hands out stream ids, unique within the process.
    /// </summary>
    public static class IdGenerator
    {
        private static int __lastId;

        public static int Generate() => Interlocked.Increment(ref __lastId) & int.MaxValue;
    }
}
