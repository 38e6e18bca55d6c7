/*
 * Supplies the PropertyChanged event that every dependency-property callback invokes.
 * SetIncludeProperty picks the IncludeCurrent*Bar handle that matches an AggregationType and
 * writes an int through SetValue, so the usual callback and notification follow.
 */
using System.ComponentModel;
using System.Windows;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;

namespace Storm.Ui
{
    public partial class DateOptionsState : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An AggregationType with no case, including a value outside the enum, leaves prop null.
        /// It goes to ExceptionHelpers.ThrowNotSupported and is not set, and the return after that
        /// call keeps SetValue from being reached with a null handle.
        /// </summary>
        public void SetIncludeProperty(AggregationType aggregationType, int val)
        {
            DependencyProperty prop;
            switch(aggregationType)
            {
                case AggregationType.Daily:
                    prop = IncludeCurrentDailyBarProperty;
                    break;
                case AggregationType.Weekly:
                    prop = IncludeCurrentWeeklyBarProperty;
                    break;
                case AggregationType.Monthly:
                    prop = IncludeCurrentMonthlyBarProperty;
                    break;
                case AggregationType.Quarterly:
                    prop = IncludeCurrentQuarterlyBarProperty;
                    break;
                case AggregationType.Yearly:
                    prop = IncludeCurrentYearlyBarProperty;
                    break;            
                case AggregationType.Intraday:
                    prop = IncludeCurrentIntradayBarProperty;
                    break;
                default:
                    prop = default;
                    break;
            }

            if(prop == null)
            {
                ExceptionHelpers.ThrowNotSupported($"There is not IncludeCurrent*Bar property for {aggregationType}");
                return;
            }
            
            SetValue(prop, val);
        }
	}
}
