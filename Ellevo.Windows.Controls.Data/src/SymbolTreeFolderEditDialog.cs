/*
 * A WPF dialog for editing a folder's name and description. OnApplyTemplate looks up the templated
 * OK button and name text box. On the first load, focus moves to the text box, or to some
 * focusable child if there is no text box, and the text box's contents are selected. Clicking OK
 * closes the dialog with DialogResult true, but only when FolderName is not empty.
 */
using Ellevo.Presentation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Ellevo.Windows.Controls.Data
{
    [TemplatePart(Name = OkButtonPartName, Type = typeof(ButtonBase))]
    public class SymbolTreeFolderEditDialog : WindowEx
    {
        public const string OkButtonPartName = "PART_OkButton";
        public const string FolderNameTextBoxPartName = "PART_FolderNameTextBox";


        public static readonly DependencyProperty FolderNameProperty;
        public static readonly DependencyProperty FolderDescriptionProperty;

        private ButtonBase _okButton;
        private TextBoxBase _folderNameTextBox;

        public string FolderName
        {
            get { return GetValue(FolderNameProperty) as string; }
            set { SetValue(FolderNameProperty, value); }
        }

        public string FolderDescription
        {
            get { return GetValue(FolderDescriptionProperty) as string; }
            set { SetValue(FolderDescriptionProperty, value); }
        }

        private ButtonBase OkButton
        {
            get { return _okButton; }
            set
            {
                // Assigning the same button again must not attach the Click handler a second time.
                if (value == _okButton)
                    return;

                // Detaching from the old button means a re-applied template leaves no handler on a
                // button that is no longer used.
                if (_okButton != null)
                    _okButton.Click -= OnOkButtonClick;
                _okButton = value;
                if (_okButton != null)
                    _okButton.Click += OnOkButtonClick;
            }
        }

        static SymbolTreeFolderEditDialog()
        {
            // Makes the dialog pick up the style keyed to its own type instead of the base
            // window's.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolTreeFolderEditDialog), new FrameworkPropertyMetadata(typeof(SymbolTreeFolderEditDialog)));

            // Turns off maximize and minimize and hides the caption icon for this dialog type
            // only.
            DisableMaximizeProperty.OverrideMetadata(typeof(SymbolTreeFolderEditDialog), new FrameworkPropertyMetadata(true));
            DisableMinimizeProperty.OverrideMetadata(typeof(SymbolTreeFolderEditDialog), new FrameworkPropertyMetadata(true));
            HideCaptionIconProperty.OverrideMetadata(typeof(SymbolTreeFolderEditDialog), new FrameworkPropertyMetadata(true));

            FolderNameProperty = 
                DependencyProperty.Register(nameof(FolderName), 
                    typeof(string), 
                    typeof(SymbolTreeFolderEditDialog), 
                    new FrameworkPropertyMetadata(null));

            FolderDescriptionProperty = 
                DependencyProperty.Register(nameof(FolderDescription), 
                    typeof(string), 
                    typeof(SymbolTreeFolderEditDialog), 
                    new FrameworkPropertyMetadata(null));
        }

        /// <summary>
        /// Called when a new template is applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Using the property setter rather than the field keeps the Click subscription on the
            // current button.
            OkButton = GetTemplateChild(OkButtonPartName) as ButtonBase;
            // If the template has no text box part, this is null and OnLoaded falls back to
            // another child.
            _folderNameTextBox = GetTemplateChild(FolderNameTextBoxPartName) as TextBoxBase;
        }

        protected override void OnLoaded(bool firstLoad)
        {
            if (firstLoad)
            {
                var focusElement = _folderNameTextBox as IInputElement ?? this.FindFocusableChild();
                if (focusElement != null)
                {
                    // Focus is queued on the dispatcher so it runs after the current load work,
                    // not inside it.
                    Dispatcher.BeginInvoke(new Action(
                        () =>
                        {
                            if (focusElement.Focus())
                            {
                                // Text is selected only if the text box actually took focus, so
                                // typing replaces the old name.
                                if (focusElement == _folderNameTextBox)
                                    _folderNameTextBox.SelectAll();
                            }

                        }));
                }
            }
        }

        void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            var folderName = this.FolderName;
            // An empty or null name leaves the dialog open with no message. A name made only of
            // spaces is still accepted.
            if (!string.IsNullOrEmpty(folderName))
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
