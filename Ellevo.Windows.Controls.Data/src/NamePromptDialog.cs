using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data;

/// <summary>
/// Represents a state in which the dialog can be. Each state can have different look based
/// on this parameter. Typically, there is a set of visual elements unique/specific for each mode.
/// </summary>
public enum NamePromptMode {
    SymbolNameChooser,
    SimpleNameChooser,
}

/// <summary>
/// Provides an appropriately styled dialog window for choosing new or existing data from various
/// names-related sources. This is, for instance, used when compiling a new query and is similar
/// to Google's "Search with Google" functionality.
/// </summary>
public partial class NamePromptDialog {
    public static readonly DependencyProperty MessageProperty;
    public static readonly DependencyProperty ResultProperty;

    static NamePromptDialog() {
        default(PropertyHelper<NamePromptDialog>)
            .Register<string>(ref MessageProperty, nameof(Message))
            .Register<string>(ref ResultProperty, nameof(Result),
                              new FrameworkPropertyMetadata());
    }

    public NamePromptDialog(string title, string message, string? initialText = null,
                            NamePromptMode mode = NamePromptMode.SymbolNameChooser) {
        DataContext = this;

        InitializeComponent();
        Title = title; Message = message;

        Loaded += OnLoaded;

        Mode = mode; SetMode(mode);

        // We expect the symbol name to come with leading '@'. However, this does not work properly
        // for execution, so we strip it down. Anyway, for all intents and purposes, the NamePromptDialog
        // works without @.
        if (initialText != null) {
            if (initialText.StartsWith("@")) {
                initialText = initialText.Substring("@".Length);
            }

            if (mode == NamePromptMode.SymbolNameChooser) {
                initialText = initialText!.ToUpper();
            }

            _symbolText.Text = initialText;
            _symbolText.SelectAll();
        }
    }

    public string? Message {
        get => (string?) GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public NamePromptMode Mode { get; }

    public string? Result => (string?) GetValue(ResultProperty);

    private void SetMode(NamePromptMode mode) {
        _atSymbolText.Visibility = BooleanVisibilityConverter.FromBool(mode == NamePromptMode.SymbolNameChooser);

        if (mode == NamePromptMode.SimpleNameChooser) {
            _symbolText.CharacterCasing = CharacterCasing.Normal;
            _symbolText.SetBinding(TextBox.TextProperty, new Binding {
                Path = new(ResultProperty),
                Source = this,
                Mode = BindingMode.OneWayToSource,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
        }
        else if (mode == NamePromptMode.SymbolNameChooser) {
            _symbolText.CharacterCasing = CharacterCasing.Upper;
            _symbolText.SetBinding(TextBox.TextProperty, new Binding {
                Path = new(ResultProperty),
                Source = this,
                Mode = BindingMode.OneWayToSource,
                Converter = SymbolNameConverter.Default,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
        }
        else {
            throw new NotImplementedException("Unknown NamePromptMode value.");
        }
    }

    /// <summary>
    /// Responds to <see cref="FrameworkElement.Loaded"/> event. This method ensures that the
    /// <see cref="_symbolText"/> has focus and therefore, the text can be edited immediately
    /// without the dialog steal the focus.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e) {
        Loaded -= OnLoaded;

        Dispatcher.BeginInvoke(() => _symbolText.Focus());
    }

    private void OnOKClick(object sender, RoutedEventArgs e) {
        DialogResult = true;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }
}
