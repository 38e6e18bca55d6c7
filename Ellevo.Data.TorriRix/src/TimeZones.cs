/*
 * Resolves exchange codes to TimeZoneInfo values from a live list of TimeZoneData. The
 * code-to-zone map is built lazily, only while the list status is Live, and is cleared whenever
 * its items or status change. Names resolve against custom zones first, then system zone ids, then
 * "UTC±N" patterns. Failed lookups return Default. The class subscribes to the list only while it
 * has its own subscribers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;
using QuadeRex;

namespace Ellevo.Data.TorriRix {
  public class TimeZoneData {
    public const int DefaultDstShift = 1;

    public readonly string ExchangeCode;
    public readonly string TimeZoneName;
    public readonly int? DstShift;

    public TimeZoneData(string exchangeCode, string timeZoneName, int? dstShift) {
      ExchangeCode = exchangeCode;
      TimeZoneName = timeZoneName;
      // A null shift is stored as DefaultDstShift, so only an explicit 0 disables daylight saving
      // in TimeZonesImpl.
      DstShift = dstShift ?? DefaultDstShift;
    }
  }

  public class TimeZonesImpl : TimeZones {
    public TimeZonesImpl(LiveList<TimeZoneData> data) {
      _data = data;
      // If the list is not Live yet, the map stays unbuilt and every indexer access retries the
      // build.
      TryBuildMap();
    }

    public TimeZoneInfo this[string exchangeCode] {
      get {
        if (exchangeCode != null &&
            TryGetMap(out var map) && map.TryGetValue(exchangeCode, out var timeZoneInfo))
          return timeZoneInfo;
        // A null code, a list that is not Live, or an unmapped code all yield Default.
        return Default;
      }
    }

    public TimeZoneInfo GetByName(string name) {
      // Custom zones exist only for "UTC±N" names already met by TryBuildMap; this method never
      // creates them.
      if (_customTimeZones.TryGetValue(name, out var timeZone)) {
        return timeZone;
      }
      if (_systemTimeZones.TryGetValue(name, out timeZone)) {
        return timeZone;
      }
      return Default;
    }

    public SynchronizationStatus Status => _data.Status;

    public string? ErrorMessage => _data.ErrorMessage;

    public TimeZoneInfo Default { get; } = TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time");

    public event PropertyChangedEventHandler PropertyChanged {
      add {
        // The handler is attached to the list on the first subscriber and detached after the last
        // one leaves, so an unobserved instance is not kept referenced by the list.
        if (_propertyChanged == null)
          _data.PropertyChanged += OnDataChanged;
        _propertyChanged += value;
      }

      remove {
        _propertyChanged -= value;
        if (_propertyChanged == null)
          _data.PropertyChanged -= OnDataChanged;
      }
    }

    private void OnDataChanged(object sender, PropertyChangedEventArgs e) {
      // Item or status changes invalidate the map; an error message change is only forwarded.
      if (e.MatchesWith(nameof(_data.Items)) ||
          e.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs)) {
        ResetMap();
        _propertyChanged?.Invoke(this, e);
      } else if (e.MatchesWith(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs)) {
        _propertyChanged?.Invoke(this, e);
      }
    }

    private bool TryGetMap(out Dictionary<string, TimeZoneInfo> map) {
      map = _map;
      if (!_mapBuilt)
        TryBuildMap();
      return _mapBuilt;
    }

    private void ResetMap() {
      // Custom zones survive the reset, so UTC offset zones made earlier are reused on rebuild.
      _map.Clear();
      _mapBuilt = false;
    }

    private void TryBuildMap() {
      if (_data.Status != SynchronizationStatus.Live) {
        ResetMap();
        return;
      }

      // When two entries share an exchange code, the later one wins.
      foreach (var timeZoneData in _data.Items) {
        if (!string.IsNullOrEmpty(timeZoneData.ExchangeCode)) {
          var timeZoneName = timeZoneData.TimeZoneName;
          if (timeZoneName != null) {
            // First check custom time zones (as they may override system time zones)
            if (_customTimeZones.TryGetValue(timeZoneName, out var timeZone)) { // nop 
            } else if (_systemTimeZones.TryGetValue(timeZoneName, out timeZone)) {
              // If necessary, create a custom time zone based on the predefined one in order to handle non-default
              // dst adjustment.
              if (timeZoneData.DstShift == 0 && timeZone.SupportsDaylightSavingTime) {
                // This zone has the base offset and no adjustment rules; it is not cached, so it
                // is recreated on each rebuild.
                var tzName = timeZone.StandardName + " (no DST)";
                timeZone = TimeZoneInfo.CreateCustomTimeZone(tzName, timeZone.BaseUtcOffset, tzName, tzName);
              }
            } else if (_utcOffsetExpression.IsMatch(timeZoneName)) {
              // For "UTC+5", Substring(3) is "+5" and gives 5 hours; "UTC-10" gives -10.
              var hours = int.Parse(timeZoneName .Substring(3));
              timeZone = TimeZoneInfo.CreateCustomTimeZone(timeZoneName, TimeSpan.FromHours(hours),
                  timeZoneName, timeZoneName);
              // Caching the zone makes later entries and rebuilds take the custom branch, so Add
              // never meets a duplicate key.
              _customTimeZones.Add(timeZoneName, timeZone);
            } else {
              // Unknown time zone, fall back to Default time zone
              ;
            }

            // An unknown name leaves timeZone null after the failed lookups, so the code stays
            // unmapped.
            if (timeZone != null) {
              _map[timeZoneData.ExchangeCode] = timeZone;
            }
          }
        }
      }

      // The flag is set only after a full pass over the items.
      _mapBuilt = true;
    }

    private static Dictionary<string, TimeZoneInfo> ComputeTimeZonesMap() {
      var res = new Dictionary<string, TimeZoneInfo>();
      // The map is keyed by system zone Id, such as "Central Standard Time", and is computed once
      // for all instances.
      var systemTimeZones = TimeZoneInfo.GetSystemTimeZones();
      foreach (var timeZone in systemTimeZones)
        res.Add(timeZone.Id, timeZone);
      return res;
    }

    private readonly Dictionary<string, TimeZoneInfo> _map = new Dictionary<string, TimeZoneInfo>();
    private readonly SortedList<string, TimeZoneInfo> _customTimeZones = new SortedList<string, TimeZoneInfo>();
    private readonly LiveList<TimeZoneData> _data;
    private bool _mapBuilt;
    private PropertyChangedEventHandler? _propertyChanged;
    private static readonly Regex _utcOffsetExpression = new Regex(@"^UTC[\-\+]{1}[0-9]{1,2}$", RegexOptions.Singleline);
    private static Dictionary<string, TimeZoneInfo> _systemTimeZones = ComputeTimeZonesMap();
  }
}
