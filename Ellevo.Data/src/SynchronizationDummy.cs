/*
 * Holds a mutable synchronization status and error message, starting as Stable with no message. It
 * raises PropertyChanged with the property's name only when an assignment actually changes the
 * stored value.
 */
using System.ComponentModel;
using QuadeRex;

namespace Ellevo.Data
{
	public class SynchronizationDummy : WithSynchronizationStatus
	{
		private SynchronizationStatus _status = SynchronizationStatus.Stable;
		private string _errorMessage;

		public event PropertyChangedEventHandler PropertyChanged;

		public SynchronizationStatus Status
		{
			get => _status;
			set
			{
				if (_status == value)
					return;

				_status = value;
				PropertyChanged?.Invoke(this, nameof(Status));
			}
		}

		public string ErrorMessage
		{
			get => _errorMessage;
			set
			{
				if (_errorMessage == value)
					return;

				_errorMessage = value;
				PropertyChanged?.Invoke(this, nameof(ErrorMessage));
			}
		}
	}
}
