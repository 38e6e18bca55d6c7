/*
 * A WPF dialog for mapping each original symbol to a resolved one, either by typing or by picking
 * from a symbol browser shown in a popup. The rows come from the `_selectedSymbols` list, and
 * every edit clears `Saved`. `SaveProgress` sends the rows that have a non-empty resolved symbol
 * to `SymbolManager.Resolve` and then sets `Saved` again. Closing the window while `Saved` is
 * false asks the user whether to save first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using Ellevo.Presentation;
using Ellevo.Windows.Controls;
using Ellevo.Windows.Controls.Data;
using Ellevo.Data;

namespace Storm.Ui
{
	public class PawsListBoxItem
    {
		public string OriginalSymbol { get; set; }
        public string ResolvedSymbol { get; set; }
    }

    /// <summary>
    /// Interaction logic for ResolvePawsSymbol.xaml
    /// </summary>
    public partial class ResolvePawsSymbol : Window
    {
        public PawsListBoxItem[] ResolvedSymbols;

        /// <summary>
        /// Adds this window as an owner of SymbolBrowser's data source property instead of
        /// registering a new property.
        /// </summary>
        public static readonly DependencyProperty DataSourceProperty;
        public MarketConnection DataSource {
            get => (MarketConnection) GetValue(DataSourceProperty);
            set => SetValue(DataSourceProperty, value);
        }

		public static readonly DependencyProperty SavedProperty;
		public bool Saved {
            get => (bool) GetValue(SavedProperty);
            set => SetValue(SavedProperty, value);
        }

        /// <summary>
        /// Reuses ItemsControl's ItemsSource property, added as an owner, for the list of rows.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty;
		public IEnumerable<PawsListBoxItem> ItemsSource {
            get => (IEnumerable<PawsListBoxItem>)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        static ResolvePawsSymbol()
        {
            default(PropertyHelper<ResolvePawsSymbol>)
                .AddOwner<MarketConnection>(ref DataSourceProperty, SymbolBrowser.DataSourceProperty)
                .Register<bool>(ref SavedProperty, "Saved", true)
                .AddOwner<IEnumerable<PawsListBoxItem>>(ref ItemsSourceProperty, ItemsControl.ItemsSourceProperty);
        }

        public ResolvePawsSymbol()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Does nothing while `Saved` is true, so repeated OK or Save clicks don't resend the
        /// mappings.
        /// </summary>
        public void SaveProgress()
        {
			if (!Saved)
			{
                // The `Where` and `Select` are lazy, so they run when Resolve enumerates `values`.
                // Rows whose resolved symbol is null or empty are skipped, not sent as blanks.
                var values = this._selectedSymbols.Items
                    .Cast<PawsListBoxItem>()
                    .ToArray()
                    .Where(s => !string.IsNullOrEmpty(s.ResolvedSymbol))
                    .Select(s => (s.OriginalSymbol, s.ResolvedSymbol));

                SymbolManager.Resolve(values);
                Saved = true;
            }
        }
        private void OnCancelButtonClicked(object sender, RoutedEventArgs e) => this.Close();
        private void OnOkButtonClicked(object sender, RoutedEventArgs e) 
		{
			this.SaveProgress();
			// Setting DialogResult reports success to the code that showed the dialog. `Saved` is
			// already true here, so the closing prompt does not appear.
			this.DialogResult = true;
			this.Close();
		}

		private void OnSaveButtonClicked(object sender, RoutedEventArgs e)
		{
			this.SaveProgress();
		}

		private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!this.Saved)
			{
				// Answering No closes the window without saving.
				if (MessageBox.Show(this, "You have unsaved mappings. Do you want to save them?", "Save mappings", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					SaveProgress();
				}
			}
		}

		/// <summary>
		/// Selects the row at `selected`, or the last row when `selected` is one past the end. For
		/// example, with three rows, Return on index 2 passes 3, which becomes 2, so the selection
		/// stays on the last row.
		/// </summary>
		private void SelectNext(int selected) 
		{
			if (selected >= 0)
			{
				int? newIndex = null;
				if (this._selectedSymbols.Items.Count >= 0)
				{
					if (selected < this._selectedSymbols.Items.Count)
									{
										newIndex = selected;
									}
									else
									{
										newIndex = selected - 1;
									}
								}

								if (newIndex != null)
								{
									this._selectedSymbols.SelectedIndex = newIndex.Value;
									// Focus is moved only if the list has already generated a
									// container for that row.
									if (this._selectedSymbols.ItemContainerGenerator.ContainerFromIndex(newIndex.Value) is UIElement uIElement)
									{
										uIElement.Focus();
									}
								}
							}
						}

		private void OnSelectedItemButtonClick(object sender, RoutedEventArgs e) 
		{
			this._popup.IsOpen = true;
		}

		private void OnBackButtonClicked(object sender, RoutedEventArgs e)
		{
			this._symbolBrowser.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			this._symbolBrowser.GoToParent();
		}

		private void OnHomeButtonClicked(object sender, RoutedEventArgs e)
		{
			this._symbolBrowser.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			this._symbolBrowser.GoToRoot();
		}

		private void OnAddSymbolRequested(object sender, AddSymbolRequestedEventArgs args)
		{
			// Assumes a row is selected; the browser's choice becomes that row's resolved symbol.
			args.Handled = true;
			((PawsListBoxItem) this._selectedSymbols.SelectedItem).ResolvedSymbol = args.Symbol;
			Saved = false;
			this._popup.IsOpen = false;
		}

		private void OnClearSearchTextButtonClicked(object sender, RoutedEventArgs e)
		{
			this._searchBox.Text = string.Empty;
		}

        /// <summary>
        /// Any text edit marks the mappings unsaved.
        /// </summary>
        private void OnResolvedSymbolTextChanged(object sender, RoutedEventArgs e) => Saved = false;

        private void OnFoundTextBoxKeyDown(object sender, KeyEventArgs e) 
		{
			if (e.Key == Key.Return)
            {
				// Return is marked handled, then the selection moves to the next row.
				e.Handled = true;
				this.SelectNext(this._selectedSymbols.SelectedIndex + 1);
			}
        }
    }
}
