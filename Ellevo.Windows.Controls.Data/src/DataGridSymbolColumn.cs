/*
 * A data grid template column for editing a row's symbol. Its cell and editing template selectors
 * come from a shared resource dictionary, and TemplateMatchFunc decides which template key fits a
 * BindableQuoteProxy row. When a cell starts editing, PrepareCellForEdit finds either a
 * SymbolEntryControl or a GroupHeaderEntryTextBox inside the cell's presenter and prepares it.
 * CommitCellEdit later finds the same control and pushes its bound value back to the source.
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
	public class DataGridSymbolColumn : DataGridTemplateColumn
	{
		private bool	_suppressUpdates;
		public MarketConnection? MarketConnection
		{
			get;
			set;
		}

		/// <summary>
		/// When set, commits from a SymbolEntryControl still succeed but leave the bound source
		/// unchanged.
		/// </summary>
		public bool SuppressUpdates
		{
			get
			{
				return _suppressUpdates;
			}
			set
			{
				_suppressUpdates = value;
			}
		}

		/// <summary>
		/// Wraps TemplateMatchFunc in the selector's predicate type once, so every read returns the
		/// same delegate.
		/// </summary>
		public static KeyMatchDataTemplateSelector.MatchPredicate TemplateMatch { get; } = new KeyMatchDataTemplateSelector.MatchPredicate(TemplateMatchFunc);

		/// <summary>
		/// Overrides only the default value of the two selector properties for this column type and
		/// passes on the base metadata's changed and coerce callbacks, so their behaviour is kept.
		/// The casts throw if either resource key holds another type.
		/// </summary>
		static DataGridSymbolColumn() 
		{
			ResourceDictionary sharedInstance = DataGridSymbolColumnResources.SharedInstance;
			KeyMatchDataTemplateSelector overriddenValue = (KeyMatchDataTemplateSelector)sharedInstance["SymbolCellDataTemplateSelector"];
			PropertyMetadata defaultMetadata = CellTemplateSelectorProperty.DefaultMetadata;
			CellTemplateSelectorProperty.OverrideMetadata(typeof(DataGridSymbolColumn), new FrameworkPropertyMetadata(overriddenValue, defaultMetadata.PropertyChangedCallback, defaultMetadata.CoerceValueCallback));
			KeyMatchDataTemplateSelector overriddenValue2 = (KeyMatchDataTemplateSelector)sharedInstance["SymbolCellEditingDataTemplateSelector"];
			PropertyMetadata defaultMetadata2 = CellEditingTemplateSelectorProperty.DefaultMetadata;
			CellEditingTemplateSelectorProperty.OverrideMetadata(typeof(DataGridSymbolColumn), new FrameworkPropertyMetadata(overriddenValue2, defaultMetadata2.PropertyChangedCallback, defaultMetadata2.CoerceValueCallback));
		}

		/// <summary>
		/// Matches when the key is the runtime type of the row's input symbol. A row with no input
		/// symbol, or one that is an inline formula, falls back to the SingleSymbolEntity template.
		/// Any other item or key gives false.
		/// </summary>
		private static bool TemplateMatchFunc(object templateableItem, object templateKey)
		{
			if (templateableItem is BindableQuoteProxy bindableQuoteProxy && templateKey is Type type)
			{
				SymbolEntity? input = bindableQuoteProxy.InputSymbol;
				if (input == null)
				{
					return type == typeof(SingleSymbolEntity);
				}
				if (FormulaUtilities.IsInlineFormula(input))
				{
					return type == typeof(SingleSymbolEntity);
				}
				// This is exact type equality, so a subclass of the key type does not match.
				return input.GetType() == type;
			}
			return false;
		}

		/// <summary>
		/// Returns the value from before the edit: the entry control's entity, or for a group
		/// header the group cast to string, or its raw text when no group is set. It returns null
		/// if neither control is found.
		/// </summary>
		protected override object? PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
		{
			if (editingElement is ContentPresenter presenter)
			{
				// A depth of int.MaxValue searches the presenter's whole visual subtree.
				SymbolEntryControl? symbolEntryControl = VisualTreeUtils.FindVisualChild<SymbolEntryControl>(presenter, int.MaxValue);
				if (symbolEntryControl != null)
				{
					symbolEntryControl.MarketConnection = MarketConnection;
					symbolEntryControl.HintText = "Enter symbol...";
					symbolEntryControl.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
					symbolEntryControl.SetupFromEditArgs(editingEventArgs, true);
					return symbolEntryControl.Entity;
				}
				// Because of the as cast, a TextBox found here that is not a
				// GroupHeaderEntryTextBox gives null, and the group branch is skipped.
				GroupHeaderEntryTextBox? groupHeaderEntryTextBox = VisualTreeUtils.FindVisualChild<TextBox>(presenter, int.MaxValue) as GroupHeaderEntryTextBox;
				if (groupHeaderEntryTextBox != null)
				{
					groupHeaderEntryTextBox.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
					groupHeaderEntryTextBox.SetupFromEditArgs(editingEventArgs);
					SymbolEntity? group = groupHeaderEntryTextBox.Group;
					if (group == null)
					{
						return groupHeaderEntryTextBox.Text;
					}
					return (string)group;
				}
			}
			return null;
		}

		/// <summary>
		/// Reports true when either editor is found. A presenter with neither editor returns false,
		/// and a non-presenter element is handed to the base class.
		/// </summary>
		protected override bool CommitCellEdit(FrameworkElement editingElement)
		{
			if (editingElement is ContentPresenter presenter)
			{
				SymbolEntryControl? symbolEntryControl = VisualTreeUtils.FindVisualChild<SymbolEntryControl>(presenter, int.MaxValue);
				if (symbolEntryControl != null)
				{
					if (!SuppressUpdates)
					{
						symbolEntryControl.GetBindingExpression(SymbolEntryControl.EntityProperty).UpdateSource();
					}
					return true;
				}
				GroupHeaderEntryTextBox? groupHeaderEntryTextBox = VisualTreeUtils.FindVisualChild<TextBox>(presenter, int.MaxValue) as GroupHeaderEntryTextBox;
				if (groupHeaderEntryTextBox != null)
				{
					groupHeaderEntryTextBox.GetBindingExpression(GroupHeaderEntryTextBox.GroupProperty).UpdateSource();
					return true;
				}
				return false;
			}
			return base.CommitCellEdit(editingElement);
		}
	}
}
