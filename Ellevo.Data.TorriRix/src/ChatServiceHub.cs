/*
 * Keeps one chat connection's shared state (the chat-room list, the user's chat profile and
 * pending invitations) and fans each change out to per-thread service objects and chat-room hubs.
 * Server queries are created lazily and handled on a thread-pool synchronization context, and
 * their responses are posted to each listener's own context. Every dictionary and the disposal
 * flag are guarded by _stateLock, and the hub becomes disposable only once no per-thread services
 * and no chat-room hubs remain. Each removal that empties a dictionary queues a check that either
 * starts disposal or, while rooms remain, releases only the queries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Diagnostics;
using QuadeRex.Authentication;
using QuadeRex.Collections;

namespace Ellevo.Data.TorriRix
{
    #region Types

    /// <summary>
    /// Contains update information pertaining to an observable
    /// collection.
    /// </summary>
    internal struct LiveCollectionMonitorUpdate<T>
    {
        /// <summary>
        /// Gets the update type.
        /// </summary> 
        public readonly LiveCollectionMonitorUpdateType UpdateType;

        /// <summary>
        /// Gets the index at which the update occurred.
        /// </summary>
        public readonly int Index;

        /// <summary>
        /// Gets the items.
        /// </summary>
        public readonly T[] Items;

        /// <summary>
        /// Gets the synchronization status.
        /// </summary>
        public readonly SynchronizationStatus Status;

        /// <summary>
        /// Gets the error message if <see cref="Status"/> is
        /// <see cref="SynchronizationStatus.Error"/>, otherwise
        /// <b>null</b>.
        /// </summary>
        public readonly string ErrorMessage;

        /// <summary>
        /// Creates an update object.
        /// </summary>
        public LiveCollectionMonitorUpdate(
            LiveCollectionMonitorUpdateType updateType,
            int index,
            T[] items,
            SynchronizationStatus status,
            string errorMessage)
        {
            // An Error update type must carry Error status; the reverse is not enforced, so a
            // non-Error update type may still have Error status.
            if ((updateType == LiveCollectionMonitorUpdateType.Error)
                && (status != SynchronizationStatus.Error))
            {
                throw new InvalidOperationException("Mismatch in error state for LiveCollectionMonitorUpdate.");
            }

            this.UpdateType = updateType;
            this.Index = index;
            this.Items = items;
            this.Status = status;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Creates an error update with the specified message.
        /// </summary>
        public static LiveCollectionMonitorUpdate<T> Error(string errorMessage)
        {
            // Error updates have no position or items, so Index is -1 and Items is null.
            return new LiveCollectionMonitorUpdate<T>
                (
                    LiveCollectionMonitorUpdateType.Error,
                    -1,
                    null,
                    SynchronizationStatus.Error,
                    errorMessage
                );
        }

        /// <summary>
        /// Matches <i>this</i> instance and invokes an action based on
        /// the synchronization status.
        /// </summary>
        /// <param name="errorUpdate">
        /// A function that may be invoked if the status is
        /// <see cref="SynchronizationStatus.Error"/>.</param>
        /// <param name="itemsUpdate">
        /// A function that may be invoked if the status is not
        /// <see cref="SynchronizationStatus.Error"/>.</param>
        public void Match
            (
                Action<LiveCollectionMonitorUpdate<T>> errorUpdate,
                Action<LiveCollectionMonitorUpdate<T>> itemsUpdate
            )
        {
            // Dispatch is on UpdateType, not Status; because the constructor ties an Error type to
            // Error status, every Error-type update reaches errorUpdate.
            if (UpdateType == LiveCollectionMonitorUpdateType.Error)
            {
                errorUpdate(this);
            }
            else
            {
                itemsUpdate(this);
            }
        }

        /// <summary>
        /// Matches <i>this</i> instance and invokes an action based on
        /// the synchronization status and returns a value based on the
        /// invoked function.
        /// </summary>
        /// <typeparam name="R">
        /// The result type.</typeparam>
        /// <param name="errorUpdate">
        /// A function that may be invoked if the status is
        /// <see cref="SynchronizationStatus.Error"/>.</param>
        /// <param name="itemsUpdate">
        /// A function that may be invoked if the status is not
        /// <see cref="SynchronizationStatus.Error"/>.</param>
        public R Match<R>
            (
                Func<LiveCollectionMonitorUpdate<T>, R> errorUpdate,
                Func<LiveCollectionMonitorUpdate<T>, R> itemsUpdate
            )
        {
            if (UpdateType == LiveCollectionMonitorUpdateType.Error)
            {
                return errorUpdate(this);
            }
            else
            {
                return itemsUpdate(this);
            }
        }

        /// <summary>
        /// Creates a string representation of <i>this</i> instance.
        /// </summary>
        public override string ToString()
        {
            var update = UpdateType;
            // The dashes are appended right after the type name, so an Error update starts with
            // "Error-------------" on one line.
            var sb = new StringBuilder(update.ToString()).AppendLine("-------------");

            // Error updates carry null Items, which is why the loop goes through Safe() and not
            // Items directly; each item then adds a line such as "   > item".
            foreach (var item in Items.Safe())
                sb.Append("   > ").AppendLine(item.ToString());

            return sb.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Shared per-connection chat state; per-thread services and chat-room hubs register here and
    /// remove themselves through dispose callbacks that this class supplies.
    /// </summary>
    internal class ChatServiceHub
    {
        #region Fields
        private const string TRACE_CATEGORY = "CHAT";

        /// <summary>
        /// Context on which queries are created and refreshed and on which the cleanup checks are
        /// queued.
        /// </summary>
        private readonly ThreadPoolSynchronizationContext _syncContext;
        private readonly AsyncServerConnection _connection;
        /// <summary>
        /// Optional; when set, StartDispose hands disposal to this callback instead of disposing
        /// directly.
        /// </summary>
        private readonly Action<ChatServiceHub> _onDisposeAction;
        /// <summary>
        /// One hub per room, reused by every JoinChatRoom call for the same ChatRoomInfo.
        /// </summary>
        private readonly Dictionary<ChatRoomInfo, ChatRoomHub> _chatRoomHubs;
        /// <summary>
        /// One ref-counted service per calling synchronization context; also the set of listeners
        /// that receive every update.
        /// </summary>
        private readonly Dictionary<SyncContextKey, PerThreadChatService> _perThreadServices;
        /// <summary>
        /// The three lazy query fields are null until first needed and go back to null in
        /// DisposeQueries, so later use builds fresh queries.
        /// </summary>
        private IAsyncQueryResult<string> _chatRoomsQuery;
        private IAsyncQueryResult<ChatQueries.UserInfo> _userInfoQuery;
        private LiveCollectionQueryMonitor<ChatQueries.InvitationInfo, ChatRoomInvitation> _invitationsMonitor;
        /// <summary>
        /// Screen name, avatar and color are cached from the latest successful user-info response
        /// and stay null until then.
        /// </summary>
        private string _screenName;
        private string _avatar;
        private Color? _color;
        private readonly object _stateLock = new object();
        #endregion

        #region Init
        public ChatServiceHub(AsyncServerConnection connection, ThreadPoolSynchronizationContext syncContext, Action<ChatServiceHub> onDisposeAction)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            if (syncContext == null)
                throw new ArgumentNullException(nameof(syncContext));

            this._connection = connection;
            this._syncContext = syncContext;
            this._onDisposeAction = onDisposeAction;
            _chatRoomHubs = new Dictionary<ChatRoomInfo, ChatRoomHub>();
            _perThreadServices = new Dictionary<SyncContextKey, PerThreadChatService>();

            // The first user-info query is started on the sync context, not inside the
            // constructor.
            _syncContext.Enqueue(LoadUserInformation);
        }
        #endregion

        #region Properties
        public bool IsDisposed { get; private set; }

        public string AccountName
        {
            get
            {
                // AccountName needs a username claim; with other authentication it throws, and so
                // do ScreenName, Invite, SendMessage and the user-info query, which all go through
                // it.
                using (var authData = _connection.GetAuthData())
                {
                    var userName = IdentityClaims.ExtractUsername(authData);

                    if (!string.IsNullOrEmpty(userName))
                        return userName;

                    throw new NotSupportedException("Underlying Chat service connection isn't authenticated using method that provides a username.");
                }
            }
        }

        public string ScreenName
        {
            // Falls back to the account name until a successful user-info response has set
            // _screenName.
            get { return _screenName ?? AccountName; }
        }

        private bool CanDispose
        {
            // True only when nothing is registered, for example right after construction or once
            // the last room hub and the last per-thread service have removed themselves.
            get { return _chatRoomHubs.IsEmpty() && _perThreadServices.IsEmpty(); }
        }

        private bool IsDisposedWithSyncCheck
        {
            // Reads the flag without taking _stateLock; the event handlers use it as a cheap first
            // check and the locking methods they call check again.
            get { return IsDisposed; }
        }
        #endregion

        #region Public Functions
        public void RefreshChatRooms()
        {
            // Work is queued, so the refresh happens later on the sync context and is skipped
            // there if no listener exists.
            _syncContext.Enqueue(RefreshChatRoomsSync);
        }

        public PerThreadChatService GetPerThreadService()
        {
            // Services are keyed by the caller's synchronization context, so two calls from the
            // same context share one instance.
            var syncContextKey = SyncContextKey.Current;

            lock (this._stateLock)
            {
                if (IsDisposed)
                    throw new InvalidOperationException("Cannot access a disposed Chat service hub.");

                if (_perThreadServices.TryGetValue(syncContextKey, out var service))
                {
                    QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Incrementing ref-count for per-thread chat service (thread-id={Thread.CurrentThread.ManagedThreadId})");

                    // A repeat call from the same context only raises the ref count, so each
                    // caller is expected to release once.
                    service.IncrementRefCount();
                    return service;
                }

                // Creation runs under the lock so a concurrent call from the same context cannot
                // register a second service.
                return CreatePerThreadChatService(syncContextKey);
            }
        }

        public ChatRoom JoinChatRoom(ChatRoomInfo roomInfo)
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    throw new InvalidOperationException("Cannot access a disposed Chat service hub.");

                // An existing hub is reused; each call still gets its own per-thread room object
                // from it.
                if (_chatRoomHubs.TryGetValue(roomInfo, out var chatRoomHub))
                    return chatRoomHub.GetPerThreadChatRoom();

                // Callback the new hub runs on release; it removes the hub under the lock and, if
                // that empties the dictionary, queues the disposal check.
                var disposeAction = new Action<ChatRoomHub>(sender =>
                {
                    lock (_stateLock)
                    {
                        var info = sender.Info;

                        if (_chatRoomHubs.Remove(info))
                        {
                            QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Removed Chat Room hub (name={info.Name}; {info.Type})");

                            if (_chatRoomHubs.IsEmpty())
                                _syncContext.Enqueue(OnAllChatRoomsRemoved);
                        }
                        else
                        {
                            // Remove fails when the hub is already gone, for example after Dispose
                            // has cleared the dictionary.
                            QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"A 'stray' Chat Room hub was releaed (name={info.Name}; {info.Type})");
                        }
                    }
                });

                QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Creating Chat Room hub (name={roomInfo.Name}; {roomInfo.Type})");

                // The assignment stores the hub and keeps it in the local variable that the return
                // uses.
                _chatRoomHubs[roomInfo] = chatRoomHub = new ChatRoomHub(this, _syncContext, roomInfo, disposeAction);
                return chatRoomHub.GetPerThreadChatRoom();
            }
        }

        /// <summary>
        /// Lets the owner tear down under _stateLock; returns false without running the action
        /// while anything is registered, and when it runs, Dispose follows even if the action
        /// throws.
        /// </summary>
        public bool DisposeSync(Action syncDisposeAction)
        {
            lock (this._stateLock)
            {
                if (CanDispose)
                {
                    try
                    {
                        syncDisposeAction();
                    }
                    finally
                    {
                        // Dispose takes _stateLock again; Monitor locks are re-entrant, so the
                        // same thread does not block here.
                        Dispose();
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Blocks a refresh only while a download is running or queued; for example Success or
        /// Error returns true, Downloading returns false.
        /// </summary>
        public static bool CanRefreshQuery(IDownloadStatus queryStatus)
        {
            var status = queryStatus.DownloadStatus;

            if ((status == DownloadStatus.Downloading) || (status == DownloadStatus.Pending))
                return false;

            return true;
        }
        #endregion

        #region Chat Room Operations
        /// <summary>
        /// Each of these wrappers issues a new query on every call; nothing here is cached on the
        /// hub.
        /// </summary>
        internal LiveCollectionQueryMonitor<ChatQueries.ChatMessage> JoinChatRoom(string chatRoomName)
        {
            return new LiveCollectionQueryMonitor<ChatQueries.ChatMessage>(ChatQueries.JoinChatRoom(_connection, chatRoomName));
        }

        internal LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> AdviseParticipants(string chatRoomName)
        {
            return new LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo>(ChatQueries.AdviseParticipants(_connection, chatRoomName));
        }

        internal IAsyncQueryResult<ChatQueries.ParticipantInfo> GetChatRoomParticipants(string chatRoomName)
        {
            return ChatQueries.GetChatMembers(_connection, chatRoomName);
        }

        internal SynchronizedResult<bool?> CreateChatRoom(string name)
        {
            var query = ChatQueries.CreateChatRoom(_connection, name);
            // On success the handler refreshes the room list so the new room appears for all
            // listeners.
            query.ResponseReceived += OnCreateChatRoomResponseReceived;
            return new SynchronizedValueResultFromAsyncQuery<bool>(query);
        }

        internal SynchronizedResult<string> CreatePrivateChatRoom()
        {
            return new SynchronizedRefResultFromAsyncQuery<string>(ChatQueries.CreatePrivateChatRoom(_connection));
        }

        internal SynchronizedResult<bool?> DeleteChatRoom(string name)
        {
            var query = ChatQueries.DeleteChatRoom(_connection, name);
            // Deletion uses the creation handler, since either change calls for the same room-list
            // refresh.
            query.ResponseReceived += OnCreateChatRoomResponseReceived;
            return new SynchronizedValueResultFromAsyncQuery<bool>(query);
        }

        internal SynchronizedResult<bool?> Invite(string chatRoomName, string gvUserName)
        {
            // The invite is sent under the current ScreenName, which may still be the account name
            // if profile data has not arrived.
            return new SynchronizedValueResultFromAsyncQuery<bool>(ChatQueries.SendInvite(_connection, chatRoomName, ScreenName, gvUserName));
        }

        internal SynchronizedResult<bool?> SendMessage(string chatRoomName, string text, ChatMessageAttachment? attachment = null)
        {
            // The lock keeps name, avatar and color from one consistent profile update while the
            // message is built.
            lock (this._stateLock)
            {
                return new SynchronizedValueResultFromAsyncQuery<bool>(ChatQueries.SendChatMessage(_connection, chatRoomName, ScreenName, _avatar, _color, text, attachment));
            }
        }

        internal SynchronizedResult<bool?> UpdateInfo(string screenName, string avatar, Color? color)
        {
            var query = ChatQueries.SaveUserChatInfo(_connection, screenName, avatar, color);
            // A successful save triggers a forced reload of the profile so the caches and
            // listeners pick up the new values.
            query.ResponseReceived += OnChatInfoChangeResponseReceived;
            return new SynchronizedValueResultFromAsyncQuery<bool>(query);
        }
        #endregion

        #region Private Functions
        /// <summary>
        /// Queued when the last room hub leaves; re-checks under the lock because a service or hub
        /// may have registered since.
        /// </summary>
        private void OnAllChatRoomsRemoved()
        {
            lock (this._stateLock)
            {
                if (CanDispose && !IsDisposed)
                    this.StartDispose();
            }
        }

        private void UpdateUserInformationSync(bool forceRefresh)
        {
            lock (this._stateLock)
            {
                // Runs on the sync context; skipping after disposal avoids recreating queries that
                // DisposeQueries has released.
                if (!IsDisposed)
                {
                    // UpdateUserInfoForListeners takes the same lock again, which is allowed on
                    // this thread.
                    var updateData = GetUserInfoUpdate(forceRefresh);
                    UpdateUserInfoForListeners(updateData);
                }
            }
        }

        private void LoadUserInformation()
        {
            UpdateUserInformationSync(false);
        }

        private void RefreshUserInformation()
        {
            UpdateUserInformationSync(true);
        }

        /// <summary>
        /// Gives a new service whatever profile is cached now, with the status taken from the
        /// user-info query or Pending if none exists yet.
        /// </summary>
        private void InitializePerThreadServiceUserInfo(PerThreadChatService service)
        {
            QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Setting user info on per-thread chat service (thread-id={Thread.CurrentThread.ManagedThreadId})");

            var status = (_userInfoQuery?.DownloadStatus ?? DownloadStatus.Pending).ToSynchronizationStatus();
            var errorMessage = (_userInfoQuery as IDownloadStatus)?.ErrorDescription.ToStringSafe();

            service.InitializeUserInfoDirect(status, errorMessage, _screenName, _avatar, _color);
        }

        private PerThreadChatService CreatePerThreadChatService(SyncContextKey syncContextKey)
        {
            // Declared before the callback so the closure can read the instance's ThreadId once it
            // is assigned below.
            PerThreadChatService service = null;

            // Release callback: unregisters this context's entry and, if it was the last, queues
            // OnAllListenersRemoved on the sync context.
            var disposeAction = new Action(() =>
            {
                lock (_stateLock)
                {
                    if (_perThreadServices.Remove(syncContextKey))
                    {
                        QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Removed per-thread chat service (thread-id={service?.ThreadId ?? -1}");

                        if (_perThreadServices.IsEmpty())
                        {
                            _syncContext.Enqueue(OnAllListenersRemoved);
                        }
                    }
                    else
                    {
                        QuadeRex.Diagnostics.TraceExt.TraceWarning(TRACE_CATEGORY, $"A 'stray' per-thread chat service was released (thread-id={service?.ThreadId ?? -1})");
                    }
                }
            });

            service = new PerThreadChatService(this, disposeAction);
            QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Created per-thread chat service (thread-id={service.ThreadId})");

            // The service gets cached user info at once, before the fuller initialization posted
            // below arrives.
            InitializePerThreadServiceUserInfo(service);
            // Add, not an indexer, because the caller has just confirmed the key is absent under
            // the same lock.
            _perThreadServices.Add(syncContextKey, service);

            // Building the full initial state may create queries, so that work is moved onto the
            // sync context.
            _syncContext.SafePost(InitializePerThreadChatService, syncContextKey, service);

            return service;
        }

        private void InitializePerThreadChatService(SyncContextKey syncContextKey, PerThreadChatService service)
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                // The instance check drops the work if the service was released and another one
                // registered for the same context in between.
                if (_perThreadServices.TryGetValue(syncContextKey, out var foundService) && (foundService == service))
                {
                    QuadeRex.Diagnostics.TraceExt.TraceInfo(TRACE_CATEGORY, $"Preparing initialization data for per-thread chat service (thread-id={service.ThreadId})");

                    var userInfoUpdate = GetUserInfoUpdate(false);
                    var chatRoomUpdate = GetChatRoomsUpdate();
                    var invitationUpdate = GetInvitationsUpdate();

                    // Initialize runs on the service's own context with the three snapshots taken
                    // together under the lock.
                    syncContextKey.RealContext.SafePost(service.Initialize, userInfoUpdate, chatRoomUpdate, invitationUpdate);
                }
            }
        }

        /// <summary>
        /// Queued when the last service leaves; a service registered in the meantime makes the
        /// check a no-op.
        /// </summary>
        private void OnAllListenersRemoved()
        {
            lock (this._stateLock)
            {
                if (_perThreadServices.IsEmpty())
                {
                    if (_chatRoomHubs.IsEmpty())
                    {
                        // We can indeed dispose if we are not watching
                        // any chat rooms.
                        if (!IsDisposed)
                            this.StartDispose();
                    }
                    else
                    {
                        // We cannot dispose of this service object until
                        // all chat room hubs are disposed. However, we do
                        // need to dispose of the queries of this instance
                        // while waiting for chat room hubs to close.
                        this.DisposeQueries();
                    }
                }
            }
        }

        private IAsyncQueryResult<string> MakeChatRoomsQuery(AsyncServerConnection connection)
        {
            var query = ChatQueries.GetChatRooms(connection);
            // The chat-room and user-info handlers both ignore responses from any query other than
            // the one currently held in the field.
            query.ResponseReceived += OnChatRoomsQueryResponseReceived;
            return query;
        }

        private IAsyncQueryResult<ChatQueries.UserInfo> MakeUserInfoQuery(AsyncServerConnection connection)
        {
            // The query is keyed by the account name, so building it throws if the connection
            // gives no username.
            var query = ChatQueries.GetUserChatInfo(connection, AccountName);
            query.ResponseReceived += OnUserInfoQueryResponseReceived;
            return query;
        }

        private static ChatRoomInvitation InvitationsConverter(ChatQueries.InvitationInfo invitation)
        {
            return new ChatRoomInvitation(invitation.ChatRoom, invitation.RoomType, invitation.InvitationFlag, invitation.InviterScreenName);
        }
        #endregion

        #region Events
        private void OnChatRoomsQueryResponseReceived(IAsyncQueryResult<string> query)
        {
            // The identity check discards late responses from a query that DisposeQueries has
            // already replaced or released.
            if (!IsDisposedWithSyncCheck && (query == _chatRoomsQuery))
            {
                var updateData = MakeChatRoomsUpdateData(_chatRoomsQuery);
                UpdateChatRoomsForListeners(updateData);
            }
        }

        private void OnUserInfoQueryResponseReceived(IAsyncQueryResult<ChatQueries.UserInfo> query)
        {
            if (!IsDisposedWithSyncCheck && (query == _userInfoQuery))
            {
                var updateData = MakeUserInfoUpdateData(query);
                UpdateUserInfoForListeners(updateData);
            }
        }

        private void OnInvitationsUpdate(LiveCollectionQueryMonitor<ChatQueries.InvitationInfo, ChatRoomInvitation> sender, LiveCollectionMonitorUpdate<ChatRoomInvitation> update)
        {
            // Updates from a monitor that is no longer current are dropped.
            if (!IsDisposedWithSyncCheck && (sender == _invitationsMonitor))
            {
                UpdateInvitationsForListeners(update);
            }
        }

        private void OnCreateChatRoomResponseReceived(IAsyncQueryResult<bool> query)
        {
            // Only Success detaches the handler; any other status leaves it attached for the
            // query's later responses.
            var status = ((IDownloadStatus)query).DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                query.ResponseReceived -= OnCreateChatRoomResponseReceived;
                // The refresh goes through the sync context helper because queries are managed
                // there.
                _syncContext.TryExecuteSynchronously(RefreshChatRoomsSync);
            }
        }

        private void OnChatInfoChangeResponseReceived(IAsyncQueryResult<bool> query)
        {
            var status = ((IDownloadStatus)query).DownloadStatus;

            if (status == DownloadStatus.Success)
            {
                query.ResponseReceived -= OnChatInfoChangeResponseReceived;
                _syncContext.TryExecuteSynchronously(RefreshUserInformation);
            }
        }
        #endregion

        #region Data Generator/Update Publishers

        /// <summary>
        /// Converts the chat rooms query structure to data update
        /// structure.
        /// </summary>
        /// <param name="chatRooms">
        /// The chat rooms result.</param>
        private static DataWithSyncState<ChatRoomInfo> MakeChatRoomsUpdateData(IAsyncQueryResult<string> chatRooms)
        {
            List<ChatRoomInfo> roomList = null;
            // A null query gives a null status, which falls back to Synchronizing below.
            var syncStatus = chatRooms?.GetCurrentSynchronizationStatus();

            if (syncStatus?.Status == SynchronizationStatus.Success)
            {
                // Only a successful result is read, and each room name becomes a PreDefined room;
                // for example names "a" and "b" give two infos, and zero names give the shared
                // empty array.
                foreach (var room in chatRooms)
                {
                    (roomList ?? (roomList = new List<ChatRoomInfo>())).Add
                        (
                            new ChatRoomInfo(room, ChatRoomType.PreDefined)
                        );
                }
            }

            return new DataWithSyncState<ChatRoomInfo>(roomList?.ToArray() ?? EmptyArray<ChatRoomInfo>.Instance, syncStatus ?? WithSynchronizationStatusHelpers.Synchronizing);
        }

        /// <summary>
        /// Starts a chat rooms update data generation.
        /// </summary>
        /// <returns>
        /// An instance of chat rooms update data.</returns>
        private DataWithSyncState<ChatRoomInfo> GetChatRoomsUpdate()
        {
            // After disposal callers get an error snapshot instead of a query being recreated.
            if (IsDisposedWithSyncCheck)
                return DataWithSyncState<ChatRoomInfo>.Error("Service disconnected.");

            // The first caller creates the query; until it answers, the snapshot reports its
            // pending state with no rooms.
            if (_chatRoomsQuery == null)
                _chatRoomsQuery = MakeChatRoomsQuery(_connection);

            return MakeChatRoomsUpdateData(_chatRoomsQuery);
        }

        private LiveCollectionMonitorUpdate<ChatRoomInvitation> GetInvitationsUpdate()
        {
            if (IsDisposedWithSyncCheck)
                return LiveCollectionMonitorUpdate<ChatRoomInvitation>.Error("Service disconnected.");

            if (_invitationsMonitor == null)
            {
                // The monitor converts each raw invitation with InvitationsConverter, so listeners
                // only see ChatRoomInvitation values.
                _invitationsMonitor = new LiveCollectionQueryMonitor<ChatQueries.InvitationInfo, ChatRoomInvitation>
                    (
                        ChatQueries.AdviseInvitations(_connection),
                        InvitationsConverter
                    );

                _invitationsMonitor.Update += OnInvitationsUpdate;
            }

            // Returns the monitor's current state so a new listener starts from the same baseline
            // that later updates build on.
            return _invitationsMonitor.GetCurrentState();
        }
        #endregion

        #region Publishers

        /// <summary>
        /// Updates a per-thread chat service object with the chat rooms
        /// update.
        /// </summary>
        /// <param name="listener">
        /// The per-thread service object, its current thread's context
        /// attached to the value <i>of the</i> instance.</param>
        /// <param name="chatRooms">
        /// The chat rooms update data.</param>
        private void UpdateChatRoomsForListener(KeyValuePair<SyncContextKey, PerThreadChatService> listener, DataWithSyncState<ChatRoomInfo> chatRooms)
        {
            // Posting runs UpdateChatRooms on the listener's own context rather than the thread
            // that raised the update.
            listener.Key.RealContext.SafePost(listener.Value.UpdateChatRooms, chatRooms);
        }

        private void UpdateChatRoomsForListeners(DataWithSyncState<ChatRoomInfo> chatRooms)
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                // Iterating under the lock keeps register and release callbacks from changing the
                // dictionary mid-loop.
                foreach (var listener in _perThreadServices)
                    UpdateChatRoomsForListener(listener, chatRooms);
            }
        }

        private void UpdateInvitationsForListener(KeyValuePair<SyncContextKey, PerThreadChatService> listener, LiveCollectionMonitorUpdate<ChatRoomInvitation> invitations)
        {
            listener.Key.RealContext.SafePost(listener.Value.UpdateInvitations, invitations);
        }

        private void UpdateInvitationsForListeners(LiveCollectionMonitorUpdate<ChatRoomInvitation> invitations)
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                foreach (var listener in _perThreadServices)
                    UpdateInvitationsForListener(listener, invitations);
            }
        }

        private void DisconnectListener(KeyValuePair<SyncContextKey, PerThreadChatService> listener)
        {
            // Dispose calls this for every listener before clearing the dictionary.
            listener.Key.RealContext.SafePost(listener.Value.Disconnect);
        }
        #endregion

        #region Chat Rooms Query Methods
        private void RefreshChatRoomsSync()
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                // With no listeners there is nobody to notify, so no query is created or
                // refreshed.
                if (_perThreadServices.IsNonEmpty())
                {
                    if (_chatRoomsQuery == null)
                    {
                        _chatRoomsQuery = MakeChatRoomsQuery(_connection);
                    }
                    else if (CanRefreshQuery(_chatRoomsQuery))
                    {
                        // A running or queued download is left alone; its response will update
                        // listeners anyway.
                        _chatRoomsQuery.Refresh();
                    }
                }
            }
        }
        #endregion

        #region User Information Query Methods

        /// <summary>
        /// Creates the query on first use; a forced refresh is skipped only while Downloading, so
        /// unlike CanRefreshQuery a Pending query is still refreshed.
        /// </summary>
        private DataWithSyncState<ChatQueries.UserInfo> GetUserInfoUpdate(bool forceRefresh = false)
        {
            if (IsDisposedWithSyncCheck)
                return DataWithSyncState<ChatQueries.UserInfo>.Error("Service disconnected.");

            if (_userInfoQuery == null)
            {
                _userInfoQuery = MakeUserInfoQuery(_connection);
            }
            else if (forceRefresh)
            {
                if (_userInfoQuery.DownloadStatus != DownloadStatus.Downloading)
                    _userInfoQuery.Refresh();
            }

            return MakeUserInfoUpdateData(_userInfoQuery);
        }

        /// <summary>
        /// Makes user information update data.
        /// </summary>
        private DataWithSyncState<ChatQueries.UserInfo> MakeUserInfoUpdateData(IAsyncQueryResult<ChatQueries.UserInfo> query)
        {
            var status = query?.GetCurrentSynchronizationStatus();

            // Success with a first item gives a one-item snapshot; success with no item reports
            // Synchronizing with null data; a null query reports Stable with no data.
            if (status?.Status == SynchronizationStatus.Success)
            {
                var userInfo = query.FirstOrDefault();

                if (userInfo != null)
                {
                    return new DataWithSyncState<ChatQueries.UserInfo>
                        (
                            new[] { userInfo },
                            status
                        );
                }
                else
                {
                    return new DataWithSyncState<ChatQueries.UserInfo>(SynchronizationStatus.Synchronizing, null);
                }
            }

            return new DataWithSyncState<ChatQueries.UserInfo>(status ?? WithSynchronizationStatusHelpers.Stable);
        }

        /// <summary>
        /// Propagates a chat information update to an individual
        /// per-thread chat service object.
        /// </summary>
        private void UpdateUserInfoForListener(KeyValuePair<SyncContextKey, PerThreadChatService> listener, DataWithSyncState<ChatQueries.UserInfo> data)
        {
            // Runs UpdateUserInfo on the listener's own context.
            listener.Key.RealContext.SafePost(listener.Value.UpdateUserInfo, data);
        }

        /// <summary>
        /// Propagates a chat information update to all existing
        /// per-thread chat service objects.
        /// </summary>
        private void UpdateUserInfoForListeners(DataWithSyncState<ChatQueries.UserInfo> data)
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                // Caches are updated only from a successful snapshot with exactly one item; other
                // statuses still reach listeners but leave the cached profile unchanged.
                if (data.Status == SynchronizationStatus.Success)
                {
                    if (data.Data?.Length == 1)
                    {
                        var userInfo = data.Data[0];
                        _screenName = userInfo.ScreenName;
                        _avatar = userInfo.Icon;
                        _color = userInfo.Color;

                        // Room hubs receive the new profile directly rather than through a post.
                        foreach (var chatRoomHub in _chatRoomHubs.Values)
                            chatRoomHub.UpdateLocalUserInfo(userInfo);
                    }
                }

                // Every listener gets the snapshot whatever its status, so errors and pending
                // states are shown too.
                foreach(var listener in _perThreadServices)
                    UpdateUserInfoForListener(listener, data);
            }
        }
        #endregion

        #region Disposal
        /// <summary>
        /// Handlers are detached before each query is disposed, and the finally blocks null each
        /// field even if disposal throws, so the next Get call builds a new query.
        /// </summary>
        private void DisposeQueries()
        {
            if (_chatRoomsQuery != null)
            {
                try
                {
                    _chatRoomsQuery.ResponseReceived -= OnChatRoomsQueryResponseReceived;
                    ((IDisposable)_chatRoomsQuery).Dispose();
                }
                finally
                {
                    _chatRoomsQuery = null;
                }
            }

            if (_userInfoQuery != null)
            {
                try
                {
                    _userInfoQuery.ResponseReceived -= OnUserInfoQueryResponseReceived;
                    ((IDisposable)_userInfoQuery).Dispose();
                }
                finally
                {
                    _userInfoQuery = null;
                }
            }

            try
            {
                if (_invitationsMonitor != null)
                {
                    _invitationsMonitor.Update -= OnInvitationsUpdate;
                    _invitationsMonitor.Dispose();
                }
            }
            finally
            {
                _invitationsMonitor = null;
            }
        }

        /// <summary>
        /// Setting the flag first makes every later locked method return early; the finally blocks
        /// empty both dictionaries even if a disconnect throws.
        /// </summary>
        private void Dispose()
        {
            lock (this._stateLock)
            {
                if (IsDisposed)
                    return;

                IsDisposed = true;

                try
                {
                    // Listeners are told to disconnect on their own contexts; the posts run after
                    // this method has cleared the dictionary.
                    foreach (var listener in _perThreadServices)
                        DisconnectListener(listener);
                }
                finally
                {
                    _perThreadServices.Clear();
                }

                try
                {
                    foreach (var chatRoomHub in _chatRoomHubs.Values)
                        chatRoomHub.Disconnect();
                }
                finally
                {
                    _chatRoomHubs.Clear();
                }

                // Queries are released through the sync context helper, as they are managed on
                // that context.
                _syncContext.TryExecuteSynchronously(DisposeQueries);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// With an owner callback the owner controls teardown, for example through DisposeSync;
        /// without one the hub disposes itself.
        /// </summary>
        private void StartDispose()
        {
            if (_onDisposeAction != null)
            {
                _onDisposeAction(this);
                return;
            }

            Dispose();
        }
        #endregion
    }
}
