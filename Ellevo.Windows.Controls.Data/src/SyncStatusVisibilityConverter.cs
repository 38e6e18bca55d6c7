/*
 * Maps a synchronization status, given directly or read from a WithSynchronizationStatus source,
 * to a boxed Visibility: one value when it equals a target status and another when it does not.
 * Six shared instances cover each target (Stable, Error, Synchronizing) with the Visible/Collapsed
 * pair in either order. A SynchronizationStatus binding parameter replaces the target for one
 * call. Unlike the bool converter, a value of any other type goes straight to Collapsed rather
 * than being given a default status.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Presentation;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Converter to establish different interpretations of a <see cref="SynchronizationStatus"/>
  /// value to a <see cref="System.Windows.Visibility"/>.
  /// </summary>
  public class SyncStatusVisibilityConverter : IValueConverter
  {
    /// <summary>
    /// VisibleIfStable instance
    /// </summary>
    public static IValueConverter VisibleIfStable { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Stable, VisibilityBoxes.Visible, VisibilityBoxes.Collapsed);

    /// <summary>
    /// VisibleIfError instance
    /// </summary>
    public static IValueConverter VisibleIfError { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Error, VisibilityBoxes.Visible, VisibilityBoxes.Collapsed);

    /// <summary>
    /// VisibleIfSynchronizing instance
    /// </summary>
    public static IValueConverter VisibleIfSynchronizing { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Synchronizing, VisibilityBoxes.Visible, VisibilityBoxes.Collapsed);

    /// <summary>
    /// CollapsedIfStable instance
    /// </summary>
    public static IValueConverter CollapsedIfStable { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Stable, VisibilityBoxes.Collapsed, VisibilityBoxes.Visible);

    /// <summary>
    /// CollapsedIfError instance
    /// </summary>
    public static IValueConverter CollapsedIfError { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Error, VisibilityBoxes.Collapsed, VisibilityBoxes.Visible);

    /// <summary>
    /// CollapsedIfSynchronizing instance
    /// </summary>
    public static IValueConverter CollapsedIfSynchronizing { get; } =
      new SyncStatusVisibilityConverter(SynchronizationStatus.Synchronizing, VisibilityBoxes.Collapsed, VisibilityBoxes.Visible);

    /// <summary>
    /// Boxed results chosen per instance: the VisibleIf instances return Visible on a match and
    /// Collapsed otherwise, and the CollapsedIf instances swap the two.
    /// </summary>
    private readonly object _returnIfMatch, _returnOtherwise;
    private readonly SynchronizationStatus _matchValue;


    /// <summary>
    /// Private CTOR
    /// </summary>
    private SyncStatusVisibilityConverter(SynchronizationStatus matchValue, object returnIfMatch, object returnOtherwise)
    {
      _matchValue = matchValue;
      _returnIfMatch = returnIfMatch;
      _returnOtherwise = returnOtherwise;
    }

    /// <inheritdoc/>
    object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    /// <inheritdoc/>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      SynchronizationStatus matchValue = _matchValue;
      var syncStatus = SynchronizationStatus.Stable;
      if (value is SynchronizationStatus)
      {
        syncStatus = (SynchronizationStatus)value;
      }
      else if (value is WithSynchronizationStatus withSyncStatus)
      {
        syncStatus = withSyncStatus.Status;
      }
      else
      {
        // An unrecognized or null value is Collapsed whichever instance runs, so even
        // CollapsedIfStable hides it rather than showing it.
        return VisibilityBoxes.Collapsed;
      }
      // A SynchronizationStatus parameter replaces the target; e.g. VisibleIfStable with parameter
      // Error and value Error returns Visible.
      if (parameter is SynchronizationStatus)
      {
        matchValue = (SynchronizationStatus)parameter;
      }
      if (syncStatus == matchValue)
      {
        // If a stored result is null, the fallbacks give Visible on a match and Collapsed
        // otherwise.
        return _returnIfMatch ?? VisibilityBoxes.Visible;
      }
      return _returnOtherwise ?? VisibilityBoxes.Collapsed;
    }
  }
}
