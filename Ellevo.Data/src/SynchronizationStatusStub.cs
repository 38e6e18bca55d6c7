/*
 * Supplies cached boxed SynchronizationStatus values and a sealed status holder whose state can
 * change with or without notification. The Set methods compare the new status and message with the
 * current ones and raise at most one PropertyChanged event naming what changed. The NoNotify
 * methods assign silently, so RaiseNotificationEvent can announce all properties later, for
 * example after several quiet updates.
 */
using System;
using System.ComponentModel;
using QuadeRex;

namespace Ellevo.Data
{
	public static class SynchronizationStatusBoxes
	{
		/// <summary>
		/// Returns the same cached object for each defined value, so boxing Error twice yields one
		/// instance; a value outside the three cases throws NotSupportedException.
		/// </summary>
		public static object Box(this SynchronizationStatus status)
			=> status switch {
				SynchronizationStatus.Synchronizing => Synchronizing,
				SynchronizationStatus.Error => Error,
				SynchronizationStatus.Stable => Stable,
				_ => throw new NotSupportedException(String.Format("Unsupported {0} value ({1}).", nameof(SynchronizationStatus), status))
			};

		public static object Stable { get; } = SynchronizationStatus.Stable;
		public static object Error { get; } = SynchronizationStatus.Error;
		public static object Synchronizing { get; } = SynchronizationStatus.Synchronizing;
	}

	public sealed class SynchronizationStatusStub : WithSynchronizationStatus
	{
		public SynchronizationStatusStub(SynchronizationStatus status, string errorMessage = null)
		{
			this.Status = status;
			this.ErrorMessage = errorMessage;
		}

		public SynchronizationStatus Status { get; private set; }

		public string ErrorMessage { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		public void SetSynchronizing()
		{
			Set(SynchronizationStatus.Synchronizing);
		}

		public void SetStable()
		{
			Set(SynchronizationStatus.Stable);
		}

		public void SetStableNoNotify()
		{
			Status = SynchronizationStatus.Stable;
			ErrorMessage = null;
		}

		public void SetError(string errorMessage = null)
		{
			Set(SynchronizationStatus.Error, errorMessage);
		}

		public void SetErrorNoNotify(string errorMessage = null)
		{
			Status = SynchronizationStatus.Error;
			ErrorMessage = errorMessage;
		}

		/// <summary>
		/// When both values change, the all-properties event is raised; when only the status
		/// changes, the Status event; when only the message changes, the ErrorMessage event; when
		/// neither changes, nothing. Since errorMessage defaults to null, a call without it also
		/// clears any existing message.
		/// </summary>
		public void Set(SynchronizationStatus status, string errorMessage = null)
		{
			if (Status != status)
			{
				Status = status;

				if (!string.Equals(ErrorMessage, errorMessage))
				{
					ErrorMessage = errorMessage;
					PropertyChanged?.Invoke(this, QuadeRex.NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
				}
				else
				{
					PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.StatusPropertyArgs);
				}
			}
			else if (!string.Equals(ErrorMessage, errorMessage))
			{
				ErrorMessage = errorMessage;
				PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
			}
		}

		public void SetNoNotify(SynchronizationStatus status, string errorMessage = null)
		{
			this.Status = status;
			this.ErrorMessage = errorMessage;
		}

		public void RaiseNotificationEvent()
		{
			this.PropertyChanged?.RaiseAllPropertiesChanged(this);
		}
	}
}
