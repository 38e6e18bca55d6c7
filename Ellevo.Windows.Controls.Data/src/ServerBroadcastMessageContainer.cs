using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>The server's broadcast messages and the one that <see cref="BroadcastMessages"/> shows.</summary>
    public class ServerBroadcastMessageContainer : INotifyPropertyChanged
    {
        private int _index;

        public ServerBroadcastMessageContainer(IEnumerable<ServerBroadcastMessage> messages)
        {
            Messages = new ReadOnlyCollection<ServerBroadcastMessage>(messages.ToList());
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ReadOnlyCollection<ServerBroadcastMessage> Messages { get; }

        public ServerBroadcastMessage Current => _index < Messages.Count ? Messages[_index] : null;

        public void MovePrev() => MoveTo(_index - 1);

        public void MoveNext() => MoveTo(_index + 1);

        public void MoveToFirstUnread()
        {
            var unread = Messages.FirstOrDefault(m => !m.Read);
            if (unread != null)
                MoveTo(Messages.IndexOf(unread));
        }

        private void MoveTo(int index)
        {
            if (index < 0 || index >= Messages.Count || index == _index)
                return;
            _index = index;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Current)));
        }
    }
}
