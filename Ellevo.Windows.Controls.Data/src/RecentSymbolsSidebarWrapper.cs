/*
 * Hosts a RecentSymbolsSidebar taken from its template and passes that sidebar's state and
 * commands through to it. Until the template supplies a part named PART_Sidebar of that type, the
 * forwarded properties report empty or default values and Refresh does nothing. The clicked event
 * is the sidebar's item-clicked routed event added under another owner, so handlers attached here
 * listen for that same event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    public class RecentSymbolsSidebarWrapper : ContentControl
    {
        static RecentSymbolsSidebarWrapper()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RecentSymbolsSidebarWrapper),
                new FrameworkPropertyMetadata(typeof(RecentSymbolsSidebarWrapper)));

            DataSourceProperty = SymbolBrowser.DataSourceProperty.AddOwner(
                typeof(RecentSymbolsSidebarWrapper));

            RecentSymbolClickedEvent = FloatingSidebar.ItemClickedEvent.AddOwner(
                typeof(RecentSymbolsSidebarWrapper));
        }

        public static readonly DependencyProperty DataSourceProperty;

        public MarketConnection? DataSource
        {
            get => GetValue(DataSourceProperty) as MarketConnection;
            set => SetValue(DataSourceProperty, value);
        }

        public ReadOnlyObservableCollection<RecentSymbol>? Symbols =>
            _sidebar?.Symbols;

        public ReadOnlyObservableCollection<RecentSymbol>? DeletedSymbols =>
            _sidebar?.DeletedSymbols;

        public bool IsPinned => _sidebar is not null ? _sidebar.IsPinned : false;
        public double SidebarWidth => _sidebar is not null ? _sidebar.SidebarWidth : 0.0;
        public bool IsSidebarVisible => _sidebar is not null ? _sidebar.IsSidebarVisible : false;

        public static readonly RoutedEvent RecentSymbolClickedEvent;

        public event FloatingSidebarItemClickedEventHandler RecentSymbolClicked
        {
            add => AddHandler(RecentSymbolClickedEvent, value);
            remove => RemoveHandler(RecentSymbolClickedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Replaced each time the template is applied, and set to null if the new template has
            // no matching part.
            _sidebar = GetTemplateChild("PART_Sidebar") as RecentSymbolsSidebar;
        }

        public void Refresh()
        {
            if (_sidebar is not null)
            {
                _sidebar.Refresh();
            }
        }

        /// <summary>
        /// Without the sidebar, the symbols are still saved as recently used, with no pin, unpin or
        /// delete changes. An empty sequence is not saved, and save failures are ignored.
        /// </summary>
        public async Task UpdateRecentSymbolsStore(IEnumerable<string> recentSymbols)
        {
            if (_sidebar is not null)
            {
                await _sidebar.UpdateRecentSymbolsStore(recentSymbols);
            }
            else
            {
                if (recentSymbols.IsNonEmpty())
                {
                    try
                    {
                        await RecentSymbols.Save(recentSymbols, Array.Empty<string>(),
                            Array.Empty<string>(), Array.Empty<string>());
                    }
                    catch 
                    { 
                    }
                }
            }
        }

        private RecentSymbolsSidebar? _sidebar;
    }
}
