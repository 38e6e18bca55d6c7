/*
 * A modal WPF dialog that lets the user choose a folder and save a user-defined formula there. The
 * static CreateFormula methods build the dialog, show it with ShowDialog and return a SavedFormula
 * only when it closes with a true result. When the template is applied, the dialog wires up its
 * parts and asks the folder browser for a unique symbol. The save handler copies the chosen
 * folder's visibility and id onto the formula and adds it through the browser. Every close path
 * goes through TryCloseWithDialogResult.
 */
using System.Windows.Input;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Windows.Native;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ellevo.Windows.Controls.Data
{
    public class SaveFormulaDialog : WindowEx
    {
        public static readonly DependencyProperty FormulaProperty = DependencyProperty.Register(
            "Formula", typeof(UserDefinedFormulaLeaf), typeof(SaveFormulaDialog));

        private FormulaBrowser                _folderBrowser;
        private ButtonBase                    _saveButton;
        private ButtonBase                    _cancelButton;

        static SaveFormulaDialog()
        {
            // Points the default style key at this type so the theme's style and template for
            // SaveFormulaDialog are applied.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SaveFormulaDialog), new FrameworkPropertyMetadata(typeof(SaveFormulaDialog)));
            WidthProperty.OverrideMetadata (typeof(SaveFormulaDialog), new FrameworkPropertyMetadata(500.0));
            HeightProperty.OverrideMetadata(typeof(SaveFormulaDialog), new FrameworkPropertyMetadata(500.0));
        }

        public SaveFormulaDialog(MarketConnection connection)
        {
            var udfFacet = connection.AsFacetSafe<UserDefinedSymbolsFacet>();
            this.SetUdfFacet(udfFacet);

            // Routes the Close command to the cancel path, so closing the window this way yields a
            // false result.
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, OnCloseCommandExecuted));
        }

        /// <summary>
        /// Template parts are looked up again each time a template is applied. Old Click handlers
        /// are detached first, so a reapplied template does not leave duplicate handlers.
        /// </summary>
        public override async void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (_saveButton != null)
                _saveButton.Click -= OnSaveClick;
            _saveButton = GetTemplateChild("PART_SaveButton") as ButtonBase;
            if (_saveButton != null)
                _saveButton.Click += OnSaveClick;

            if (_cancelButton != null)
                _cancelButton.Click -= OnCancelButtonClick;
            _cancelButton = GetTemplateChild("PART_CancelButton") as ButtonBase;
            if (_cancelButton != null)
                _cancelButton.Click += OnCancelButtonClick;

            if (GetTemplateChild("PART_CaptionBar") is FrameworkElement captionBar)
                AddNCHitTestHandler(captionBar, NCHitTestCaption);

            var formulaSymbol = GetTemplateChild("PART_FormulaSymbol") as TextBox;

            _folderBrowser = GetTemplateChild("PART_FolderBrowser") as FormulaBrowser;
            if (_folderBrowser != null)
            {
                // A formula with no visibility is treated as Local when searching for a unique
                // name.
                var visibility = Formula.Visibility ?? UserDefinedFormulaVisibility.Local;
                try
                {
                    // On cancellation or a synchronization error the symbol is left as it was; the
                    // error case is only traced.
                    Formula.Symbol = await _folderBrowser.FindUniqueFormulaName(Formula.Symbol, visibility);
                }
                catch (OperationCanceledException)
                {
                }
                catch (SynchronizationStatusErrorException ex)
                {
                    TraceExt.TraceError($"{nameof(SaveFormulaDialog)}(OnApplyTemplate)", ex.Message, () => ex.ToString());
                }
            }

            // Runs after the awaited name lookup. Selecting all of the suggested symbol lets
            // typing replace it. Focus is set only once the window's source exists.
            formulaSymbol?.SelectAll();
            if (IsSourceInitialized)
                formulaSymbol?.Focus();
        }

        public UserDefinedFormulaLeaf Formula
        {
            get { return GetValue(FormulaProperty) as UserDefinedFormulaLeaf; }
            set { SetValue(FormulaProperty, value); }
        }

        public UserDefinedFormulaSymbolTreeBranch Folder
        {
            // Returns null until the template supplies a folder browser. The setter is ignored in
            // that case.
            get { return _folderBrowser?.CurrentBranch; }
            set { _folderBrowser?.TrySelectTreeBranch(value); }
        }

        private void NCHitTestCaption(object sender, HitTestEventArgs e)
        {
            // Marks the caption bar as the window caption, so it drags the window, unless an
            // earlier handler already claimed the hit test.
            if (!e.Handled)
            {
                e.HitTestResult = HitTestValue.Caption;
                e.Handled       = true;
            }
        }

        public struct SavedFormula
        {
            public UserDefinedFormulaSymbolTreeLeaf Formula { get; }
            public UserDefinedFormulaSymbolTreeBranch Folder { get; }

            public SavedFormula(UserDefinedFormulaSymbolTreeLeaf formula, UserDefinedFormulaSymbolTreeBranch folder)
            {
                Formula = formula;
                Folder = folder;
            }
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // The chosen folder decides where the formula goes and its visibility. With no folder,
            // it is saved as Local at the root with no parent.
            var parentFolder = Folder;
            var formulaToSave = Formula;
            if (parentFolder != null)
            {
                formulaToSave.Visibility = parentFolder.Visibility;
                formulaToSave.ParentId = parentFolder.Id;
            }
            else
            {
                formulaToSave.Visibility = UserDefinedFormulaVisibility.Local;
                formulaToSave.ParentId = null;
            }

            // If AddFormula returns null, the dialog stays open so the user can try again.
            if (await _folderBrowser.AddFormula(formulaToSave, parentFolder) is { } savedFormula)
            {
                // Replaces Formula with a leaf built from the saved result, so CreateFormula
                // returns the stored version.
                Formula = new UserDefinedFormulaLeaf(savedFormula);
                TryCloseWithDialogResult(true);
            }
        }

        private void CancelSave() => TryCloseWithDialogResult(false);

        /// <summary>
        /// Setting DialogResult throws InvalidOperationException when the window was not shown with
        /// ShowDialog. The finally block closes the window in every case.
        /// </summary>
        private void TryCloseWithDialogResult(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // for use within dedicated dialog window
            }
            finally
            {
                Close();
            }
        }

        private void OnCancelButtonClick(object sender, RoutedEventArgs e) => CancelSave();

        private void OnCloseCommandExecuted(object sender, ExecutedRoutedEventArgs e) => CancelSave();

        public static SavedFormula? CreateFormula(string definition, Window ownerWindow, MarketConnection connection,
            Func<Point> customPositionFunc = null)
        {
            var formula = new UserDefinedFormulaLeaf
            {
                Definition = definition,
                SyntaxVersion = 2,
                Symbol = "@FORMULA",
                ParentId = null,
                Description = string.Empty,
                Visibility = UserDefinedFormulaVisibility.Local,
                Namespace = string.Empty
            };
            return CreateFormula(formula, ownerWindow, connection, customPositionFunc);
        }

        public static SavedFormula? CreateFormula(UserDefinedFormulaLeaf formula, Window ownerWindow, MarketConnection connection,
            Func<Point> customPositionFunc = null)
        {
            // With no connection, no dialog is shown and null is returned.
            if (connection == null)
                return null;

            var saveFormulaDialog = new SaveFormulaDialog(connection)
            {
                Owner = ownerWindow,
                Formula = formula
            };

            // A custom position switches startup to Manual and places the window in physical
            // units. Otherwise the window is centred on its owner.
            if (customPositionFunc != null)
            {
                saveFormulaDialog.WindowStartupLocation = WindowStartupLocation.Manual;
                var position = customPositionFunc.Invoke();
                saveFormulaDialog.SetPositionInPhysicalUnits(position);
            }
            else
            {
                saveFormulaDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // ShowDialog blocks until the dialog closes. Only a true result produces a
            // SavedFormula; false or null gives null.
            var dialogResult = saveFormulaDialog.ShowDialog();
            return dialogResult == true
                ? new SavedFormula(saveFormulaDialog.Formula, saveFormulaDialog.Folder)
                : (SavedFormula?) null;
        }
    }
}
