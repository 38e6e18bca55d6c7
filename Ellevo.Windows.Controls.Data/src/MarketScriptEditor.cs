/*
 * A WPF templated control for editing a formula definition. The user picks a starting template
 * from a tree, edits the text, tests the formula against daily price data and raises a bubbling
 * routed event to send it on. OnApplyTemplate looks up the named parts and wires their events, and
 * static class handlers handle tree selection, sidebar clicks and the create command for every
 * instance. Opening a template or formula sets Definition and sets ShowTemplates to false, which
 * moves the control from template mode to edit mode. A test run parses Definition; a date function
 * call first opens a calendar popup, and picking a date starts the asynchronous load that writes a
 * text report into TestResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuadeRex.Collections;
using Ellevo.Data;
using Ellevo.Presentation;
using Ellevo.Theming;
using Ellevo.Windows;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// OnApplyTemplate looks up each part by these names and casts it with "as", so a part of
    /// another type counts as not found; the tree, text editor and buttons are wired only when they
    /// are found.
    /// </summary>
    [TemplatePart(Name = "PART_TextEditor", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_TestResult", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_CloseTestResult", Type = typeof(Button))]
    [TemplatePart(Name = "PART_TemplatesTreeView", Type = typeof(TreeView))]
    [TemplatePart(Name = "PART_TestButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_SendToButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_CalendarPopup", Type = typeof(HierarchicalPopup))]
    [TemplatePart(Name = "PART_Calendar", Type = typeof(System.Windows.Controls.Calendar))]
    public class FormulaEditor : Control, ICloneable
    {
        public static readonly DependencyProperty DefinitionProperty =
            DependencyProperty.Register("Definition", typeof (string), typeof (FormulaEditor));

        public static readonly DependencyProperty TestResultProperty =
            DependencyProperty.Register("TestResult", typeof (string), typeof (FormulaEditor));

        /// <summary>
        /// Set to true when a template is opened or when Escape leaves the template tree, and
        /// cleared only by ResetChangeIndicators.
        /// </summary>
        public static readonly DependencyProperty IsNewProperty = DependencyProperty.Register("IsNew", typeof (bool), typeof (FormulaEditor));

        /// <summary>
        /// Derived from _undoStackCounter in OnFormulaDefinitionChanged rather than from comparing
        /// text, so undoing every edit turns it back to false.
        /// </summary>
        public static readonly DependencyProperty IsEditedProperty =
            DependencyProperty.Register("IsEdited", typeof (bool), typeof (FormulaEditor));

        public static readonly DependencyProperty ShowTestResultProperty =
            DependencyProperty.Register("ShowTestResult", typeof (bool), typeof (FormulaEditor));

        /// <summary>
        /// Written by the class-level tree selection handler, and only for items whose DataContext
        /// is a GroupedFormula; CreateCommand opens whatever this holds.
        /// </summary>
        public static readonly DependencyProperty SelectedTemplateProperty =
            DependencyProperty.Register("SelectedTemplate", typeof (GroupedFormula), typeof (FormulaEditor));

        public static readonly DependencyProperty FormulaNameProperty =
            DependencyProperty.Register("FormulaName", typeof (string), typeof (FormulaEditor));

        /// <summary>
        /// Bubbles from the editor, and its args carry either FormulaName or an inline formula
        /// built from Definition; see OnSendToButtonClick.
        /// </summary>
        public static readonly RoutedEvent SendToRequestedEvent = EventManager.RegisterRoutedEvent("SendToRequested",
            RoutingStrategy.Bubble, typeof (SendToRequestedEventHandler), typeof (FormulaEditor));

        public event SendToRequestedEventHandler SendToRequested
        {
            add { AddHandler(SendToRequestedEvent, value); }
            remove { RemoveHandler(SendToRequestedEvent, value); }
        }


        public string Definition
        {
            get { return (string) GetValue(DefinitionProperty); }
            set { SetValue(DefinitionProperty, value); }
        }


        public string TestResult
        {
            get { return (string) GetValue(TestResultProperty); }
            set { SetValue(TestResultProperty, value); }
        }


        public bool IsNew
        {
            get { return (bool) GetValue(IsNewProperty); }
            set { SetValue(IsNewProperty, value); }
        }


        public bool IsEdited
        {
            get { return (bool) GetValue(IsEditedProperty); }
            set { SetValue(IsEditedProperty, value); }
        }


        public bool ShowTestResult
        {
            get { return (bool) GetValue(ShowTestResultProperty); }
            set { SetValue(ShowTestResultProperty, value); }
        }


        public GroupedFormula SelectedTemplate
        {
            get { return GetValue(SelectedTemplateProperty) as GroupedFormula; }
            set { SetValue(SelectedTemplateProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so a new editor starts on the template tree; OpenFormula and Escape
        /// set it to false, and while it is true text changes are not counted as edits.
        /// </summary>
        public static readonly DependencyProperty ShowTemplatesProperty = DependencyProperty.Register("ShowTemplates",
            typeof (bool), typeof (FormulaEditor), new PropertyMetadata(true));


        public bool ShowTemplates
        {
            get { return (bool) GetValue(ShowTemplatesProperty); }
            set { SetValue(ShowTemplatesProperty, value); }
        }

        /// <summary>
        /// The default is a star (proportional) height of 2 rather than a fixed pixel size.
        /// </summary>
        public static readonly DependencyProperty TestResultPanelHeightProperty = DependencyProperty.Register(
            "TestResultPanelHeight", typeof (GridLength), typeof (FormulaEditor), new PropertyMetadata(
                new GridLength(2, GridUnitType.Star)));

        public GridLength TestResultPanelHeight
        {
            get { return (GridLength) GetValue(TestResultPanelHeightProperty); }
            set { SetValue(TestResultPanelHeightProperty, value); }
        }


        public string FormulaName
        {
            get { return (string) GetValue(FormulaNameProperty); }
            set { SetValue(FormulaNameProperty, value); }
        }


        /// <summary>
        /// Resolved again on every read, and it may be null, which the test path reports as no
        /// connection.
        /// </summary>
        public UserDefinedSymbolsFacet Facet
        {
            get
            {
                return UdfFacetHelpers.GetUdfFacet(this);
             }
        }


        /// <summary>
        /// Class-level bindings and handlers apply to every FormulaEditor, so instances need no
        /// wiring of their own for the create command, tree selection or sidebar clicks.
        /// </summary>
        static FormulaEditor()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (FormulaEditor),
                new FrameworkPropertyMetadata(typeof (FormulaEditor)));

            // Despite the variable name, this binding handles CreateCommand by opening the
            // currently selected template.
            CommandBinding saveAs = new CommandBinding {Command = EditorCommands.CreateCommand};
            saveAs.Executed += OnCreateFormulaCommandExecuted;
            CommandManager.RegisterClassCommandBinding(typeof (FormulaEditor), saveAs);

            // TreeViewItem.SelectedEvent bubbles, so selections in any tree inside the control
            // reach this handler.
            EventManager.RegisterClassHandler(typeof (FormulaEditor), TreeViewItem.SelectedEvent,
                new RoutedEventHandler(OnTreeViewItemSelectionChanged));

            EventManager.RegisterClassHandler(typeof (FormulaEditor), FloatingSidebar.ItemClickedEvent,
                new FloatingSidebarItemClickedEventHandler(OnFunctionSelectedFromSideBar));
        }


        private TreeView _templatesTreeView;
        private TextBox _textEditor;
        private TextBox _testResult;

        private HierarchicalPopup _calendarPopup;
        private System.Windows.Controls.Calendar _calendar;
        private Button _sendToButton;

        /// <summary>
        /// Static, so the template last opened in any editor is the one reselected when another
        /// editor's tree finishes generating.
        /// </summary>
        private static GroupedFormula _lastUsedTemplate;
        /// <summary>
        /// These bounds set the whole date range requested when testing a date function call.
        /// </summary>
        private static readonly DateTime _minDate = new DateTime(1960, 1, 1);
        private static readonly DateTime _maxDate = new DateTime(2200, 1, 1);


        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _textEditor = GetTemplateChild("PART_TextEditor") as TextBox;
            if (_textEditor != null)
            {
                _textEditor.TextChanged += OnFormulaDefinitionChanged;
                // Puts the caret and scroll position at the end of any existing text.
                _textEditor.CaretIndex = _textEditor.Text.Length;
                _textEditor.ScrollToEnd();
                // The editor and the tree each take focus when they become visible, which makes
                // the switch between template and edit mode keyboard-ready.
                _textEditor.IsVisibleChanged += OnTextEditorVisibleChanged;
            }


            _testResult = GetTemplateChild("PART_TestResult") as TextBox;


            Button closeTest = GetTemplateChild("PART_CloseTestResult") as Button;
            if (closeTest != null)
            {
                closeTest.Click += OnCloseTestResult;
            }

            _templatesTreeView = GetTemplateChild("PART_TemplatesTreeView") as TreeView;
            if (_templatesTreeView != null)
            {
                _templatesTreeView.ItemsSource = MarketScriptEditorHelpers.ExampleGroups;
                _templatesTreeView.PreviewKeyDown += OnTemplateTreeViewKeyDown;
                _templatesTreeView.PreviewMouseDoubleClick += OnTemplateMouseDoubleClick;
                _templatesTreeView.IsVisibleChanged += OnTemplatesTreeViewVisibleChanged;

                // The tree's containers may not exist yet when the template is applied, so
                // selection is tried now and retried from the generator's StatusChanged event.
                if (ShowTemplates)
                {
                    var containerGenerator = _templatesTreeView.ItemContainerGenerator;
                    bool blankFormulaTemplateSelected = TrySelectBlankFormulaTemplate(containerGenerator);
                    if (!blankFormulaTemplateSelected && containerGenerator.Status != GeneratorStatus.ContainersGenerated)
                    {
                        // when the template cannot be initially selected because the
                        // items are not yet generated we need to wait until the generator
                        // is finished before trying again to select the template.
                        containerGenerator.StatusChanged += OnTemplateTreeContainerGeneratorStatusChanged;
                    }
                }
            }

            Button test = GetTemplateChild("PART_TestButton") as Button;
            if (test != null)
            {
                test.Click += OnTestFormula;
            }

            // Detaches the handler from the previous button before the part is fetched again, so
            // reapplying the template does not leave it wired to the old part.
            if (_sendToButton != null)
            {
                _sendToButton.Click -= OnSendToButtonClick;
            }
            _sendToButton = GetTemplateChild("PART_SendToButton") as Button;
            if (_sendToButton != null)
            {
                _sendToButton.Click += OnSendToButtonClick;
            }

            _calendarPopup = GetTemplateChild("PART_CalendarPopup") as HierarchicalPopup;
            _calendar = GetTemplateChild("PART_Calendar") as System.Windows.Controls.Calendar;
            _calendar.SelectedDatesChanged += OnSelectedDatesChanged;
        }


        private void OnTemplatesTreeViewVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_templatesTreeView.IsVisible)
            {
                _templatesTreeView.Focus();
            }
        }


        private void OnTextEditorVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_textEditor.IsVisible)
            {
                _textEditor.Focus();
            }
        }

        /// <summary>
        /// Parse result of the latest Test or Send click; it holds a date function call while the
        /// calendar is open, and later lets an older async test detect that it has been superseded.
        /// </summary>
        private DateFunctionCallParser.Result _lastParseResult;

        /// <summary>
        /// Picking a date closes the popup and runs the test that OnTestFormula postponed, but only
        /// if the last parse was a date function call.
        /// </summary>
        private void OnSelectedDatesChanged(object sender, SelectionChangedEventArgs args)
        {
            _calendarPopup.IsOpen = false;
            if (_lastParseResult?.IsDateFunctionCall == true)
            {
                TestFormula(Facet, _lastParseResult);
            }
        }


        /// <summary>
        /// Parses first, so _lastParseResult is updated even when there is no connection; a date
        /// function call waits for a calendar date, and anything else is tested at once.
        /// </summary>
        private void OnTestFormula(object sender, RoutedEventArgs args)
        {
            var facet = Facet;
            _lastParseResult = DateFunctionCallParser.Parse(Definition);
            if (facet == null)
            {
                // Replaces the whole report with the error; ShowTestResult is left as it is here.
                TestResult = "Error: No connection\n--\n";
                _testResult.ScrollToEnd();
                return;
            }

            if (_lastParseResult.IsDateFunctionCall)
            {
                _calendarPopup.IsOpen = true;
            }
            else
            {
                TestFormula(Facet, _lastParseResult);
            }
        }

        /// <summary>
        /// async void running on the UI thread: the formula header is shown at once, data loads are
        /// awaited, and TestResult is written again only when the run finishes.
        /// </summary>
        private async void TestFormula(UserDefinedSymbolsFacet facet, DateFunctionCallParser.Result parseResult)
        {
            var testOutput = new StringBuilder();
            testOutput.AppendLine("Formula:");
            testOutput.AppendLine(parseResult.Formula);
            testOutput.AppendLine();
            TestResult = testOutput.ToString();

            ShowTestResult = true;

            LivePriceFormat format = null;
            List<DailyBar> bars = null;

            // Local function sharing testOutput, format and bars with the caller; it asks for
            // price formatting only when the facet exposes PriceFormatFacet, awaits the returned
            // format object, then loads bars through the given request delegate.
            async Task LoadFormulaSpecificDataAsync(string formula, Func<string, Task<List<DailyBar>>> request)
            {
                var priceformatFacet = facet.AsFacet<PriceFormatFacet>();
                if (priceformatFacet != null)
                {
                    testOutput.AppendLine("Requesting price formatting information...");
                    format = facet.AsFacet<PriceFormatFacet>().GetFormat(formula);
                    await format;
                }
                else
                {
                    format = null;
                }

                testOutput.AppendLine("Requesting daily data...");
                bars = await request(formula);
            }

            try
            {
                if (parseResult.IsDateFunctionCall)
                {
                    // Builds the inline call from the calendar's date, or today if none is
                    // selected, and requests bars over the full _minDate to _maxDate range.
                    await LoadFormulaSpecificDataAsync(
                        parseResult.BuildDateFunctionCallInlineFormula(_calendar.SelectedDate ?? DateTime.Today),
                        udf => facet.GetDailyData(udf, _minDate, _maxDate));
                }
                else
                {
                    // A parsed formula text F is sent as "=F" with a request for 150 daily bars.
                    await LoadFormulaSpecificDataAsync("=" + parseResult.Formula,
                        udf => facet.GetDailyData(udf, 150));
                }
                // If Test or Send parsed again while this run was awaiting, _lastParseResult is a
                // newer object; this run then stops without touching TestResult, while finally
                // still disposes its format.
                if (parseResult != _lastParseResult) return;

                testOutput.AppendLine();
                if (bars == null)
                {
                    testOutput.AppendLine("No data was loaded.");
                }
                else
                {
                    // One line per bar, with the date right-aligned in 12 columns and the close in
                    // 10.
                    foreach (var bar in bars)
                    {
                        string date = bar.TradeDate?.ToString("d") ?? "<no date>";
                        // Fallback chain: the price format's text, else the close with four
                        // decimals (1.5 becomes "1.5000"), else "<null>" when Close has no value.
                        string close = format?.FormatEx(bar.Close) ?? bar.Close?.ToString("0.0000") ?? "<null>";
                        testOutput.AppendLine(string.Format("{0,12} {1,10}", date, close));
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are added to the log rather than rethrown, so the report keeps everything
                // printed before the failure.
                testOutput.AppendLine($"Error: {e.Message}");
            }
            finally
            {
                // The format object is disposed on success, on error and on the early stale
                // return.
                format?.Dispose();
            }

            testOutput.AppendLine("--");
            TestResult = testOutput.ToString();

            _testResult.ScrollToEnd();
        }

        private void OnCloseTestResult(object sender, RoutedEventArgs e)
        {
            ShowTestResult = false;
        }


        /// <summary>
        /// Net number of undoable text edits since the last reset: Create and Redo add one, Undo
        /// subtracts one, Clear resets it. For example, two edits and one undo leave 1 (edited),
        /// and a second undo leaves 0 (not edited).
        /// </summary>
        private int _undoStackCounter;
        private void OnFormulaDefinitionChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes are ignored while the template tree is shown.
            if (ShowTemplates) return;
            switch (e.UndoAction)
            {
                case UndoAction.Clear:
                    _undoStackCounter = 0;
                    break;
                case UndoAction.Undo:
                    _undoStackCounter--;
                    break;
                case UndoAction.Redo:
                case UndoAction.Create:
                    _undoStackCounter++;
                    break;
            }
            IsEdited = _undoStackCounter != 0;
        }

        /// <summary>
        /// Remembers the template for every editor, then loads its leaf, which must be a
        /// UserDefinedFormulaInfo or the cast throws, and marks the formula as new.
        /// </summary>
        private void OpenTemplate(GroupedFormula template)
        {
            _lastUsedTemplate = template;
            OpenFormula((UserDefinedFormulaInfo)template.Formula.Leaf);
            IsNew = true;
        }

        public void OpenFormula(UserDefinedFormulaInfo formula)
        {
            OpenFormula(formula?.Definition ?? string.Empty);
        }

        /// <summary>
        /// A null definition becomes empty; the caret is moved only once the text box is loaded,
        /// since OnApplyTemplate moves it otherwise.
        /// </summary>
        public void OpenFormula(string formulaDefinition)
        {
            Definition = formulaDefinition ?? string.Empty;
            ShowTemplates = false;

            if (_textEditor?.IsLoaded == true)
            {
                _textEditor.CaretIndex = _textEditor.Text.Length;
                _textEditor.ScrollToEnd();
            }
        }


        /// <summary>
        /// Clears both flags and the undo counter, so later edits are counted from zero.
        /// </summary>
        public void ResetChangeIndicators()
        {
            IsNew = false;
            IsEdited = false;
            _undoStackCounter = 0;
        }

        private static void OnCreateFormulaCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var editor = sender as FormulaEditor;
            if (editor?.SelectedTemplate == null) return;
            editor.OpenTemplate(editor.SelectedTemplate);
        }

        /// <summary>
        /// Walks from the original source to the enclosing TreeViewItem; selecting a group item
        /// whose DataContext is not a GroupedFormula leaves SelectedTemplate unchanged.
        /// </summary>
        private static void OnTreeViewItemSelectionChanged(object sender, RoutedEventArgs e)
        {
            var editor = sender as FormulaEditor;
            if (editor == null) return;

            TreeViewItem treeItem = e.OriginalSourceOrVisualParent<TreeViewItem>(editor);
            if (treeItem != null)
            {
                var template = treeItem.DataContext as GroupedFormula;
                if (template != null)
                {
                    editor.SelectedTemplate = template;
                }
            }
        }

        /// <summary>
        /// Inserts the first valid function name with empty parentheses in place of the selection,
        /// with the caret between them. For example, "AVG" makes the selection "AVG()" starting at
        /// the old caret, and adding 4 puts the caret right after "AVG(".
        /// </summary>
        protected virtual void OnFunctionSelectedFromSideBar(FloatingSidebarItemClickedEventArgs e)
        {
            FunctionCompletion completion = e.DataItem as FunctionCompletion ?? e.DataContext as FunctionCompletion;
            if (completion != null)
            {
                e.Handled = true;
                string name = completion.ValidNames.FirstOrDefault();
                if (!string.IsNullOrEmpty(name))
                {
                    _textEditor.SelectedText = name + "()";
                    _textEditor.CaretIndex += (name.Length + 1);
                    _textEditor.SelectionLength = 0;
                }
            }
        }

        /// <summary>
        /// Static class handler that forwards to the virtual overload, so derived editors can
        /// change the insert behaviour.
        /// </summary>
        private static void OnFunctionSelectedFromSideBar(object sender, FloatingSidebarItemClickedEventArgs e)
        {
            var editor = sender as FormulaEditor;
            editor?.OnFunctionSelectedFromSideBar(e);
        }

        /// <summary>
        /// Selects the last entry of ExampleGroups; it returns true only when its container already
        /// exists and takes focus.
        /// </summary>
        private bool TrySelectBlankFormulaTemplate(ItemContainerGenerator generator)
        {
            if (ShowTemplates)
            {
                var template = MarketScriptEditorHelpers.ExampleGroups.Last();
                var treeItem = generator.ContainerFromItem(template) as TreeViewItem;
                if (treeItem != null)
                {
                    treeItem.IsSelected = true;
                    return treeItem.Focus();
                }
            }
            return false;
        }


        /// <summary>
        /// Unsubscribes once generation ends either way. On success it reselects the template last
        /// opened in any editor by a deep search of the tree, or falls back to the last example
        /// group.
        /// </summary>
        private void OnTemplateTreeContainerGeneratorStatusChanged(object sender, EventArgs e)
        {
            if (ShowTemplates)
            {
                var generator = sender as ItemContainerGenerator;
                var status = generator.Status;
                if (status == GeneratorStatus.ContainersGenerated || status == GeneratorStatus.Error)
                {
                    generator.StatusChanged -= OnTemplateTreeContainerGeneratorStatusChanged;
                    if (status == GeneratorStatus.ContainersGenerated)
                    {
                        if (_lastUsedTemplate != null)
                        {
                            // it is not sufficient to find the TreeViewItem
                            // via the _templateTreeView.ItemContainerGenerator because
                            // the item was just generated when we enter this method.
                            TreeViewItem treeViewItem = _templatesTreeView.GetTreeViewItem(_lastUsedTemplate, true);
                            if (treeViewItem != null)
                            {
                                treeViewItem.IsSelected = true;
                                treeViewItem.Focus();
                            }
                        }
                        else
                        {
                            TrySelectBlankFormulaTemplate(generator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only double-clicks on template items open a template and mark the event handled.
        /// </summary>
        private void OnTemplateMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = e.OriginalSourceOrVisualParent<TreeViewItem>(sender);
            if (treeViewItem != null)
            {
                var template = treeViewItem.DataContext as GroupedFormula;
                if (template != null)
                {
                    OpenTemplate(template);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Escape leaves template mode without changing Definition and flags the formula as new;
        /// Return opens a template item or toggles a group item's expansion.
        /// </summary>
        private void OnTemplateTreeViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ShowTemplates = false;
                IsNew = true;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                TreeViewItem treeViewItem = e.OriginalSourceOrVisualParent<TreeViewItem>(sender);
                if (treeViewItem != null)
                {
                    var template = treeViewItem.DataContext as GroupedFormula;
                    if (template != null)
                    {
                        OpenTemplate(template);
                    }
                    else
                    {
                        treeViewItem.IsExpanded = !treeViewItem.IsExpanded;
                    }
                    e.Handled = true;
                }
            }
        }


        /// <summary>
        /// Copies only the listed dependency properties; FormulaName, SelectedTemplate and the undo
        /// counter are not copied.
        /// </summary>
        public object Clone()
        {
            var editor = new FormulaEditor();
            editor.Definition = this.Definition;

            editor.IsNew = this.IsNew;
            editor.IsEdited = this.IsEdited;
            editor.ShowTemplates = this.ShowTemplates;

            editor.ShowTestResult = this.ShowTestResult;
            editor.TestResultPanelHeight = this.TestResultPanelHeight;
            editor.TestResult = this.TestResult;

            return editor;
        }


        /// <summary>
        /// Acts only in edit mode with a non-blank definition. A set FormulaName is sent by name;
        /// otherwise the formula is sent inline, with a date function call bound to the current
        /// time rather than a calendar date.
        /// </summary>
        private void OnSendToButtonClick(object sender, RoutedEventArgs e)
        {
            if (!ShowTemplates && !string.IsNullOrWhiteSpace(Definition))
            {
                if (FormulaName.IsNonEmpty())
                {
                    var args = new SendToRequestedEventArgs(SendToRequestedEvent, this, FormulaName);
                    RaiseEvent(args);
                }
                else
                {
                    // Replacing _lastParseResult here also makes any test still loading treat
                    // itself as stale and drop its output.
                    _lastParseResult = DateFunctionCallParser.Parse(Definition);
                    if (_lastParseResult != null)
                    {
                        var formula = _lastParseResult.IsDateFunctionCall ?
                            _lastParseResult.BuildDateFunctionCallInlineFormula(DateTime.Now) :
                            "=" + _lastParseResult.Formula;
                        var args = new SendToRequestedEventArgs(SendToRequestedEvent, this, formula);
                        RaiseEvent(args);
                    }
                }
            }
        }
    }


    /// <summary>
    /// FormulaDefinition holds either a formula name or inline formula text, depending on which
    /// branch of OnSendToButtonClick raised the event.
    /// </summary>
    public class SendToRequestedEventArgs : RoutedEventArgs
    {
        public SendToRequestedEventArgs(RoutedEvent routedEvent, object source, string formulaDefinition)
            : base(routedEvent, source)
        {
            FormulaDefinition = formulaDefinition;
        }

        public string FormulaDefinition { get; }
    }


    /// <summary>
    /// Of these commands, only CreateCommand is bound within FormulaEditor; the rest are plain
    /// routed commands left for other elements to bind.
    /// </summary>
    public static class EditorCommands
    {
        public static readonly RoutedCommand SaveCommand = new RoutedCommand("Save", typeof (EditorCommands));
        public static readonly RoutedCommand SaveAsCommand = new RoutedCommand("Save as", typeof (EditorCommands));
        public static readonly RoutedCommand ValidateCommand = new RoutedCommand("Validate", typeof (EditorCommands));
        public static readonly RoutedCommand TestCommand = new RoutedCommand("Test", typeof (EditorCommands));
        public static readonly RoutedCommand CreateCommand = new RoutedCommand("Create", typeof (EditorCommands));
    }
}
