/*
 * Holds one broadcast message's text and time, settable only from inside the class, plus a Read
 * flag for bound views.
 */
using System;
using System.ComponentModel;

namespace Ellevo.Windows.Controls.Data
{
    public class ServerBroadcastMessage : INotifyPropertyChanged
    {
        public ServerBroadcastMessage(DateTime time, string message)
        {
            this.Message = message;
            this.Time = time;
            this.Read = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private bool _read;

        public string Message { get; private set; }

        public DateTime Time { get; private set; }

        public bool Read
        {
            get { return _read; }
            // There is no equality check, so each set raises PropertyChanged, including the false
            // set by the constructor before any handler exists.
            set
            {
                _read = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(nameof(Read)));
                }
            }
        }
    }
}
