/*
 * Turns a synchronization status into a boxed bool that tells whether it equals one target status.
 * The status can be given directly or read from a WithSynchronizationStatus source. Three shared
 * instances fix the target as Stable, Error or Synchronizing, and a SynchronizationStatus binding
 * parameter replaces that target for a single call.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
  /// <summary>
  /// Converter to establish different interpretations of a <see cref="SynchronizationStatus"/>
  /// value to a <see cref="bool"/>.
  /// </summary>
  public class SyncStatusBooleanConverter : IValueConverter
  {
    /// <summary>
    /// IsStable instance
    /// </summary>
    public static IValueConverter IsStable { get; } = new SyncStatusBooleanConverter(SynchronizationStatus.Stable);

    /// <summary>
    /// IsError instance
    /// </summary>
    public static IValueConverter IsError { get; } = new SyncStatusBooleanConverter(SynchronizationStatus.Error);

    /// <summary>
    /// IsSynchronizing instance
    /// </summary>
    public static IValueConverter IsSynchronizing { get; } = new SyncStatusBooleanConverter(SynchronizationStatus.Synchronizing);

    private readonly SynchronizationStatus _matchStatus;


    /// <summary>
    /// Private CTOR
    /// </summary>
    private SyncStatusBooleanConverter(SynchronizationStatus matchStatus)
    {
      _matchStatus = matchStatus;
    }

    /// <inheritdoc/>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // Any other value, null included, counts as Synchronizing, so IsSynchronizing yields true
      // and IsStable yields false for it.
      var syncStatus = SynchronizationStatus.Synchronizing;
      if (value is SynchronizationStatus status)
      {
        syncStatus = status;
      }
      else if (value is WithSynchronizationStatus withSyncStatus)
      {
        syncStatus = withSyncStatus.Status;
      }

      // A SynchronizationStatus parameter wins over the instance's own target; e.g. IsStable with
      // parameter Error returns true only when the status is Error.
      if (parameter is SynchronizationStatus)
      {
        return (syncStatus == (SynchronizationStatus)parameter).Box();
      }
      return (syncStatus == _matchStatus).Box();
    }

    /// <inheritdoc/>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
