using System;

namespace Ellevo.Data.TorriRix
{
    internal sealed partial class CalendarDaysCache
    {
        private sealed partial class HubKeyComparer
        {
            public int GetHashCode(in HubKey obj)
            {
                return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name ?? string.Empty),
                    DefaultViewKeyComparer.GetHashCode(in obj.ViewKey));
            }
        }

        private sealed partial class ViewKeyComparer
        {
            public int GetHashCode(in ViewKey obj) => HashCode.Combine(obj.StartDate, obj.EndDate);
        }
    }
}
