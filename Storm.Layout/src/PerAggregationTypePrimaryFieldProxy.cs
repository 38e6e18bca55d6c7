/*
 * Exposes one aggregation type's primary field name from a shared PerAggregationTypePrimaryField
 * as a single FieldName property with change notification. It listens to the source only while it
 * has PropertyChanged subscribers, and it forwards only changes for its own aggregation type.
 */
using System;
using System.ComponentModel;
using Ellevo.Data;

namespace Storm.Layout
{
    public sealed class PerAggregationTypePrimaryFieldProxy : INotifyPropertyChanged
    {
        private PropertyChangedEventHandler _propertyChanged;

        public AggregationType AggregationType { get; }
        public PerAggregationTypePrimaryField Source { get; }

        public PerAggregationTypePrimaryFieldProxy(AggregationType aggregationType, PerAggregationTypePrimaryField source) {
            AggregationType = aggregationType;
            Source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public string FieldName {
            get => Source[AggregationType];
            set => Source[AggregationType] = value;
        }

        public event PropertyChangedEventHandler PropertyChanged {
            add {
                // Hooks the source on the transition from no handlers to some, so the source
                // references this proxy only while the proxy is observed.
                var wasEmpty = _propertyChanged == null;
                _propertyChanged += value;
                if (wasEmpty && _propertyChanged != null) {
                    Source.PrimaryFieldChanged += OnSourcePrimaryFieldChanged;
                }
            }
            remove {
                _propertyChanged -= value;
                if (_propertyChanged == null) {
                    Source.PrimaryFieldChanged -= OnSourcePrimaryFieldChanged;
                }
            }
        }


        private void OnSourcePrimaryFieldChanged(object sender, AggregationType aggregationType, string oldValue, string newValue) {
            // Only the wrapped source may call this; any other sender throws
            // InvalidOperationException.
            if (!ReferenceEquals(Source, sender)) {
                throw new InvalidOperationException("Stray callback from PerAggregationTypePrimaryField.");
            }

            // Changes to other aggregation types' entries are ignored.
            if (AggregationType == aggregationType) {
                _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FieldName)));
            }
        }
    }
}
