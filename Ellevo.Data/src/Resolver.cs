/*
 * Waits for an INotifyPropertyChanged object to meet a condition and then runs a callback exactly
 * once. Each constructor tests the condition immediately. If it already holds, the callback runs
 * synchronously and no handler is attached. Otherwise the conditions and callbacks are stored and
 * re-checked on every PropertyChanged until one matches, and the handler then detaches itself. In
 * the two-condition form the error check precedes the stable check, both at construction and on
 * each change. SymbolResolver applies this to symbol validity and also offers a task-based wait.
 */
using System;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Connectivity.IpcClient;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Ellevo.Data
{
	public class Resolver<T> : IDisposable where T : INotifyPropertyChanged
	{
		private readonly Func<T, bool> _stableCondition;
		private readonly Action<T> _onStable;
		private readonly Func<T, bool> _errorCondition;
		private readonly Action<T> _onError;

		public T StatusProvider { get; }

		public Resolver(T statusProvider, Func<T, bool> resolveCondition, Action<T> onResolved)
		{
			StatusProvider = statusProvider;

			if (resolveCondition(statusProvider))
				onResolved(statusProvider);
			else
			{
				_stableCondition = resolveCondition;
				_onStable = onResolved;
				StatusProvider.PropertyChanged += OnChanged;
			}
		}

		public Resolver(T statusProvider, Func<T, bool> stableCondition, Action<T> onStable, Func<T, bool> errorCondition, Action<T> onError)
		{
			StatusProvider = statusProvider;

			if (errorCondition(statusProvider))
				onError(statusProvider);
			else if (stableCondition(statusProvider))
				onStable(statusProvider);
			else
			{
				_stableCondition = stableCondition;
				_onStable = onStable;
				_errorCondition = errorCondition;
				_onError = onError;
				StatusProvider.PropertyChanged += OnChanged;
			}
		}

		private void OnChanged(object sender, PropertyChangedEventArgs args)
		{
			// _onError is null after the one-condition constructor, so only the stable check runs
			// there.
			if (_onError != null && _errorCondition?.Invoke(StatusProvider) == true)
			{
				// Unsubscribing before invoking keeps a callback that changes properties from
				// re-entering this handler and firing a second time.
				StatusProvider.PropertyChanged -= OnChanged;
				_onError(StatusProvider);

				return;
			}
			if (_stableCondition(StatusProvider))
			{
				StatusProvider.PropertyChanged -= OnChanged;
				_onStable(StatusProvider);
			}
		}

		#region IDisposable
		protected virtual void Dispose(bool disposing)
		{
			// Only an explicit Dispose detaches the handler; the finalizer path leaves the managed
			// provider alone.
			if (disposing)
				StatusProvider?.RemovePropertyChangedHandler(OnChanged);
		}

		~Resolver()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		/// <summary>
		/// Adapts a parameterless callback to Action&lt;T&gt; and throws ArgumentNullException with
		/// the given argument name when it is null.
		/// </summary>
		protected static Action<T> VerifyDelegate(Action action, string argName)
		{
			if (action != null)
				return _ => action();
			throw new ArgumentNullException(argName);
		}
	}

	public sealed class StatusResolver<T> : Resolver<T> where T : WithSynchronizationStatus
	{
		private static readonly Func<T, bool> __stableConditionDelegate = t => t.IsStable();
		private static readonly Func<T, bool> __errorConditionDelegate = t => t.IsError();
		private static readonly Func<T, bool> __stableOrErrorConditionDelegate = t => t.IsStableOrError();

		public StatusResolver(T status, Action onResolved)
			: base(status, __stableOrErrorConditionDelegate, VerifyDelegate(onResolved, nameof(onResolved)))
		{}

		public StatusResolver(T status, Action<T> onResolved)
			: base(status, __stableOrErrorConditionDelegate, onResolved ?? throw new ArgumentNullException(nameof(onResolved)))
		{}

		public StatusResolver(T status, Action<T> onResolved, Action<T> onError)
			: base(status, __stableConditionDelegate, onResolved ?? throw new ArgumentNullException(nameof(onResolved)),
				__errorConditionDelegate, onError ?? throw new ArgumentNullException(nameof(onError)))
		{}
	}

	public sealed class SymbolResolver : Resolver<SymbolResolutionResult>
	{
		public SymbolResolver(SymbolResolutionResult item, Action onResolved)
			: base(item ?? throw new ArgumentNullException(nameof(item)), __resolveConditionDelegate, VerifyDelegate(onResolved, nameof(onResolved)))
		{}

		/// <summary>
		/// Resolution means validity is known, true or false; a null IsValidSymbol keeps the
		/// resolver waiting.
		/// </summary>
		private static readonly Func<SymbolResolutionResult, bool> __resolveConditionDelegate = item => item.IsValidSymbol.HasValue;

		/// <summary>
		/// Returns the symbol when it is valid and null when it is invalid. If the answer is
		/// already known, it completes without subscribing; otherwise it waits for a
		/// PropertyChanged that sets IsValidSymbol.
		/// </summary>
		public static async Task<string> Resolve(MarketConnection dataSource, string symbol)
		{
			var resolution = dataSource.Resolve(symbol);
			if (resolution.IsValidSymbol == true)
				return resolution.Symbol;
			if (resolution.IsValidSymbol == false)
				return null;

			var source = new TaskCompletionSource<string>();
			PropertyChangedEventHandler handler = null;
			handler = (sender, args) =>
			{
				if (resolution.IsValidSymbol == true)
				{
					resolution.PropertyChanged -= handler;
					source.SetResult(resolution.Symbol);
				}

				if (resolution.IsValidSymbol == false)
				{
					resolution.PropertyChanged -= handler;
					source.SetResult(null);
				}
			};
			resolution.PropertyChanged += handler;

			return await source.Task;
		}
	}
}
