/*
 * Holds an hour range option whose bounds are checked by the setters and reported to bound views
 * through PropertyChanged; with the defaults its summary reads 0-23 Hr.
 */
using System.ComponentModel;
using Ellevo.Data;
using QuadeRex;

namespace Storm.Layout
{
    public class RangeIsoOption : BasicIsoOption, INotifyPropertyChanged
    {
        private int _from;
        private int _to = 23;

        public RangeIsoOption()
            : base(ISOType.Range)
        {
        }

        public int From
        {
            get { return _from; }
            // Values outside 0 to 23 are ignored without notice; an accepted change raises both
            // From and To, so views refresh the pair.
            set
            {
                if (value < 0 || value >= 24)
                {
                    return;
                }
                _from = value;
                NotifyPropertyChangedHelpers.FirePropertyChanged(this, PropertyChanged, "From");
                NotifyPropertyChangedHelpers.FirePropertyChanged(this, PropertyChanged, "To");
            }
        }

        public int To
        {
            get { return _to; }
            set
            {
                // To accepts 1 to 23, so unlike From it can't be set to 0.
                if (value < 1 || value >= 24)
                {
                    return;
                }
                _to = value;
                NotifyPropertyChangedHelpers.FirePropertyChanged(this, PropertyChanged, "From");
                NotifyPropertyChangedHelpers.FirePropertyChanged(this, PropertyChanged, "To");
            }
        }

        public override string Summary
        {
            get { return "" + _from + "-" + _to + " Hr"; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
