/*
 * Models curve-builder symbols as bindable items and holds them in an observable list. Each
 * symbol's status text is derived from three flags. Setting Deleted, ViableForCB or Sent rewrites
 * the stored status text from the current flags. Each of those setters raises change events for
 * its flag and for StatusDescription, so the final text depends on the order in which the setters
 * run. Equality and hashing use only Pricesymbol, and CBList also looks items up by that symbol.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.ComponentModel;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix.CurveBuilderLink
{
    public class CBSymbol : IEquatable<CBSymbol>, INotifyPropertyChanged
    {
        private bool _sent = false;
        private bool _deleted = false;
        private bool _viableForCB = true;
        private string _symboldescription = "";
        private string _statusDescription = "";

        public CBSymbol()
        {
        }
        /// <summary>
        /// Sent is assigned before ViableForCB, so the ViableForCB setter runs last. With sent true
        /// and viableForCB false, the Sent setter first writes "SENT" because the default is
        /// viable, and then the text becomes "MISSING METADATA". The description goes straight to
        /// the field and raises no change event.
        /// </summary>
        public CBSymbol(string pricesymbol, string symboldescription, bool sent, bool viableForCB)
        {
            Sent = sent;
            ViableForCB = viableForCB;
            _symboldescription = symboldescription;
            Pricesymbol = pricesymbol;
        }

        public bool NonViableForCB
        {
            get
            {
                return !ViableForCB;
            }
        }

        public bool Deleted
        {
            get
            {
                return _deleted;
            }
            set
            {
                _deleted = value;
                // Deleted takes priority: true gives "REMOVED". False falls back to "SENT" when
                // Sent is set, and to empty otherwise, without consulting ViableForCB.
                if (_deleted) _statusDescription = "REMOVED";
                else if (Sent) _statusDescription = "SENT";
                else _statusDescription = "";
                NotifyPropertyChanged("Deleted");
                NotifyPropertyChanged("StatusDescription");
            }
        }

        public bool ViableForCB
        {
            get
            {
                return _viableForCB;
            }
            set
            {
                _viableForCB = value;
                // Only the false case writes the status text. Setting true leaves the current text
                // in place until Sent or Deleted is set again.
                if (!_viableForCB) _statusDescription = "MISSING METADATA";
                NotifyPropertyChanged("ViableForCB");
                NotifyPropertyChanged("NonViableForCB");
                NotifyPropertyChanged("StatusDescription");
            }
        }

        public string Pricesymbol { get; set; }

        public string Symboldescription
        {
            get
            {
                return _symboldescription;
            }
            set
            {
                _symboldescription = value;
                NotifyPropertyChanged("Symboldescription");
            }
        }

        public bool Sent
        {
            get
            {
                return _sent;
            }
            set
            {
                _sent = value;
                // This setter does not look at Deleted. Setting true on a removed symbol replaces
                // "REMOVED" with "SENT" or "MISSING METADATA", and setting false clears the text.
                if (Sent && NonViableForCB) _statusDescription = "MISSING METADATA";
                else if (Sent && ViableForCB) _statusDescription = "SENT";
                else _statusDescription = "";
                NotifyPropertyChanged("Sent");
                NotifyPropertyChanged("StatusDescription");
            }
        }
        

        public string StatusDescription
        {
            get
            {
                return _statusDescription;
            }
            // Assigning here bypasses the flag logic and raises no change event.
            set
            {
                _statusDescription = value;
            }
        }

        public bool Equals(CBSymbol other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            // Identity is the price symbol alone, compared ordinally and case-sensitively. Two
            // items with the same symbol but different flags or descriptions compare equal.
            return string.Equals(this.Pricesymbol, other.Pricesymbol);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact-type check stops an instance of a subclass from equalling a plain
            // CBSymbol.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((CBSymbol)obj);
        }

        public override int GetHashCode()
        {
            // A null symbol hashes to 0, which agrees with Equals, where two null symbols compare
            // equal.
            return (Pricesymbol != null ? Pricesymbol.GetHashCode() : 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class CBList : ObservableCollection<CBSymbol>
    {
        public CBList() : base() { }
        public CBList(CBSymbol[] symbols) : base(symbols) { }


        /// <summary>
        /// Returns the position of the first item whose Pricesymbol matches with ==, or (false, -1)
        /// when none does.
        /// </summary>
        public (bool Found, int Index) Contains(string symbol)
        {
            int index = Items.IndexOf(
               s => s.Pricesymbol == symbol);
            if (index != -1)
            {
                return (true, index);
            }
            return (false, -1);
        }
        public void FillFrom(CBList otherList)
        {
            // ClearItems raises a Reset, and then each Add raises its own Add event, so copying 3
            // items gives 4 collection notifications. The same object references are added, so
            // both lists share the symbols.
            ClearItems();
            foreach(var cbsm in otherList)
            {
                Add(cbsm);
            }
        }
    }
}
