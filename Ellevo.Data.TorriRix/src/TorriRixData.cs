using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using IpcClient = Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Functional;
using static QuadeRex.NotifyPropertyChangedHelpers;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// Synchronizable <typeparamref name="T"/> portion of data.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public readonly struct DataWithSyncState<T>
    {
        /// <summary>
        /// The value associated to this <see cref="SynchronizationStatus"/> data portion.
        /// </summary>
        public readonly T[] Data;

        /// <summary>
        /// The current sync state of this data instance.
        /// </summary>
        public readonly SynchronizationStatus Status;

        /// <summary>
        /// An error message when <see cref="Status"/> indicates an error.
        /// </summary>
        public readonly string ErrorMessage;

        /// <summary>
        /// Re-initializes a new instance of the <see cref="DataWithSyncState{T}"/> struct to
        /// hold it's accociated data and current sync state.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="status"></param>
        /// <param name="errorMessage"></param>
        public DataWithSyncState(T[] data, SynchronizationStatus status, string errorMessage)
        {
            Data = data;
            Status = status;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Re-initializes a new instance of the <see cref="DataWithSyncState{T}"/> struct to
        /// hold it's accociated data and current sync state.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="syncStatus"></param>
        public DataWithSyncState(T[] data, WithSynchronizationStatus syncStatus)
        {
            Data = data;
            Status = syncStatus.Status;
            ErrorMessage = syncStatus?.ErrorMessage;
        }

        /// <summary>
        /// Re-initializes a new instance of the <see cref="DataWithSyncState{T}"/> struct to
        /// hold it's accociated sync state.
        /// </summary>
        /// <param name="syncStatus"></param>
        public DataWithSyncState(WithSynchronizationStatus syncStatus) : this(EmptyArray<T>.Instance, syncStatus) { }

        /// <summary>
        /// Re-initializes a new instance of the <see cref="DataWithSyncState{T}"/> struct to
        /// hold it's accociated sync state.
        /// </summary>
        /// <param name="status"></param>
        /// <param name="errorMessage"></param>
        public DataWithSyncState(SynchronizationStatus status, string errorMessage) : this(EmptyArray<T>.Instance, status, errorMessage) { }

        /// <summary>
        /// Creates an error instance of this structure.
        /// </summary>
        /// <param name="errorMessage"></param>
        public static DataWithSyncState<T> Error(string errorMessage)
        {
            return new DataWithSyncState<T>(EmptyArray<T>.Instance, SynchronizationStatus.Error, errorMessage);
        }
    }

    /// <summary>
    /// A waiter which prepares the current thread for 
    /// waiting on two <see cref="WithSynchronizationStatus"/>s,
    /// and then listens on async request property 
    /// notification events for it's state concretization.
    /// <para>
    /// The concretization is depending on the request finalization state,
    /// which can be successfully ended with valid values,
    /// or end in an invalid state with error.
    /// </para>
    /// <para>
    /// <see cref="A"/> and <see cref="B"/> mimics pointer types in language like c++.
    /// It takes the ownership of the memory held by the given objects when consturcting an instance of this type.
    /// </para>
    /// </summary>
    public sealed class DualSyncStatusWaiter<Ta, Tb> : IDisposable
        where Ta : class, WithSynchronizationStatus where Tb : class, WithSynchronizationStatus
    {
        #region Internal fields

        private bool _disposeA, _disposeB;
        private int _disposeState = 0;
        private readonly object _sync = new object();
        private Action<Ta, Tb> _onResult;
        private Func<Ta, Tb, bool> _onError;
        private Action _onDone;

        #endregion

        private DualSyncStatusWaiter()
        {
            A = null;
            B = null;
            _onError = null;
            _onResult = null;
            _onDone = null;
            _disposeA = false;
            _disposeB = false;
        }

        private DualSyncStatusWaiter(Ta a, 
            Tb b, 
            Action<Ta, Tb> onResult, 
            Func<Ta, Tb, bool> onError, 
            Action onDone)
        {
            A = a;
            B = b;
            _onResult = onResult;
            _onError = onError;
            _onDone = onDone;
            A.PropertyChanged += OnAPropertyChanged;
            B.PropertyChanged += OnBPropertyChanged;
            _disposeA = _disposeB = true;
        }

        /// <summary>
        /// The source task A.
        /// </summary>
        public Ta A { get; private set; }

        /// <summary>
        /// The auto dispose mode of <see cref="A"/>.
        /// </summary>
        public bool AutoDisposeA
        {
            get { return _disposeA; }
            set { if (value != _disposeA && A != null) _disposeA = value; }
        }

        /// <summary>
        /// The source task B.
        /// </summary>
        public Tb B { get; private set; }

        /// <summary>
        /// The auto dispose mode of <see cref="B"/>.
        /// </summary>
        public bool AutoDisposeB
        {
            get { return _disposeB; }
            set { if (value != _disposeB && B != null) _disposeB = value; }
        }

        /// <summary>
        /// The global <see cref="DualSyncStatusWaiter{Ta, Tb}"/> which indicates succesfull monitoring.
        /// </summary>
        public static readonly DualSyncStatusWaiter<Ta, Tb> Success = new DualSyncStatusWaiter<Ta, Tb>();

        /// <summary>
        /// The global <see cref="DualSyncStatusWaiter{Ta, Tb}"/> which indicates unsuccesfull monitoring.
        /// </summary>
        public static readonly DualSyncStatusWaiter<Ta, Tb> Error = new DualSyncStatusWaiter<Ta, Tb>();

        /// <summary>
        /// Stops monitoring and disposes this instance of <see cref="DualSyncStatusWaiter{Ta, Tb}"/>.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
                return;
            if (A != null)
            {
                A.PropertyChanged -= OnAPropertyChanged;
                if (_disposeA && (A is IDisposable disposableA))
                    disposableA.Dispose();
                A = null;
            }
            if (B != null)
            {
                B.PropertyChanged -= OnBPropertyChanged;
                if (_disposeB && (B is IDisposable disposableB))
                    disposableB.Dispose();
                B = null;
            }
            _onResult = null;
            _onError = null;
            _onDone = null;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts monitoring <paramref name="a"/> and <paramref name="b"/> for successfull completion,
        /// or for error,
        /// and returns an instance of <see cref="DualSyncStatusWaiter{Ta, Tb}"/>, 
        /// which the caller should await/wait on.
        /// </summary>
        /// <param name="a">The first task.</param>
        /// <param name="b">The second task.</param>
        /// <param name="onResult">A callback delegate for when both tasks has succesfully finished.</param>
        /// <param name="onError">
        /// A callback delegate for when either of the tasks ended in an error.
        /// <para>
        /// The callback should return <see langword="true"/> when the error means a 
        /// failing end to the entire operation of both tasks/requstes. 
        /// <see langword="false"/> is returned when one/any of the 
        /// two tasks/requsts should be retried.
        /// If the returned value is <see langword="false"/>, only the task that was reported to have errored is
        /// going to be retired.
        /// </para>
        /// <para>
        /// For an example in combat, <paramref name="onResult"/> is trigged when they 
        /// both succeeded in a timely manner, and <paramref name="onError"/> is triggerd the one
        /// of them is disconnected (and fails immediately).
        /// </para>
        /// </param>
        /// <param name="onDone"></param>
        /// <returns></returns>
        public static DualSyncStatusWaiter<Ta, Tb> StartMonitoring(Ta a,
            Tb b, 
            Action<Ta, Tb> onResult,
            Func<Ta, Tb, bool> onError,
            Action onDone = null)
        {
            var statusA = a.Status;
            var statusB = b.Status;
            if (statusA == SynchronizationStatus.OK && statusB == SynchronizationStatus.OK)
            {
                onResult?.Invoke(a, b);
                onDone?.Invoke();
                return Success;
            }
            else if (statusA == SynchronizationStatus.Error || statusB == SynchronizationStatus.Error)
            {
                if (onError?.Invoke(a, b) ?? false)
                {
                    onDone?.Invoke();
                    return Error;
                }
            }
            return new DualSyncStatusWaiter<Ta, Tb>(a, b, onResult, onError, onDone);
        }

        private void HandleResponseReceived(SynchronizationStatus status, SynchronizationStatus otherStatus)
        {
            if (status == SynchronizationStatus.OK)
            {
                if (otherStatus == SynchronizationStatus.OK)
                {
                    _onResult?.Invoke(A, B);
                    SignalDoneAndDispose();
                }
            }
            else if (status == SynchronizationStatus.Error)
            {
                if (_onError?.Invoke(A, B) ?? false)
                {
                    SignalDoneAndDispose();
                    return;
                }
            }
        }
        private void OnAPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                return;
            if (!WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(args, true))
                return;
            lock (_sync)
            {
                if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                    return;
                HandleResponseReceived(A.Status, B.Status);
            }
        }

        private void OnBPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                return;
            if (!WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(args, true))
                return;
            lock (_sync)
            {
                if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                    return;
                HandleResponseReceived(B.Status, A.Status);
            }
        }

        private void SignalDoneAndDispose()
        {
            try { _onDone?.Invoke(); }
            finally { _onDone = null; Dispose(); }
        }
    }

    /// <summary>
    /// A waiter which prepares the current thread for 
    /// waiting on two <see cref="IpcClient.IAsyncQueryResult"/>s,
    /// and then listens on async request property 
    /// notification events for it's state concretization.
    /// <para>
    /// The concretization is depending on the request finalization state,
    /// which can be successfully ended with valid values,
    /// or end in an invalid state with error.
    /// </para>
    /// <para>
    /// <see cref="A"/> and <see cref="B"/> mimics pointer types in language like c++.
    /// It takes the ownership of the memory held by the given objects when consturcting an instance of this type.
    /// </para>
    /// </summary>
    public sealed class DualAsyncQueryWaiter<Ta, Tb> : IDisposable
    {
        #region Internal delegates

        /// <summary>
        /// A callback method for when the monitoring has successfully completed.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        public delegate void MonitoringResultHandler(IpcClient.IAsyncQueryResult<Ta> a, IpcClient.IAsyncQueryResult<Tb> b);

        /// <summary>
        /// A callback method for when the monitoring has terminated with an error.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns>
        /// A value indicating the finalization handling.
        /// Returns <see langword="true"/> let the caller finalize the monitoring by notifying any objects depending on the task completion.
        /// Returns <see langword="false"/> to hide that an error has occured it's original context,
        /// in which case the awaiting code is prevented from knowing about the task having errored.
        /// </returns>
        public delegate bool MonitoringErrorHandler(IpcClient.IAsyncQueryResult<Ta> a, IpcClient.IAsyncQueryResult<Tb> b);

        #endregion

        #region Internal fields

        private bool _disposeA, _disposeB;
        private MonitoringResultHandler _onResult;
        private MonitoringErrorHandler _onError;
        private Action _onDone;
        private int _disposeState = 0;
        private readonly object _sync = new object();

        #endregion

        private DualAsyncQueryWaiter()
        {
            A = null;
            B = null;
            _onError = null;
            _onResult = null;
            _onDone = null;
            _disposeA = false;
            _disposeB = false;
        }

        private DualAsyncQueryWaiter(
            IpcClient.IAsyncQueryResult<Ta> a,
            IpcClient.IAsyncQueryResult<Tb> b,
            MonitoringResultHandler onResult,
            MonitoringErrorHandler onError,
            Action onDone)
        {
            A = a;
            B = b;
            _onResult = onResult;
            _onError = onError;
            _onDone = onDone;
            A.ResponseReceived += OnAResponseReceived;
            B.ResponseReceived += OnBResponseReceived;
            _disposeA = _disposeB = true;
        }

        /// <summary>
        /// The source task A.
        /// </summary>
        public IpcClient.IAsyncQueryResult<Ta> A { get; private set; }

        /// <summary>
        /// The auto dispose mode of <see cref="A"/>.
        /// </summary>
        public bool AutoDisposeA
        {
            get { return _disposeA; }
            set { if (value != _disposeA && A != null) _disposeA = value; }
        }

        /// <summary>
        /// The source task B.
        /// </summary>
        public IpcClient.IAsyncQueryResult<Tb> B { get; private set; }

        /// <summary>
        /// The auto dispose mode of <see cref="B"/>.
        /// </summary>
        public bool AutoDisposeB
        {
            get { return _disposeB; }
            set { if (value != _disposeB && B != null) _disposeB = value; }
        }

        /// <summary>
        /// The global <see cref="DualAsyncQueryWaiter{Ta, Tb}"/> which indicates succesfull monitoring.
        /// </summary>
        public static readonly DualAsyncQueryWaiter<Ta, Tb> Success = new DualAsyncQueryWaiter<Ta, Tb>();

        /// <summary>
        /// The global <see cref="DualAsyncQueryWaiter{Ta, Tb}"/> which indicates unsuccesfull monitoring.
        /// </summary>
        public static readonly DualAsyncQueryWaiter<Ta, Tb> Error = new DualAsyncQueryWaiter<Ta, Tb>();

        public static DualAsyncQueryWaiter<Ta, Tb> StartMonitoring(
            IpcClient.IAsyncQueryResult<Ta> a,
            IpcClient.IAsyncQueryResult<Tb> b,
            MonitoringResultHandler onResult,
            MonitoringErrorHandler onError,
            Action onDone = null)
        {
            var statusA = a.DownloadStatus;
            var statusB = b.DownloadStatus;
            if (statusA == IpcClient.DownloadStatus.Success && statusB == IpcClient.DownloadStatus.Success)
            {
                onResult?.Invoke(a, b);
                onDone?.Invoke();
                return Success;
            }
            else if (statusA == IpcClient.DownloadStatus.Error || statusB == IpcClient.DownloadStatus.Error)
            {
                if (onError?.Invoke(a, b) ?? false)
                {
                    onDone?.Invoke();
                    return Error;
                }
            }
            var waiter = new DualAsyncQueryWaiter<Ta, Tb>(a, b, onResult, onError, onDone);
            if (a.DownloadStatus != statusA)
                waiter.OnAResponseReceived(null);
            else if (b.DownloadStatus != statusB)
                waiter.OnBResponseReceived(null);
            return waiter._disposeState != 0 ? Success : waiter;
        }

        private void HandleResponseReceived(IpcClient.DownloadStatus status, IpcClient.DownloadStatus otherStatus)
        {
            if (status == IpcClient.DownloadStatus.Success)
            {
                if (IpcClient.DownloadStatusHelpers.IsTerminalStatus(otherStatus))
                {
                    _onResult?.Invoke(A, B);
                    SignalDoneAndDispose();
                }
            }
            else if (status == IpcClient.DownloadStatus.Error)
            {
                if (_onError?.Invoke(A, B) ?? false)
                {
                    SignalDoneAndDispose();
                    return;
                }
                if (otherStatus == IpcClient.DownloadStatus.Success)
                {
                    _onResult?.Invoke(A, B);
                    SignalDoneAndDispose();
                }
            }
        }

        private void OnAResponseReceived(IpcClient.IAsyncQueryResponse<IEnumerable<Ta>> a)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                return;

            lock (_sync)
            {
                if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                    return;
                HandleResponseReceived(A.DownloadStatus, B.DownloadStatus);
            }
        }

        private void OnBResponseReceived(IpcClient.IAsyncQueryResponse<IEnumerable<Tb>> b)
        {
            if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                return;

            lock (_sync)
            {
                if (Interlocked.CompareExchange(ref _disposeState, 0, 0) != 0)
                    return;
                HandleResponseReceived(B.DownloadStatus, A.DownloadStatus);
            }
        }

        private void SignalDoneAndDispose()
        {
            try { _onDone?.Invoke(); }
            finally { _onDone = null; Dispose(); }
        }

        /// <summary>
        /// Stops monitoring and disposes this instance of <see cref="DualAsyncQueryWaiter{Ta, Tb}"/>
        /// and releases the memory to the two waiters
        /// stored in <see cref="A"/> and <see cref="B"/>.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) != 0)
                return;

            if (A != null)
            {
                A.ResponseReceived -= OnAResponseReceived;
                if (_disposeA)
                    A.Dispose();
                A = null;
            }
            if (B != null)
            {
                B.ResponseReceived -= OnBResponseReceived;
                if (_disposeB)
                    B.Dispose();
                B = null;
            }
            _onResult = null;
            _onError = null;
            _onDone = null;
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Provides extension methods to this application.
    /// </summary>
    public static class MultiWaiterHelpers
    {
        #region DualTaskWaiter-ExtensionMethods

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualSyncStatusWaiter{Ta,Tb}"/> is <see cref="DualSyncStatusWaiter{Ta,Tb}.Success"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsSuccess<Ta, Tb>(this DualSyncStatusWaiter<Ta, Tb> status)
            where Ta : class, WithSynchronizationStatus where Tb : class, WithSynchronizationStatus
        {
            return status == DualSyncStatusWaiter<Ta, Tb>.Success;
        }

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualSyncStatusWaiter{Ta,Tb}"/> is <see cref="DualSyncStatusWaiter{Ta,Tb}.Error"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsError<Ta, Tb>(this DualSyncStatusWaiter<Ta, Tb> status)
            where Ta : class, WithSynchronizationStatus where Tb : class, WithSynchronizationStatus
        {
            return status == DualSyncStatusWaiter<Ta, Tb>.Error;
        }

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualSyncStatusWaiter{Ta,Tb}"/>
        /// is <see cref="DualSyncStatusWaiter{Ta,Tb}.Success"/> or <see cref="DualSyncStatusWaiter{Ta,Tb}.Error"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsSuccessOrError<Ta, Tb>(this DualSyncStatusWaiter<Ta, Tb> status)
            where Ta : class, WithSynchronizationStatus where Tb : class, WithSynchronizationStatus
        {
            return IsSuccess(status) || IsError(status);
        }

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualAsyncQueryWaiter{Ta,Tb}"/> is <see cref="DualAsyncQueryWaiter{Ta,Tb}.Success"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsSuccess<Ta, Tb>(this DualAsyncQueryWaiter<Ta, Tb> status)
        {
            return status == DualAsyncQueryWaiter<Ta, Tb>.Success;
        }

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualAsyncQueryWaiter{Ta,Tb}"/> is <see cref="DualAsyncQueryWaiter{Ta,Tb}.Error"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsError<Ta, Tb>(this DualAsyncQueryWaiter<Ta, Tb> status)
        {
            return status == DualAsyncQueryWaiter<Ta, Tb>.Error;
        }

        /// <summary>
        /// Returns <see langword="true"/> if the origin of this <see cref="DualAsyncQueryWaiter{Ta,Tb}"/>
        /// is <see cref="DualAsyncQueryWaiter{Ta,Tb}.Success"/> or <see cref="DualAsyncQueryWaiter{Ta,Tb}.Error"/>.
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        public static bool IsSuccessOrError<Ta, Tb>(this DualAsyncQueryWaiter<Ta, Tb> status)
        {
            return IsSuccess(status) || IsError(status);
        }

        #endregion
    }
}
