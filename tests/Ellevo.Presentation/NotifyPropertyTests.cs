using System.Collections.Generic;
using System.ComponentModel;
using Ellevo.Presentation;
using Xunit;

namespace Storm.Tests.EllevoPresentation
{
    public class NotifyPropertyTests
    {
        private sealed class Source : INotifyPropertyChanged
        {
            public int Count;
            public event PropertyChangedEventHandler PropertyChanged;
            public void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [Fact]
        public void ReportsOldAndNewValueOnlyForItsOwnProperty()
        {
            var source = new Source { Count = 1 };
            var changes = new List<(int, int)>();
            var property = new NotifyProperty<Source, int>(source, "Count", s => s.Count, (s, oldValue, newValue) => changes.Add((oldValue, newValue)));

            source.Count = 2;
            source.Raise("Other");
            source.Raise("Count");
            source.Count = 3;
            source.Raise(null);
            property.Dispose();
            source.Count = 4;
            source.Raise("Count");

            Assert.Equal(new[] { (1, 2), (2, 3) }, changes);
            Assert.Equal(4, property.Value);
        }
    }
}
