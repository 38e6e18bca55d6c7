/*
 * Routed event arguments carrying the folder a symbol browser asks to open; the folder-only
 * constructor leaves the routed event and source for whoever raises it to set.
 */
using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class SymbolBrowserOpenFolderRequestEventArgs : RoutedEventArgs
    {
        public SymbolTreeFolder Folder { get; private set; }

        public SymbolBrowserOpenFolderRequestEventArgs(RoutedEvent routedEvent, object source, SymbolTreeFolder folder) : base(routedEvent, source)
        {
            Folder = folder;
        }

        public SymbolBrowserOpenFolderRequestEventArgs(SymbolTreeFolder folder)
        {
            Folder = folder;
        }
    }
}
