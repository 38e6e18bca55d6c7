using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ellevo.Data;
using Ellevo.Presentation;
#nullable enable
namespace Ellevo.Windows.Controls.Data
{
	/// <summary>
	/// Text box in which a symbol or an inline formula is typed; Enter commits it as <see cref="Entity"/>,
	/// Escape cancels the edit. Both raise <see cref="CommitEvent"/>.
	/// </summary>
	public class SymbolEntryControl : HintTextBox
	{
		public static readonly DependencyProperty EntityProperty;

		public static readonly RoutedEvent CommitEvent = EventManager.RegisterRoutedEvent(
			"Commit", RoutingStrategy.Bubble, typeof(EventHandler<SymbolEntryControlCommitEventArgs>), typeof(SymbolEntryControl));

		static SymbolEntryControl()
		{
			default(PropertyHelper<SymbolEntryControl>).Register<SymbolEntity>(ref EntityProperty, "Entity");
		}

		public SymbolEntity? Entity
		{
			get => (SymbolEntity?)GetValue(EntityProperty);
			set => SetValue(EntityProperty, value);
		}

		public MarketConnection? MarketConnection { get; set; }

		public event EventHandler<SymbolEntryControlCommitEventArgs> Commit
		{
			add => AddHandler(CommitEvent, value);
			remove => RemoveHandler(CommitEvent, value);
		}

		/// <summary>X offset of the caret within <paramref name="textBox"/>, or null while it has no layout.</summary>
		public static double? GetTextBoxCaretCoordinate(TextBox textBox)
		{
			Rect rect = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
			return rect.IsEmpty || double.IsInfinity(rect.X) ? null : rect.X;
		}

		/// <summary>Starts an edit: typed text replaces the entry, otherwise the current entity's text is selected.</summary>
		public void SetupFromEditArgs(RoutedEventArgs args, bool selectAll)
		{
			if (args is TextCompositionEventArgs textArgs)
			{
				Text = textArgs.Text;
				Select(Text.Length, 0);
				return;
			}
			Text = Entity?.ToString() ?? string.Empty;
			if (!(args is MouseButtonEventArgs) || !TextBoxHelpers.PlaceCaretOnTextBox(this, 0))
			{
				if (selectAll)
					SelectAll();
				else
					Select(Text.Length, 0);
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				string text = Text.Trim();
				SymbolEntity? entity = text.Length == 0 ? null
					: FormulaUtilities.IsInlineFormula(text) ? new FormulaEntity(text) : new SingleSymbolEntity(text);
				Entity = entity;
				RaiseEvent(new SymbolEntryControlCommitEventArgs(entity!, entity != null, false));
			}
			else if (e.Key == Key.Escape)
			{
				RaiseEvent(new SymbolEntryControlCommitEventArgs(Entity!, false, true));
			}
			base.OnKeyDown(e);
		}
	}
}
