/*
 * Sort key for option rows that puts all rows of one CallPut value before the other and, within
 * each, orders them by ascending strike.
 */
using System;
using Ellevo.Connectivity.IpcClient;

namespace Storm
{
    internal class MoneynessKey : IComparable<MoneynessKey>
    {
        public double Strike { get; set; }

        public CallPut CallPut { get; set; }

        public int CompareTo(MoneynessKey other)
        {
            var comparison = CallPut.CompareTo(other.CallPut);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = Strike.CompareTo(other.Strike);
            return comparison;
        }
    }
}
