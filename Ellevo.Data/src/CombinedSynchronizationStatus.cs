/*
 * Merges the synchronization state of many WithSynchronizationStatus sources into one observable
 * status. Each source's PropertyChanged is subscribed, and any change in any source triggers a
 * full re-evaluation. An Error in any source wins, otherwise Synchronizing in any source,
 * otherwise Stable, and an empty list is Stable. Status and ErrorMessage change only through
 * private setters, and PropertyChanged is raised only when a value actually changes. Handlers stay
 * attached until Assign, Clear or Dispose detaches them, so the sources keep calling into this
 * object until then.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Text;

namespace Ellevo.Data;

public sealed class CombinedSynchronizationStatus : WithSynchronizationStatus, INotifyPropertyChanged, IDisposable
{
    #region Fields

    /// <summary>
    /// Every constructor sets this through Assign, yet each member that reads it still checks for
    /// null or an empty list first.
    /// </summary>
    private List<WithSynchronizationStatus> _statusSources;

    #endregion

    #region Constructors

    public CombinedSynchronizationStatus() : this(EmptyEnumerable<WithSynchronizationStatus>.Instance)
    {
    }

    /// <summary>
    /// The initial values are written straight into the properties, without raising PropertyChanged
    /// and without looking at any source. The next re-evaluation from Add or Assign replaces them;
    /// for example, an initial Error followed by Add of a Stable source yields Stable.
    /// </summary>
    public CombinedSynchronizationStatus(SynchronizationStatus initialStatus, string? errorMessage = null) : this(EmptyEnumerable<WithSynchronizationStatus>.Instance)
    {
        Status = initialStatus;
        ErrorMessage = errorMessage;
    }

    public CombinedSynchronizationStatus(IEnumerable<WithSynchronizationStatus> statuses)
    {
        Assign(statuses);
    }

    public CombinedSynchronizationStatus(params WithSynchronizationStatus[] statuses)
    {
        Assign(statuses);
    }

    #endregion

    #region Implementation of WithSynchronizationStatus

    public SynchronizationStatus Status { get; private set; }

    /// <summary>
    /// This can hold null despite its non-nullable type, because Clear and UpdateStatus store null
    /// when no error message applies.
    /// </summary>
    public string ErrorMessage { get; private set; } = null!;

#nullable enable
    public event PropertyChangedEventHandler? PropertyChanged;
#nullable restore

    #region Interface

    /// <summary>
    /// Detaches from the previous sources before replacing the list, so a source present in both
    /// the old and the new set ends up subscribed once. The input is copied into a new list, so
    /// later changes to the caller's sequence are not tracked. Duplicates in the input are kept and
    /// subscribed once per occurrence.
    /// </summary>
    public void Assign(IEnumerable<WithSynchronizationStatus> statuses)
    {
        DettachAll();

        _statusSources = [..statuses];

        SynchronizationStatus newStatus = AttachAll(_statusSources, out string? newErrorMessage);

        UpdateStatus(newStatus, newErrorMessage);
    }

    /// <summary>
    /// An instance already in the list, as checked by ContainsByRef, returns early without being
    /// subscribed a second time.
    /// </summary>
    public void Add(WithSynchronizationStatus status)
    {
        if (_statusSources is null)
        {
            _statusSources = [];
        }
        else if (_statusSources.ContainsByRef(status))
        {
            return;
        }

        _statusSources.Add(status);

        status.PropertyChanged += OnStatusSourcePropertyChanged;

        UpdateStatus();
    }

    /// <summary>
    /// The handler is detached even when the source is not in the list. The merged status is
    /// recomputed only if RemoveByRef reports that an entry was removed.
    /// </summary>
    public void Remove(WithSynchronizationStatus? statusSource)
    {
        if (statusSource is null) throw new ArgumentNullException(nameof(statusSource));

        statusSource.PropertyChanged -= OnStatusSourcePropertyChanged;

        if (_statusSources?.RemoveByRef(statusSource) == true)
        {
            UpdateStatus();
        }
    }

    /// <summary>
    /// Unlike Assign, this does not evaluate the sources: the list is now empty, so the result is
    /// set straight to Stable with no message. Events are raised only for the properties that
    /// changed.
    /// </summary>
    public void Clear()
    {
        DettachAll();

        _statusSources = new(capacity: 0);

        bool statusChanged = Status != SynchronizationStatus.Stable;
        bool errorChanged  = !string.IsNullOrEmpty(ErrorMessage);

        Status       = SynchronizationStatus.Stable;
        ErrorMessage = null;

        if (statusChanged)
        {
            if (errorChanged)
            {
                PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }

            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
        }
        else if (errorChanged)
        {
            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
        }
    }

    /// <summary>
    /// A null or empty array is ignored. Sources are added in order, and ones already present are
    /// skipped. A null item throws, but the items before it remain added and subscribed, with no
    /// re-evaluation until a later change.
    /// </summary>
    public void Add(params WithSynchronizationStatus[] statusSources)
    {
        if (statusSources is null || statusSources.Length <= 0) return;

        // The initial capacity is at least 4; for example, 2 items give 4 and 10 items give 10.
        _statusSources ??= new(capacity: Math.Max(4, statusSources.Length));

        int addCount = 0;

        for (int i = 0; i < statusSources.Length; i++)
        {
            WithSynchronizationStatus? statusSource = statusSources[i];

            if (statusSource is null)
            {
                throw new ArgumentNullException(nameof(statusSources), $"Status source item at argument index {i} is null.");
            }

            if (_statusSources.ContainsByRef(statusSource)) continue;

            _statusSources.Add(statusSource);

            statusSource.PropertyChanged += OnStatusSourcePropertyChanged;

            ++addCount;
        }

        // Re-evaluates once for the whole batch, and not at all when every item was already
        // present.
        if (addCount > 0)
        {
            UpdateStatus();
        }
    }

    #endregion

    /// <summary>
    /// The property name and the sender are ignored, so every notification re-evaluates all
    /// sources.
    /// </summary>
    private void OnStatusSourcePropertyChanged(object? sender, PropertyChangedEventArgs? args)
    {
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        SynchronizationStatus newStatus = EvaluateStatus(out string? errorMessage);

        UpdateStatus(newStatus, errorMessage);
    }

    /// <summary>
    /// Raises at most one notification per call: the all-properties args when both Status and
    /// ErrorMessage change, otherwise the args for the single property that changed. Messages are
    /// compared ordinally, so null and an empty string count as different.
    /// </summary>
    private void UpdateStatus(SynchronizationStatus newStatus, string? newErrorMessage )
    {
        if (newStatus != Status)
        {
            Status = newStatus;

            if (!string.Equals(newErrorMessage, ErrorMessage))
            {
                ErrorMessage = newErrorMessage;

                PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }
            else
            {
                PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
            }
        }
        else if (!string.Equals(newErrorMessage, ErrorMessage))
        {
            ErrorMessage = newErrorMessage;

            PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
        }
    }

    /// <summary>
    /// Scans in list order and returns Error at the first Error source, so Error outranks
    /// Synchronizing wherever it appears. If that source has no message, the local function
    /// restarts from the first source and returns the first non-empty message of any Error source.
    /// For example, [Synchronizing, Error(""), Error("timeout")] gives Error with "timeout", and
    /// all-empty messages give null.
    /// </summary>
    private SynchronizationStatus EvaluateStatus(out string? errorMessage)
    {
        errorMessage = default;

        if (_statusSources is null || _statusSources.Count <= 0) return SynchronizationStatus.Stable;

        bool isSynchronizingFound = false;

        foreach (WithSynchronizationStatus statusSource in _statusSources)
        {
            switch (statusSource.Status)
            {
                case SynchronizationStatus.Error:
                {
                    errorMessage = statusSource.ErrorMessage.NullIfEmpty() ?? getFirstNonEmptyErrorMessage(_statusSources.GetEnumerator());

                    return SynchronizationStatus.Error;

                    string? getFirstNonEmptyErrorMessage(IEnumerator<WithSynchronizationStatus> en)
                    {
                        while (en.MoveNext())
                        {
                            WithSynchronizationStatus member = en.Current;

                            if (member.Status != SynchronizationStatus.Error) continue;

                            string? message = member.ErrorMessage;

                            if (!string.IsNullOrEmpty(message)) return message;
                        }

                        return null;
                    }
                }

                case SynchronizationStatus.Synchronizing:
                    isSynchronizingFound = true;
                    break;
            }
        }

        if (isSynchronizingFound)
        {
            return SynchronizationStatus.Synchronizing;
        }

        return SynchronizationStatus.Stable;
    }

    /// <summary>
    /// Only unsubscribes and leaves the list in place, so after Dispose the sources are still held
    /// but no longer reacted to.
    /// </summary>
    private void DettachAll()
    {
        if (_statusSources is null || _statusSources.Count <= 0) return;

        foreach (WithSynchronizationStatus statusSource in _statusSources)
        {
            statusSource.PropertyChanged -= OnStatusSourcePropertyChanged;
        }
    }

    /// <summary>
    /// Unlike EvaluateStatus, this keeps looping after finding an Error, because every source must
    /// be subscribed. The message comes from the first Error source whose message is non-empty.
    /// </summary>
    private SynchronizationStatus AttachAll(IEnumerable<WithSynchronizationStatus>? statusSources, out string? errorMessage)
    {
        errorMessage = null;

        if (statusSources is null) return SynchronizationStatus.Stable;

        bool isSynchronizingFound = false;
        bool isErrorFound         = false;

        foreach (WithSynchronizationStatus statusSource in statusSources)
        {
            statusSource.PropertyChanged += OnStatusSourcePropertyChanged;

            SynchronizationStatus newStatus = statusSource.Status;

            switch (newStatus)
            {
                case SynchronizationStatus.Error:
                    isErrorFound = true;

                    errorMessage ??= statusSource.ErrorMessage.NullIfEmpty();
                    break;

                case SynchronizationStatus.Synchronizing:
                    isSynchronizingFound = true;
                    break;
            }
        }

        if (isErrorFound)
        {
            return SynchronizationStatus.Error;
        }

        if (!isSynchronizingFound)
        {
            return SynchronizationStatus.Stable;
        }

        return SynchronizationStatus.Synchronizing;
    }

#endregion Implementation of WithSynchronizationStatus

    #region IDisposable Members

    public void Dispose()
    {
        DettachAll();
    }

#endregion
}
