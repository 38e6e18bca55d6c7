/*
 * Records where each table request is placed: the worksheet, the cell address and the table type.
 * It also groups the addresses of all live requests by worksheet and type. AddTable and
 * Unsubscribe keep the two dictionaries in step, and the lookups read only the grouped view.
 */
using System;
using System.Collections.Generic;
using QuadeRex;

namespace Storm
{

    public class TableSubscriptionManager
    {
        /// <summary>
        /// Ignores Address, so every table of one type on one worksheet shares a single key in
        /// _adresses. WorksheetCodename must be non-null, because its hash is taken directly.
        /// </summary>
        private class WorksheetComparer : IEqualityComparer<TableLocation>
        {
            private WorksheetComparer()
            {
            }

            public static WorksheetComparer Instance { get; } = new WorksheetComparer();

            public bool Equals(TableLocation x, TableLocation y)
            {
                return x.WorksheetCodename == y.WorksheetCodename && x.Type == y.Type;
            }

            public int GetHashCode(TableLocation obj)
            {
                return HashCodeUtils.Combine(obj.WorksheetCodename.GetHashCode(), obj.Type.GetHashCode());
            }
        }

        private class AddressComparer : IEqualityComparer<TableLocation>
        {
            public static AddressComparer Instance { get; } = new AddressComparer();

            public bool Equals(TableLocation x, TableLocation y)
            {
                return x.WorksheetCodename == y.WorksheetCodename && x.Type == y.Type && x.Address == y.Address;
            }

            public int GetHashCode(TableLocation obj)
            {
                return HashCodeUtils.Combine(obj.WorksheetCodename.GetHashCode(),
                    obj.Type.GetHashCode() ^ obj.Address.GetHashCode());
            }
        }

        public enum TableType
        {
            History,
            Matrix,
            ForwardCurve,
            Moneyness,
            Chart,
            Table,
            SymbolProperties,
            Calendars,
            CurveSeries
        }

        /// <summary>
        /// Maps each request to its location, so that Unsubscribe can find the address to remove
        /// from its group.
        /// </summary>
        private readonly Dictionary<RequestID, TableLocation> _tables = new Dictionary<RequestID, TableLocation>();
        private readonly Dictionary<TableLocation, IList<string>> _adresses = new Dictionary<TableLocation, IList<string>>(WorksheetComparer.Instance);

        public void AddTable(in RequestID id, string address, string worksheet, TableType type)
        {
            var tbl = new TableLocation
            {
                WorksheetCodename = worksheet,
                Address = address,
                Type = type
            };
            _tables[id] = tbl;
            if (!_adresses.TryGetValue(tbl, out var addresses))
            {
                addresses = new List<string>();
                _adresses.Add(tbl, addresses);
            }

            // Duplicate addresses are kept, so two requests placed at the same cell both appear,
            // and removing one leaves the other.
            addresses.Add(address);
        }


        public bool Unsubscribe(in RequestID id)
        {
            if (!_tables.TryGetValue(id, out var loc))
                return false;
            _tables.Remove(id);
            var ads = _adresses[loc];
            // List.Remove drops only the first matching address, so one entry is removed for each
            // unsubscribed request.
            ads.Remove(loc.Address);
            // Empty groups are removed, so GetAddress returns null rather than an empty list once
            // the last table of that type leaves the worksheet.
            if (ads.Count == 0)
                _adresses.Remove(loc);
            return true;
        }

        public IEnumerable<string> GetAddress(string id, TableType type)
        {
            // Address can stay unset because the worksheet comparer ignores it, so this probe
            // matches the group for the worksheet and type.
            var loc = new TableLocation
            {
                WorksheetCodename = id,
                Type = type
            };
            if (!_adresses.TryGetValue(loc, out var addresses))
                return null;
            return addresses;
        }

        /// <summary>
        /// Scans every group rather than hashing, since the key also includes the type. It yields
        /// each address paired with its table type.
        /// </summary>
        internal IEnumerable<(string address, TableType type)> GetAllAddresses(string id)
        {
            foreach (var kvp in _adresses)
            {
                if (kvp.Key.WorksheetCodename != id)
                    continue;

                foreach (var address in kvp.Value)
                    yield return (address, kvp.Key.Type);
            }
        }

        private class TableLocation
        {
            public string WorksheetCodename { get; set; }
            public string Address { get; set; }
            public TableType Type { get; set; }
        }
    }

}
