/*
 * Routed event arguments that carry a symbol tree folder; the constructor sets the routed event
 * itself, so callers need not assign it.
 */
using Ellevo.Data;
using Ellevo.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
    public class GoToPathEventArgs : RoutedEventArgs
    {
        public readonly Ellevo.Data.SymbolTreeFolder Path;
        public GoToPathEventArgs(Ellevo.Data.SymbolTreeFolder path, RoutedEvent e)
        {
            RoutedEvent = e;
            Path = path;
        }
    }
}
