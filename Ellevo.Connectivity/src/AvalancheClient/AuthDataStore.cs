/*
 * Keeps the current authentication data for a connection and decides when new data must be
 * requested. Callers await WaitAsync until acceptable data is present, read it with GetAuthData or
 * GetAuthDataDirect, and report a rejected request through Unauthorized. Unauthorized either
 * fetches a replacement through the refresh callback or invokes the "needed" callback, which is
 * expected to answer with SetAuthData. All access to the stored data and the waiting flag goes
 * through one lock. The event is set whenever the stored data is acceptable and reset when new
 * data is awaited.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using JetBrains.Annotations;
using QuadeRex.Authentication;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal sealed class AuthDataStore
    {
        /// <summary>
        /// Set only by the RefreshCredentialsCallback constructor; when present, Unauthorized
        /// awaits it for bearer tokens instead of signalling.
        /// </summary>
        private readonly RefreshCredentialsCallback? _onAuthDataRefresh;
        private readonly Action? _onAuthDataNeeded;
        private readonly bool _validAuthDataNeeded;
        private AuthData? _authData;
        /// <summary>
        /// True between invoking the "needed" callback and the next SetAuthData, so repeated reads
        /// or rejections do not request new data again.
        /// </summary>
        private bool _waitingForNew;

        public AuthDataStore(AuthData? authData, RefreshCredentialsCallback onCredentialsNeeded,
            bool validCredentialsNeeded)
            : this(authData, validCredentialsNeeded)
        {
            _onAuthDataRefresh = onCredentialsNeeded;
        }
        public AuthDataStore(AuthData? authData, Action onCredentialsNeeded, bool validCredentialsNeeded)
            : this(authData, validCredentialsNeeded)
        {
            _onAuthDataNeeded = onCredentialsNeeded;
        }

        private readonly object _lock = new();

        private readonly AsyncManualResetEvent _valid = new();

        private AuthDataStore(AuthData? authData, bool validCredentialsNeeded)
        {
            _validAuthDataNeeded = validCredentialsNeeded;
            _authData = authData?.Copy();

            // When valid data is not required, the event is set at once, even with null data.
            if (!_validAuthDataNeeded || _authData.IsValidAuthData())
            {
                _valid.Set();
            }
        }

        public Task WaitAsync()
        {
            return _valid.WaitAsync();
        }

        public void SetAuthData(AuthData? authData)
        {
            lock (_lock)
            {
                // The replaced data is disposed under the lock, so readers of the stored field
                // never see a disposed instance.
                _authData?.Dispose();
                _authData = authData?.Copy();
                // Clearing the flag lets a later read or rejection request new data again.
                _waitingForNew = false;

                if (!_validAuthDataNeeded || _authData.IsValidAuthData())
                {
                    _valid.Set();
                }
                else
                {
                    _valid.Reset();
                }
            }
        }

        public AuthData? GetAuthData()
        {
            lock (_lock)
            {
                // The callback fires only once per wait, and only if valid data is required.
                // GetAuthDataDirect below never triggers it.
                if (_authData == null && !_waitingForNew && _validAuthDataNeeded)
                {
                    _waitingForNew = true;
                    _onAuthDataNeeded?.Invoke();
                }

                return _authData?.Copy();
            }
        }

        public AuthData? GetAuthDataDirect()
        {
            lock (_lock)
            {
                return _authData?.Copy();
            }
        }

        public async Task<bool> Unauthorized(AuthData authData)
        {
            if (authData is BearerToken && _onAuthDataRefresh != null)
            {
                try
                {
                    // SetAuthData stores the result of Copy, so the instance returned by the
                    // callback can be disposed when this block ends.
                    using var newAuthData = await _onAuthDataRefresh();
                    SetAuthData(newAuthData);

                    return true;
                }
                catch (Exception ex)
                {
                    // A failed refresh is only traced; the caller gets false and the stored data
                    // is left unchanged.
                    Trace.TraceWarning(ex.Message);
                    return false;
                }
            }

            lock (_lock)
            {
                if (_waitingForNew)
                {
                    return false;
                }

                // Only a rejection of the data still stored invalidates it. A failure reported for
                // data that has since been replaced does not discard the newer data.
                if (AuthDataHelper.Equals(_authData, authData))
                {
                    _valid.Reset();
                    _waitingForNew = true;
                    _onAuthDataNeeded?.Invoke();
                }

                // This path always returns false, because new data arrives later through
                // SetAuthData.
                return false;
            }
        }
    }
}
