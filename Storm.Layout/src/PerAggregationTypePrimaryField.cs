using System.Collections.Generic;
using Ellevo.Data;

namespace Storm.Layout
{
    public delegate void PrimaryFieldChangedHandler(object sender, AggregationType aggregationType, string oldValue, string newValue);

    /// <summary>
    /// The primary field chosen for each aggregation type.
    /// </summary>
    public sealed class PerAggregationTypePrimaryField
    {
        private readonly Dictionary<AggregationType, string> _fields = new Dictionary<AggregationType, string>();

        public string this[AggregationType aggregationType]
        {
            get => _fields.TryGetValue(aggregationType, out var name) ? name : null;
            set
            {
                var oldValue = this[aggregationType];
                if (oldValue != value)
                {
                    _fields[aggregationType] = value;
                    PrimaryFieldChanged?.Invoke(this, aggregationType, oldValue, value);
                }
            }
        }

        public event PrimaryFieldChangedHandler PrimaryFieldChanged;
    }
}
