/*
 * Base for a reference-counted view that holds a result with a synchronization status, error
 * message and optional error code, bound to one synchronization context. Update posts new values
 * to that context, and UpdateDirect applies them there and raises at most one PropertyChanged.
 * Subclasses store the result through UpdateResult, which reports whether it changed, and supply
 * the event args for a change that touches only the result.
 */
namespace Ellevo.Data.TorriRix;

using System;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Functional;

abstract class LiveResultPerContextViewBaseImpl<TResult> : RefCountedImpl, WithErrorCode, ILiveResultPerContextView<TResult>
{
	protected LiveResultPerContextViewBaseImpl(
		SyncContextKey syncContext,
		Action onReleased,
		SynchronizationStatus status,
		string errorMessage,
		int? errorCode = null,
		ReleasingCallback onReleasing = null) : base(onReleased, onReleasing, 1)
	{
		SyncContext = syncContext ?? throw new ArgumentNullException(nameof(syncContext));
		Status = status;
		ErrorMessage = errorMessage;
		_errorCode = errorCode;
	}

	public SyncContextKey SyncContext { get; }

	public SynchronizationStatus Status { get; private set; }
	public string ErrorMessage { get; private set; }
	int? WithErrorCode.ErrorCode => _errorCode;

	public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

	protected void NotifyPropertyChanged(System.ComponentModel.PropertyChangedEventArgs args)
	{
		PropertyChanged?.Invoke(this, args);
	}

	public void Update(TResult result, SynchronizationStatus status, string errorMessage, int? errorCode = null)
	{
		((SynchronizationContext)SyncContext).Post(_ =>
		{
			UpdateDirect(result, status, errorMessage, errorCode);
		}, null);
	}

	protected void UpdateDirect(TResult result, SynchronizationStatus status, string errorMessage, int? errorCode = null)
	{
		bool resultChanged = UpdateResult(result);

		bool statusChanged = Status != status;
		Status = status;
		bool errorMessageChanged = !string.Equals(ErrorMessage, errorMessage);
		ErrorMessage = errorMessage;
		bool errorCodeChanged = _errorCode != errorCode;
		_errorCode = errorCode;

		// Picks the narrowest event args: a status change reports all properties; otherwise a
		// changed result with unchanged message and code reports only the result args, but if the
		// message or code also changed, all properties are reported.
		if (statusChanged)
		{
			PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
		}
		else if (resultChanged)
		{
			PropertyChanged?.Invoke(this, errorMessageChanged || errorCodeChanged ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : GetResultChangeArgs());
		}
		else if (errorMessageChanged)
		{
			PropertyChanged?.Invoke(this, errorCodeChanged ? NotifyPropertyChangedHelpers.AllPropertiesChangedArgs : WithSynchronizationStatusHelpers.ErrorMessagePropertyArgs);
		}
		else if (errorCodeChanged)
		{
			PropertyChanged?.Invoke(this, WithSynchronizationStatusHelpers.ErrorCodePropertyArgs);
		}
	}

	protected abstract bool UpdateResult(TResult result);
	protected abstract System.ComponentModel.PropertyChangedEventArgs GetResultChangeArgs();

	int? _errorCode;
}
