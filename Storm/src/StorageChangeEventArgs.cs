/*
 * Event payload reporting which history storage changed, how, and the Begin and optional End
 * dates.
 */
using System;
using Ellevo.Data;
using QuadeRex;
using Ellevo.Connectivity.IpcClient;

namespace Storm
{
    public struct StorageChangeEventArgs
    {
        public HistoryStorage Source;
        public StorageChangeType ChangeType;
        public DateTime Begin;
        public DateTime? End;
    }
}
