/*
 * A text box for entering a group header expression, shown after a leading indicator prefix.
 * Pressing Return turns the text after the prefix into a GroupEntity in the bindable Group
 * property. SetupFromEditArgs fills the box when a grid cell starts editing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ellevo.Data;
using Ellevo.Presentation;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	public class GroupHeaderEntryTextBox : TextBox
	{
		/// <summary>
		/// One character long, so the offsets below skip exactly one character.
		/// </summary>
		private const string	_groupIndicator = " ";

		public static readonly DependencyProperty GroupProperty;

		public SymbolEntity? Group
		{
			get
			{
				return (SymbolEntity?)GetValue(GroupProperty);
			}
			set
			{
				SetValue(GroupProperty, value);
			}
		}

		static GroupHeaderEntryTextBox()
		{
			default(PropertyHelper<GroupHeaderEntryTextBox>).Register<SymbolEntity>(ref GroupProperty, "Group");
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Return && !string.IsNullOrEmpty(base.Text) && !base.Text.Equals(_groupIndicator))
			{
				// Example: the text " abc" gives the expression "abc".
				string expression = base.Text.Substring(_groupIndicator.Length, Math.Max(0, base.Text.Length - _groupIndicator.Length));
				Group = new GroupEntity(expression);
			}
			base.OnKeyDown(e);
		}

		/// <summary>
		/// Typed input replaces the text, gets the prefix added if it is missing, and leaves the
		/// caret at the end. Any other start shows the current group's expression after the prefix.
		/// </summary>
		public void SetupFromEditArgs(RoutedEventArgs args)
		{
			TextCompositionEventArgs? textCompositionEventArgs = args as TextCompositionEventArgs;
			if (textCompositionEventArgs != null)
			{
				string text = textCompositionEventArgs.Text;
				if (!text.StartsWith(_groupIndicator))
				{
					text = _groupIndicator + text;
				}
				base.Text = text;
				Select(base.Text.Length, 0);
			}
			else
			{
				// This path requires Group to be non-null.
				if (!string.IsNullOrEmpty(Group!.Expression))
				{
					base.Text = _groupIndicator + Group.Expression;
				}
				else
				{
					base.Text = string.Empty;
				}
				// For a mouse click, the helper's caret placement is kept when it returns true.
				// Otherwise the expression after the prefix is selected.
				if (!(args is MouseButtonEventArgs) || !TextBoxHelpers.PlaceCaretOnTextBox(this, _groupIndicator.Length))
				{
					Select(_groupIndicator.Length, Math.Max(0, base.Text.Length - _groupIndicator.Length));
				}
			}
		}
	}
}
