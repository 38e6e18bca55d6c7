/*
 * Concrete view holding a single result, which starts at the type's default and is replaced only
 * when a new value differs by the default equality comparer.
 */
namespace Ellevo.Data.TorriRix;

using System;
using System.Collections.Generic;
using QuadeRex;
using QuadeRex.Functional;

internal class LiveSynchronizedResultPerContextView<TResult> : LiveResultPerContextViewBaseImpl<TResult>, SynchronizedResult<TResult>
{
	public LiveSynchronizedResultPerContextView(
		SyncContextKey syncContext,
		Action onReleased,
		SynchronizationStatus status,
		string errorMessage,
		int? errorCode = null,
		ReleasingCallback onReleasing = null) :
		base(syncContext, onReleased, status, errorMessage, errorCode, onReleasing)
	{
		Result = default;
	}

	public TResult Result { get; private set; }

	protected override bool UpdateResult(TResult result)
	{
		// An equal value leaves Result as it is and returns false, so UpdateDirect raises no
		// result-only event for it.
		if (EqualityComparer<TResult>.Default.Equals(result, Result)) return false;
		Result = result;
		return true;
	}

	protected override System.ComponentModel.PropertyChangedEventArgs GetResultChangeArgs()
	{
		return new System.ComponentModel.PropertyChangedEventArgs(nameof(Result));
	}
}
