/*
 * Lets the user pick a server set from a combo box and edit its server strings in a list box.
 * Assigning ServerSetManager fills the combo box, and onSelectionChanged refills the list from the
 * chosen set. Add and remove change both the selected ServerSet and the list box, and OK ends the
 * dialog with a true result.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data.TorriRix;

namespace Storm.Ui
{
	/// <summary>
	/// Interaction logic for ServerSetDialog.xaml
	/// </summary>
	public partial class ServerSetDialog : Window
	{
		private ServerSet _selectedServer;
		private ServerSetManager _serverSetManager;

		public ServerSet SelectedServerSet
		{
			get
			{
				ComboBoxItem item = availableSets.SelectedItem as ComboBoxItem;
				return item == null ? null : (ServerSet)item.Tag;
			}
		}

		public ServerSetManager ServerSetManager
		{
			get
			{
				return _serverSetManager;
			}
			set
			{
				_serverSetManager = value;
				// Filling happens only here, so the dialog shows no sets until the manager is
				// assigned.
				FillControls();
			}
			
		}

		public ServerSetDialog()
		{
			InitializeComponent();
		}

		private void FillControls()
		{
			// The last-used set is added first so it becomes item 0 and the default selection; the
			// loop then skips it by reference so it is not listed twice.
			ServerSet last = ServerSetManager.LastUsedServerSet;
			if (last != null)
			{
				ComboBoxItem lastItem = new ComboBoxItem();
				lastItem.Content = last.Name;
				lastItem.Tag = last;
				availableSets.Items.Add(lastItem);
			}

			foreach (ServerSet ss in ServerSetManager.AvailableServerSets)
			{
				if (ss != last)
				{
					ComboBoxItem ssItem = new ComboBoxItem();
					ssItem.Content = ss.Name;
					ssItem.Tag = ss;
					availableSets.Items.Add(ssItem);
				}
			}

			// With no sets nothing is selected, and SelectedServerSet returns null.
			if (availableSets.Items.Count > 0)
				availableSets.SelectedItem = availableSets.Items[0];
		}

		public ServerSet SelectedServer
		{
			get { return _selectedServer; }
			set { _selectedServer = value; }
		}

		private ServerSet CurrentServerSet
		{
			get
			{
				ComboBoxItem cbox = availableSets.SelectedItem as ComboBoxItem;
				return cbox == null ? null : (ServerSet)cbox.Tag;
			}
		}

		private void onSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBoxItem cbox = availableSets.SelectedItem as ComboBoxItem;
			// The Tag holds the ServerSet stored by FillControls.
			ServerSet ss = (ServerSet)cbox.Tag;

			svrListBox.Items.Clear();
			foreach (string s in ss.ServerStrings)
			{
				svrListBox.Items.Add(s);
			}
		}

		private void onAddServer(object sender, RoutedEventArgs e)
		{
			if (addServerBox.Text.Length == 0)
				return;

			ServerSet cur = CurrentServerSet;

			if (cur != null)
			{
				// The list shows the string Add returns, not the raw text box contents.
				string servername = cur.Add(addServerBox.Text);
				svrListBox.Items.Add(servername);
			}
		}

		private void onRemoveServer(object sender, RoutedEventArgs e)
		{
			string selected = (string) svrListBox.SelectedItem;
			if (selected == null)
				return;
			ServerSet ss = CurrentServerSet;
			if (ss == null)
				return;

			// The model and the list box are both updated so they stay in step.
			ss.Remove(selected);
			svrListBox.Items.Remove(selected);
		}

		private void onOk(object sender, RoutedEventArgs e)
		{
			// Setting DialogResult closes a window shown with ShowDialog, which then returns true.
			DialogResult = true;
		}
	}
}
