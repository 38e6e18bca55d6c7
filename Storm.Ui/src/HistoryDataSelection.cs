using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Ellevo.Data;
using Storm.Layout;

namespace Storm.Ui
{
    /// <summary>
    /// What the history date options show (<see cref="DateOptionsControl.State2"/>): the aggregation picked and, for daily
    /// data, how its period is given. Kept per window type and copied into each new control.
    /// </summary>
    public sealed class HistoryDataSelection : INotifyPropertyChanged
    {
        private AggregationType _aggregationChooser;
        private int _dailyModeChooser;
        private DateTime? _dailyPeriodDateEnd;
        private int _dailyLastBarsFrom;
        private DailyLastMode _dailyLastMode;
        private DateTime? _dailyDateBegin;
        private DateTime? _dailyDateEnd;
        private string _dailyStartRange;
        private string _dailyEndRange;
        private int? _weeklyStartDay;

        public event PropertyChangedEventHandler PropertyChanged;

        public AggregationType AggregationChooser { get => _aggregationChooser; set => Set(ref _aggregationChooser, value); }
        public int DailyModeChooser { get => _dailyModeChooser; set => Set(ref _dailyModeChooser, value); }
        public DateTime? DailyPeriodDateEnd { get => _dailyPeriodDateEnd; set => Set(ref _dailyPeriodDateEnd, value); }
        public int DailyLastBarsFrom { get => _dailyLastBarsFrom; set => Set(ref _dailyLastBarsFrom, value); }
        public DailyLastMode DailyLastMode { get => _dailyLastMode; set => Set(ref _dailyLastMode, value); }
        public DateTime? DailyDateBegin { get => _dailyDateBegin; set => Set(ref _dailyDateBegin, value); }
        public DateTime? DailyDateEnd { get => _dailyDateEnd; set => Set(ref _dailyDateEnd, value); }
        public string DailyStartRange { get => _dailyStartRange; set => Set(ref _dailyStartRange, value); }
        public string DailyEndRange { get => _dailyEndRange; set => Set(ref _dailyEndRange, value); }
        public int? WeeklyStartDay { get => _weeklyStartDay; set => Set(ref _weeklyStartDay, value); }

        public HistoryDataSelection MakeCopy()
        {
            var copy = (HistoryDataSelection)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
