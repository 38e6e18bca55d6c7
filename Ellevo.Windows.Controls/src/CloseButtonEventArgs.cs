/*
 * Routed event data that carries an integer index, set once when the event is raised.
 */
using System;
using System.Windows;

namespace Ellevo.Windows.Controls {
    public class CloseButtonEventArgs : RoutedEventArgs {
        public CloseButtonEventArgs(RoutedEvent e, int index) :
            base(e) {
            Index = index;
        }

        public int Index { get; private set; }
    }
}
