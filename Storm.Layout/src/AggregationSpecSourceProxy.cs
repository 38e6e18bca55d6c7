/*
 * Presents an aggregation spec that mirrors an attached IAggregationSpecSource, or a default when
 * none is attached, and re-raises its change notifications as the proxy's own. The proxy caches
 * the value and listens to the attached source only while it has subscribers of its own: it
 * attaches on the first subscription and detaches on the last. AggregationSpecHelpers turns a spec
 * into its effective aggregation type and reads a spec from date options.
 */
using System;
using Ellevo.Data;

namespace Storm.Layout
{
    public class AggregationSpecSourceProxy : IAggregationSpecSource
    {
        private AggregationSpec _value;
        private AggregationInfoChangedHandler _valueChanged;
        private IAggregationSpecSource _real;

        public AggregationSpec DefaultValue { get; }

        /// <summary>
        /// Without an explicit default, the fallback is the daily spec.
        /// </summary>
        public AggregationSpecSourceProxy()
            : this(new AggregationSpec(Ellevo.Data.AggregationType.Daily))
        { }

        public AggregationSpecSourceProxy(AggregationSpec defaultValue) {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public AggregationSpecSourceProxy(IAggregationSpecSource real)
            : this(real, new AggregationSpec(Ellevo.Data.AggregationType.Daily))
        { }

        public AggregationSpecSourceProxy(IAggregationSpecSource real, AggregationSpec defaultValue) : this(defaultValue) {
            Real = real;
        }

        public AggregationSpec AggregationSpec {
            get => _value;
            private set {
                // Compared with the struct's != operator, so subscribers hear only actual changes
                // of period or seasonal range.
                if (value != _value) {
                    _value = value;
                    _valueChanged?.Invoke(this);
                }
            }
        }

        public IAggregationSpecSource Real {
            get => _real;
            set {
                // The old source is unhooked before the switch, and the new source's value is
                // copied in, which raises AggregationSpecChanged if it differs. Without proxy
                // subscribers the new source is not hooked, so the cached value is refreshed again
                // only on the next assignment.
                if (!ReferenceEquals(value, _real)) {
                    if (_real != null) {
                        _real.AggregationSpecChanged -= OnRealValueChanged;
                    }

                    _real = value;

                    if (_real != null) {
                        AggregationSpec = _real.AggregationSpec;
                        if (_valueChanged != null) {
                            _real.AggregationSpecChanged += OnRealValueChanged;
                        }
                    } else {
                        AggregationSpec = DefaultValue;
                    }
                }
            }
        }

        public event AggregationInfoChangedHandler AggregationSpecChanged {
            add {
                // Hooks the source only on the transition from no handlers to one, so it is
                // subscribed once however many handlers are added.
                if (_valueChanged == null && _real != null) {
                    _real.AggregationSpecChanged += OnRealValueChanged;
                }

                _valueChanged += value;
            }
            remove {
                _valueChanged -= value;

                if (_valueChanged == null && _real != null) {
                    _real.AggregationSpecChanged -= OnRealValueChanged;
                }
            }
        }

        private void OnRealValueChanged(object sender) {
            // Notifications from any sender other than the current source are ignored.
            if (ReferenceEquals(sender, (_real))) {
                AggregationSpec = _real.AggregationSpec;
            }
        }
    }

    public static class AggregationSpecHelpers
    {
        public static AggregationType ToEffectiveAggregationType(this AggregationSpec spec) {
            // For a seasonal spec the seasonal range decides the effective type; other specs use
            // their period.
            return spec.Period == AggregationType.SeasonalRange
                ? spec.SeasonalRange.Value.ToAggregationType()
                : spec.Period;
        }
        
        public static AggregationSpec GetAggregationSpec(this IDateOptions dateOptions) {
            var options = dateOptions ?? throw new ArgumentNullException(nameof(dateOptions));
            var aggregationType = options.SelectedPeriod;
            if (aggregationType == AggregationType.SeasonalRange) {
                return new AggregationSpec(aggregationType, dateOptions.SelectedSeasonalRange);
            }
            
            return new AggregationSpec(aggregationType);
        }
    }
}
