using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Extends <see cref="AnimatedProgress"/> to use a <see cref="WithSynchronizationStatus"/> as the source for
  /// what information to display to the user.
  /// </summary>
  [TemplatePart(Name="PART_DismissButton", Type=typeof(ButtonBase))]
  public class SyncStatusAnimatedProgress
    : AnimatedProgress, WithSynchronizationStatus
  {
    /// <summary>
    /// Dependency property for <see cref="AllowErrorMessage"/>.
    /// </summary>
    public static readonly DependencyProperty AllowErrorMessageProperty =
      DependencyProperty.Register(
        "AllowErrorMessage",
        typeof(bool),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(BooleanBoxes.TrueBox, FrameworkPropertyMetadataOptions.AffectsArrange, OnAllowErrorMessagePropertyChanged));


    /// <summary>
    /// Dependency property for <see cref="SyncStatusProvider"/>.
    /// </summary>
    public static readonly DependencyProperty SyncStatusProviderProperty =
      DependencyProperty.Register(
        "SyncStatusProvider",
        typeof(WithSynchronizationStatus),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(null, OnSyncStatusProviderPropertyChanged));


    /// <summary>
    /// Dependency property for <see cref="IsErrorMessageDismissable"/>.
    /// </summary>
    public static readonly DependencyProperty IsErrorMessageDismissableProperty =
      DependencyProperty.Register(
        "IsErrorMessageDismissable",
        typeof(bool),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(BooleanBoxes.TrueBox));


    private static readonly DependencyPropertyKey StatusPropertyKey =
      DependencyProperty.RegisterReadOnly(
        "Status",
        typeof(SynchronizationStatus),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(SynchronizationStatusBoxes.Stable, StatusPropertyChangedCallback));


    /// <summary>
    /// Dependency property for <see cref="Status"/>.
    /// </summary>
    public static readonly DependencyProperty StatusProperty = StatusPropertyKey.DependencyProperty;


    private static readonly DependencyPropertyKey ErrorMessagePropertyKey =
      DependencyProperty.RegisterReadOnly(
        "ErrorMessage",
        typeof(string),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(null, ErrorMessagePropertyChangedCallback));


    /// <summary>
    /// Dependency property for <see cref="ErrorMessage"/>.
    /// </summary>
    public static readonly DependencyProperty ErrorMessageProperty = ErrorMessagePropertyKey.DependencyProperty;


    private static readonly DependencyPropertyKey ErrorMessageDismissedPropertyKey =
      DependencyProperty.RegisterReadOnly(
        "ErrorMessageDismissed",
        typeof(bool),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(BooleanBoxes.FalseBox, ErrorMessageDismissedPropertyChangedCallback));


    /// <summary>
    /// Dependency property for <see cref="ErrorMessageDismissed"/>.
    /// </summary>
    public static readonly DependencyProperty ErrorMessageDismissedProperty = ErrorMessageDismissedPropertyKey.DependencyProperty;


    private static readonly DependencyPropertyKey __isErrorMessageVisiblePropertyKey =
      DependencyProperty.RegisterReadOnly(
        "IsErrorMessageVisible",
        typeof(bool),
        typeof(SyncStatusAnimatedProgress),
        new FrameworkPropertyMetadata(BooleanBoxes.FalseBox)
        {
          CoerceValueCallback = OnCoerceIsErrorMessageVisibleCallback
        });


    /// <summary>
    /// Dependency property for <see cref="IsErrorMessageVisible"/>.
    /// </summary>
    public static readonly DependencyProperty IsErrorMessageVisibleProperty = __isErrorMessageVisiblePropertyKey.DependencyProperty;


    /// <summary>
    /// Setup defaults.
    /// </summary>
    static SyncStatusAnimatedProgress()
    {
      var controlType = typeof(SyncStatusAnimatedProgress);
      DefaultStyleKeyProperty.OverrideMetadata(controlType, new FrameworkPropertyMetadata(controlType));
    }

    /// <summary>
    /// Get/set if an error message is allowed to be displayed to the user.
    /// </summary>
    public bool AllowErrorMessage
    {
      get => (bool)GetValue(AllowErrorMessageProperty);
      set => SetValue(AllowErrorMessageProperty, value);
    }

    /// <summary>
    /// Get/set if this control allows an error message display to be dismissed by the user
    /// when a call to <see cref="ErrorMessageDismissed"/> is made at run-time.
    /// </summary>
    public bool IsErrorMessageDismissable
    {
      get => (bool)GetValue(IsErrorMessageDismissableProperty);
      set => SetValue(IsErrorMessageDismissableProperty, value.Box());
    }

    /// <summary>
    /// Get/set the object responsible for maintaining synchronization status.
    /// </summary>
    public WithSynchronizationStatus SyncStatusProvider
    {
      get => GetValue(SyncStatusProviderProperty) as WithSynchronizationStatus;
      set => SetValue(SyncStatusProviderProperty, value);
    }

    /// <summary>
    /// Get/set the current synchronization status.
    /// </summary>
    public SynchronizationStatus Status
    {
      get => (SynchronizationStatus)GetValue(StatusProperty);
      private set => SetValue(StatusPropertyKey, value.Box());
    }

    /// <summary>
    /// Get/set the error message associated with a <see cref="SynchronizationStatus.Error"/> condition.
    /// </summary>
    /// <remarks>Default = null.</remarks>
    public string ErrorMessage
    {
      get => (string)GetValue(ErrorMessageProperty);
      private set => SetValue(ErrorMessagePropertyKey, value);
    }

    /// <summary>
    /// Get/set if <see cref="ErrorMessage"/> has been - or is marked as - no longer relevant.
    /// </summary>
    /// <remarks>Default = false.</remarks>
    public bool ErrorMessageDismissed
    {
      get => (bool)GetValue(ErrorMessageDismissedProperty);
      private set => SetValue(ErrorMessageDismissedPropertyKey, value.Box());
    }

    /// <summary>
    /// Get/set if the <see cref="ErrorMessage"/> is currently visible to the user.
    /// </summary>
    public bool IsErrorMessageVisible
    {
      get => (bool)GetValue(IsErrorMessageVisibleProperty);
      private set => SetValue(__isErrorMessageVisiblePropertyKey, value.Box());
    }

    /// <summary>
    /// The template part associated with the child visual that represents the 'dismiss'
    /// button.
    /// </summary>
    private ButtonBase DismissButton
    {
      get => _dismissButton;
      set
      {
        if (!ReferenceEquals(value, _dismissButton))
        {
          if (null != _dismissButton)
          {
            _dismissButton.Click -= OnDismissButtonClick;
          }
          _dismissButton = value;
          if (null != _dismissButton)
          {
            _dismissButton.Click += OnDismissButtonClick;
          }
        }
      }
    }


    /// <inheritdoc/>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      DismissButton = (ButtonBase)GetTemplateChild("PART_DismissButton");
    }

    #region Event Handlers
    /// <summary>
    /// Handle button click
    /// </summary>
    private void OnDismissButtonClick(object sender, RoutedEventArgs e)
    {
      if (ReferenceEquals(sender, _dismissButton))
      {
        e.Handled = true;
        if (IsErrorMessageDismissable)
        {
          ErrorMessageDismissed = true;
        }
      }
    }


    /// <summary>
    /// Sync status provider property change event response
    /// </summary>
    private void OnSyncStatusPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender is WithSynchronizationStatus withSyncStatus)
      {
        if (ReferenceEquals(withSyncStatus, SyncStatusProvider))
        {
          if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.StatusPropertyArgs, e))
          {
            Status = withSyncStatus.Status;
          }
          if (NotifyPropertyChangedHelpers.MatchesWith(WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs, e))
          {
            ErrorMessage = withSyncStatus.ErrorMessage;
          }
        }
        else
        {
          withSyncStatus.PropertyChanged -= OnSyncStatusPropertyChanged;
        }
      }
      else
      {
        if (sender is INotifyPropertyChanged withChanged)
        {
          withChanged.RemovePropertyChangedHandler(OnSyncStatusPropertyChanged);
        }
      }
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Implementing classes can override for response to <see cref="AllowErrorMessageProperty"/> change.
    /// </summary>
    protected virtual void OnAllowErrorMessageChanged(bool newValue) { }

    /// <summary>
    /// Implementing classes can override for response to <see cref="SyncStatusProvider"/> changes.
    /// </summary>
    protected virtual void OnSyncStatusProviderChanged(WithSynchronizationStatus oldValue, WithSynchronizationStatus newValue)
    {
      if (null != oldValue)
      {
        oldValue.RemovePropertyChangedHandler(OnSyncStatusPropertyChanged);
      }
      if (null != newValue)
      {
        newValue.AddPropertyChangedHandler(OnSyncStatusPropertyChanged);
      }
      ErrorMessage = newValue?.ErrorMessage;
      Status = newValue?.Status ?? SynchronizationStatus.Stable;
      ErrorMessageDismissed = false;
    }

    /// <summary>
    /// Implementing classes can override to fully respond to <see cref="Status"/> changes.
    /// </summary>
    /// <remarks>Implementing classes must not raise the <see cref="PropertyChanged"/> event.</remarks>
    protected virtual void OnStatusChanged(SynchronizationStatus oldValue, SynchronizationStatus newValue) { }

    /// <summary>
    /// Dispatch to <see cref="OnStatusChanged"/>
    /// </summary>
    /// <remarks>This needs to dispatch directly to
    /// <see cref="OnStatusChanged"/> because events such as <see cref="OnSyncStatusProviderChanged"/> directly assign
    /// to <see cref="Status"/>.  For this reason such changes must not be dispatched per-type.  We achieve desired behavior
    /// via this stub method.
    /// </remarks>
    protected virtual void OnStatusChangedStub(SynchronizationStatus oldValue, SynchronizationStatus newValue)
    {
      OnStatusChanged(oldValue, newValue);
      PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
    }

    /// <summary>
    /// Implementing classes can override for response to <see cref="ErrorMessage"/> changes.
    /// </summary>
    /// <remarks>It is not required that implementing types callback to this implementation/base type.</remarks>
    protected virtual void OnErrorMessageChanged(string oldValue, string newValue)
    {
      // A change in error message value implies an implicit 'reset'.
      ErrorMessageDismissed = false;
    }

    /// <summary>
    /// Dispatch to <see cref="OnErrorMessageChanged"/>
    /// </summary>
    /// <remarks>This cannot be marked as virtual...it needs to dispatch directly to
    /// <see cref="OnErrorMessageChanged"/> because events such as <see cref="OnSyncStatusProviderChanged"/> directly assign
    /// to <see cref="ErrorMessage"/>.  For this reason such changes must not be dispatched per-type.  We achieve
    /// desired behavior via this stub method.
    /// </remarks>
    private void OnErrorMessageChangedStub(string oldValue, string newValue)
    {
      OnErrorMessageChanged(oldValue, newValue);
      PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
    }

    /// <summary>
    /// Implementing classes can override for response to <see cref="ErrorMessageDismissed"/> changes.
    /// </summary>
    /// <remarks>It is not required that implementing types callback to this implementation/base type.</remarks>
    protected virtual void OnErrorMessageDismissedChanged(bool newValue) { }
    #endregion

    #region Private Methods

    /// <summary>
    /// <see cref="FrameworkPropertyMetadataOptions.CoerceValue"/> callback for <see cref="IsErrorMessageVisible"/>.
    /// </summary>
    private static object OnCoerceIsErrorMessageVisibleCallback(DependencyObject d, object baseValue)
    {
      return ((SyncStatusAnimatedProgress)d).OnCoerceIsErrorMessageVisible(baseValue);
    }

    /// <summary>
    /// <see cref="FrameworkPropertyMetadataOptions.CoerceValue"/> callback for <see cref="IsErrorMessageVisible"/>.
    /// </summary>
    private object OnCoerceIsErrorMessageVisible(object baseValue)
    {
      if (AllowErrorMessage && SynchronizationStatus.Error == Status && !string.IsNullOrEmpty(ErrorMessage) && !ErrorMessageDismissed)
      {
        return BooleanBoxes.TrueBox;
      }
      return BooleanBoxes.FalseBox;
    }

    /// <summary>
    /// Property callback for <see cref="AllowErrorMessageProperty"/>
    /// </summary>
    private static void OnAllowErrorMessagePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      var value = (bool)args.NewValue;
      if (value != (bool)args.OldValue)
      {
        if (sender is SyncStatusAnimatedProgress control)
        {
          control.CoerceValue(IsErrorMessageVisibleProperty);
          control.OnAllowErrorMessageChanged(value);
        }
      }
    }

    /// <summary>
    /// Property callback for <see cref="SyncStatusProviderProperty"/>.
    /// </summary>
    private static void OnSyncStatusProviderPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
      ((SyncStatusAnimatedProgress)sender).OnSyncStatusProviderChanged(args.OldValue as WithSynchronizationStatus, args.NewValue as WithSynchronizationStatus);
    }

    /// <summary>
    /// Property callback for <see cref="Status"/>.
    /// </summary>
    private static void StatusPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var newValue = (SynchronizationStatus)e.NewValue;
      var oldValue = (SynchronizationStatus)e.OldValue;
      if (newValue != oldValue)
      {
        if (d is SyncStatusAnimatedProgress control)
        {
          control.CoerceValue(IsErrorMessageVisibleProperty);
          control.OnStatusChangedStub(oldValue, newValue);
        }
      }
    }

    /// <summary>
    /// Property callback for <see cref="ErrorMessage"/>.
    /// </summary>
    private static void ErrorMessagePropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var newValue = (string)e.NewValue;
      var oldValue = (string)e.OldValue;
      if (!string.Equals(newValue, oldValue))
      {
        if (d is SyncStatusAnimatedProgress control)
        {
          control.CoerceValue(IsErrorMessageVisibleProperty);
          control.OnErrorMessageChangedStub(oldValue, newValue);
        }
      }
    }

    /// <summary>
    /// Property callback
    /// </summary>
    private static void ErrorMessageDismissedPropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var newValue = (bool)e.NewValue;
      if (newValue != (bool)e.OldValue)
      {
        if (d is SyncStatusAnimatedProgress control)
        {
          control.CoerceValue(IsErrorMessageVisibleProperty);
          control.OnErrorMessageDismissedChanged(newValue);
        }
      }
    }
    #endregion

    #region Private Fields
    private ButtonBase _dismissButton;
    #endregion

    #region INotifyPropertyChanged
    /// <summary>
    /// Event raised when <see cref="Status"/> and/or <see cref="ErrorMessage"/> have
    /// changed.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    #endregion
  }
}
