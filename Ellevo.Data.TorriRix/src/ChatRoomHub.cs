/*
 * Shares one set of service queries for a chat room among per-thread chat room objects, one per
 * synchronization context, and keeps them fed with messages and a merged participant list. The
 * message monitor, participants monitor and members query are created lazily from the service hub.
 * Their events are turned into updates that are posted to each per-thread room on its own context,
 * and _stateLock guards the shared map and the disposed flag. Participants (live presence) and
 * members (a polled full list) are merged by login into one cache, and reset updates are turned
 * into removed, changed and added deltas. Releasing the last per-thread room queues a check that
 * disposes the hub, which disconnects listeners, tears down the queries and notifies the owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ellevo.Connectivity.AvalancheClient;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using QuadeRex.Functional;

namespace Ellevo.Data.TorriRix
{
    internal partial class ChatRoomHub : IDisposable
    {
        /// <summary>
        /// Rejects a null service hub or sync context, but stores chatRoomInfo as given; Name and
        /// Type are read through it. onDisposedAction may be null, since Dispose checks it before
        /// calling.
        /// </summary>
        public ChatRoomHub(
            ChatServiceHub        serviceHub,
            ThreadPoolSynchronizationContext syncContext,
            ChatRoomInfo          chatRoomInfo,
            Action<ChatRoomHub>   onDisposedAction)
        {
            _info              = chatRoomInfo;
            
            if (serviceHub == null)
            {
                throw new ArgumentNullException("serviceHub");
            }

            if (syncContext == null)
            {
                throw new ArgumentNullException("syncContext");
            }

            _serviceHub        = serviceHub;
            _syncContext       = syncContext;

            _onDisposedAction  = onDisposedAction;

            // Holds at most one entry per synchronization context. Entries are added only by
            // CreatePerThreadChatRoom and removed by that room's dispose action or by Dispose.
            _perThreadChatRooms = new Dictionary<SyncContextKey, PerThreadChatRoom>();
        }

        /// <summary>
        /// Compared case-insensitively against incoming user logins in UpdateLocalUserInfo.
        /// </summary>
        public string AccountName
        {
            get { return _serviceHub.AccountName; }
        }

        public ChatRoomInfo Info
        {
            get { return _info; }
        }

        public string Name
        {
            get { return _info.Name; }
        }

        public ChatRoomType Type
        {
            get { return _info.Type; }
        }

        /// <summary>
        /// Set only inside Dispose under _stateLock and never reset, so once true every public
        /// operation throws or becomes a no-op.
        /// </summary>
        public bool IsDisposed 
        {
            get;
            private set;
        }

        /// <summary>
        /// Repeated calls on the same context return the same object with its ref count raised,
        /// instead of a new room. Throws once the hub is disposed, so callers must get a fresh hub
        /// after disconnect.
        /// </summary>
        public ChatRoom GetPerThreadChatRoom()
        {
            // The key is read before taking the lock because it identifies the calling thread's
            // current context, which the lock does not affect.
            SyncContextKey syncContextKey = SyncContextKey.Current;

            lock (_stateLock)
            {
                if (IsDisposed)
                {
                    throw new InvalidOperationException("Cannot access a disposed chat room hub.");
                }

                PerThreadChatRoom chatRoom;

                if (_perThreadChatRooms.TryGetValue(syncContextKey, out chatRoom))
                {
                    TraceExt.TraceInfo(
                        "CHAT",
                        string.Format(
                            "Incrementing ref-count for per-thread chat room " +
                            "(name={0}.{1}; thread-id={2})",
                            Name,
                            Type,
                            Thread.CurrentThread.ManagedThreadId));

                    chatRoom.IncrementRefCount();

                    return chatRoom;
                }

                return CreatePerThreadChatRoom(syncContextKey);
            }
        }

        /// <summary>
        /// The lock keeps Dispose from running between the disposed check and the forwarded call;
        /// the room name, not the info object, identifies the room to the service hub.
        /// </summary>
        public SynchronizedResult<bool?> Invite(string gvUserName)
        {            
            lock (_stateLock)
            {
                if (IsDisposed)
                {
                    throw new InvalidOperationException("Service disconnected.");
                }

                return _serviceHub.Invite(Name, gvUserName);
            }
        }

        /// <summary>
        /// Same pattern as Invite: throws after disposal, otherwise forwards the text and optional
        /// attachment under the room name.
        /// </summary>
        public SynchronizedResult<bool?> SendMessage(
            string                 text, 
            ChatMessageAttachment? attachment = null)
        {
            lock (_stateLock)
            {
                if (IsDisposed)
                {
                    throw new InvalidOperationException("Service disconnected.");
                }

                return _serviceHub.SendMessage(Name, text, attachment);
            }
        }

        /// <summary>
        /// Only queues the work, so it can be called from the refresh timer's thread pool thread
        /// without touching shared state there.
        /// </summary>
        internal void RefreshMembers()
        {
            _syncContext.Enqueue(RefreshMembersSync);
        }

        /// <summary>
        /// Called only from GetPerThreadChatRoom while _stateLock is held, after a lookup miss, so
        /// the Add below cannot hit a duplicate key.
        /// </summary>
        private PerThreadChatRoom CreatePerThreadChatRoom(SyncContextKey syncContextKey)
        {
            PerThreadChatRoom chatRoom = null;

            // Runs when the per-thread room is released. If that leaves the map empty it queues
            // OnAllListenersRemoved rather than disposing at once, so a room requested again
            // before the queued check runs keeps the hub alive. A key already gone, for example
            // after Dispose cleared the map, only logs a warning.
            Action disposeAction = () =>
            {
                lock (_stateLock)
                {
                    if (_perThreadChatRooms.Remove(syncContextKey))
                    {
                        TraceExt.TraceInfo(
                            "CHAT",
                            string.Format(
                                "Removed per-thread chat room " +
                                "(name={0}.{1}; thread-id={2})",
                                Name,
                                Type,
                                Thread.CurrentThread.ManagedThreadId));

                        if (_perThreadChatRooms.IsEmpty())
                        {
                            _syncContext.Enqueue(OnAllListenersRemoved);
                        }
                    }
                    else
                    {
                        TraceExt.TraceWarning(
                            "CHAT",
                            string.Format(
                                "A 'stray' per-thread chat room was released " +
                                "(name={0}.{1}; thread-id={2})",
                                Name,
                                Type,
                                Thread.CurrentThread.ManagedThreadId));
                    }
                }
            };

            TraceExt.TraceInfo(
                "CHAT",
                string.Format(
                    "Creating per-thread chat room " +
                    "(name={0}.{1}; thread-id={2})",
                    Name,
                    Type,
                    Thread.CurrentThread.ManagedThreadId));

            chatRoom = new PerThreadChatRoom(this, disposeAction);

            // Registered before initialization is posted, so the posted
            // InitializePerThreadChatRoom can confirm that this object is still the current entry.
            _perThreadChatRooms.Add(syncContextKey, chatRoom);

            // NOTE:  The below may result in a re-entrancy callback that
            //        fully disposes of this instance.

            SyncContextKeyHelpers.SafePost(
                _syncContext,
                InitializePerThreadChatRoom,
                syncContextKey,
                chatRoom);

            return chatRoom;
        }

        /// <summary>
        /// Runs on the shared context. It builds the initial message state and a full participants
        /// snapshot there, then posts them to the per-thread room on that room's own context.
        /// </summary>
        private void InitializePerThreadChatRoom(
            SyncContextKey syncContextKey, 
            PerThreadChatRoom chatRoom)
        {
            lock (_stateLock)
            {
                PerThreadChatRoom chatRoom2;
                // Skipped when the hub is disposed or the entry changed meanwhile. If the room was
                // released before this ran, the key is missing; if it was released and requested
                // again, a different object is stored, and that object's own posted initialization
                // handles it.
                if (!IsDisposed && _perThreadChatRooms.TryGetValue(syncContextKey, out chatRoom2) && (chatRoom2 == chatRoom))
                {
                    LiveCollectionMonitorUpdate<ChatQueries.ChatMessage>     messagesUpdate     = GetMessagesUpdate();
                    LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> participantsUpdate = GetFullParticipantsUpdate();

                    SyncContextKeyHelpers.SafePost(
                        syncContextKey.RealContext,
                        chatRoom.Initialize,
                        messagesUpdate,
                        participantsUpdate);
                }
            }
        }

        /// <summary>
        /// Checks emptiness again because a new per-thread room may have been added between queuing
        /// and running. Dispose ignores repeat calls, so a second queued check is harmless.
        /// </summary>
        private void OnAllListenersRemoved()
        {
            lock (_stateLock)
            {
                if (_perThreadChatRooms.IsEmpty())
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Does nothing after disposal or when no per-thread room exists. When a refresh is
        /// actually issued the timer is stopped, because the response handler re-arms it.
        /// </summary>
        private void RefreshMembersSync()
        {
            lock (_stateLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                if (_perThreadChatRooms.IsNonEmpty())
                {
                    IAsyncQueryResult<ChatQueries.ParticipantInfo> membersQuery = EnsureMembersQuery();

                    if (RefreshQuery(membersQuery))
                    {
                        StopRefreshTimer();
                    }
                }
            }
        }

        /// <summary>
        /// A due time of -1 (Timeout.Infinite) disables the one-shot timer without disposing it, so
        /// ScheduleMembersQueryRefresh can re-arm it with Change.
        /// </summary>
        private void StopRefreshTimer()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Change(-1, -1);
            }
        }

        /// <summary>
        /// Timer callback on a thread pool thread; it only queues a refresh onto the shared
        /// context.
        /// </summary>
        private void OnRefreshTimerCallback(object state)
        {
            RefreshMembers();
        }

        /// <summary>
        /// Joins the room on first use and subscribes to its updates; later calls reuse the monitor
        /// and return its current state. After disposal it returns an Error update instead of
        /// throwing, so initialization can still deliver something.
        /// </summary>
        private LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> GetMessagesUpdate()
        {
            if (IsDisposedWithSyncCheck)
            {
                return LiveCollectionMonitorUpdate<ChatQueries.ChatMessage>.Error("Service disconnected.");
            }

            if (_messageMonitor == null)
            {
                _messageMonitor         = _serviceHub.JoinChatRoom(Name);
                _messageMonitor.Update += OnMessagesUpdate;
            }

            return _messageMonitor.GetCurrentState();
        }

        /// <summary>
        /// Posts to the listener's own context, so UpdateMessages runs on the thread that owns that
        /// per-thread room.
        /// </summary>
        private void UpdateMessagesForListener(
            KeyValuePair<SyncContextKey, PerThreadChatRoom> listener,
            LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> messagesUpdate)
        {
            SyncContextKeyHelpers.SafePost(
                listener.Key.RealContext,
                listener.Value.UpdateMessages,
                messagesUpdate);
        }

        /// <summary>
        /// Conditional on DEBUG, so calls to it are dropped from release builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void TraceMessages(ChatQueries.ChatMessage[] items)
        {
            foreach (var item in items)
            {
            }
        }

        /// <summary>
        /// The lock keeps the map from changing during iteration; the same update instance is
        /// posted to every listener.
        /// </summary>
        private void UpdateMessagesForListeners(
            LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> messagesUpdate)
        {
            lock (_stateLock)
            {
                if (!IsDisposed)
                {
                    foreach (var listener in _perThreadChatRooms)
                    {
                        UpdateMessagesForListener(listener, messagesUpdate);
                    }
                }
            }
        }

        /// <summary>
        /// Events from a monitor other than the current one are ignored. After DisposeQueries nulls
        /// the field, late events from the disposed monitor fail this check.
        /// </summary>
        private void OnMessagesUpdate(
            LiveCollectionQueryMonitor<ChatQueries.ChatMessage> sender,
            LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> update)
        {
            if (!IsDisposedWithSyncCheck && (sender == _messageMonitor))
            {
                UpdateMessagesForListeners(update);
            }
        }

        /// <summary>
        /// Posts UpdateUserInfo to the listener's own context with the same userInfo instance for
        /// each listener.
        /// </summary>
        private void UpdateUserInfoForListener(
            KeyValuePair<SyncContextKey, PerThreadChatRoom> listener,
            ChatQueries.UserInfo userInfo)
        {
            SyncContextKeyHelpers.SafePost(
                listener.Key.RealContext,
                listener.Value.UpdateUserInfo,
                userInfo);
        }

        /// <summary>
        /// Forwards only the local account's info: the login must match AccountName ignoring case,
        /// and any other user's info is dropped. Does nothing after disposal.
        /// </summary>
        internal void UpdateLocalUserInfo(ChatQueries.UserInfo userInfo)
        {
            lock (_stateLock)
            {
                if (IsDisposed)
                {
                    return;
                }

                string accountName = AccountName;

                if (StringComparer.OrdinalIgnoreCase.Equals(accountName, userInfo.Login))
                {
                    foreach (var listener in _perThreadChatRooms)
                    {
                        UpdateUserInfoForListener(listener, userInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Created on first use and then reused; the Update handler stays attached until
        /// DisposeQueries. Called from GetFullParticipantsUpdate and
        /// OnMembersQueryResponseReceived.
        /// </summary>
        private LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> EnsureParticipantsMonitor()
        {
            if (_participantsMonitor == null)
            {
                _participantsMonitor         = _serviceHub.AdviseParticipants(Name);
                _participantsMonitor.Update += OnParticipantsUpdate;
            }

            return _participantsMonitor;
        }

        /// <summary>
        /// Lazily starts the members query; each response goes to OnMembersQueryResponseReceived,
        /// which fills _membersCache and re-arms the refresh timer.
        /// </summary>
        private IAsyncQueryResult<ChatQueries.ParticipantInfo> EnsureMembersQuery()
        {
            if (_membersQuery == null)
            {
                _membersQuery = _serviceHub.GetChatRoomParticipants(Name);
                _membersQuery.ResponseReceived += OnMembersQueryResponseReceived;
            }

            return _membersQuery;
        }

        /// <summary>
        /// Ensures both sources exist, which may start their downloads, and returns a Reset of
        /// whatever _participantsCache holds. Before any participant or member response has been
        /// merged, that is an empty Reset.
        /// </summary>
        private LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> GetFullParticipantsUpdate()
        {
            if (IsDisposedWithSyncCheck)
            {
                return LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>.Error("Service disconnected.");
            }

            IAsyncQueryResult<ChatQueries.ParticipantInfo>    membersQuery     = EnsureMembersQuery();
            LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> participantsMonitor = EnsureParticipantsMonitor();

            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> participantsUpdate =
                GetCurrentParticipantsStateUpdate(participantsMonitor, membersQuery);

            return participantsUpdate;
        }

        /// <summary>
        /// Status and message come from the participants monitor, downgraded to Error if the
        /// members query failed. Items are copied out of the cache with ToArray, so later cache
        /// changes do not alter the update.
        /// </summary>
        private LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> GetCurrentParticipantsStateUpdate(
            LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> participantsMonitor,
            IAsyncQueryResult<ChatQueries.ParticipantInfo> membersQuery)
        {
            SynchronizationStatus status       = participantsMonitor.Status;
            string                errorMessage = participantsMonitor.ErrorMessage;

            IncludeMembersQueryStatus(membersQuery, ref status, ref errorMessage);

            return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                LiveCollectionMonitorUpdateType.Reset,
                -1,
                _participantsCache.Values.ToArray(),
                status,
                errorMessage);
        }

        /// <summary>
        /// One posted delegate applies every update in order on the listener's context, so a
        /// removed, changed, added sequence arrives as a single unit of work.
        /// </summary>
        private void UpdateParticipantsForListener(
            KeyValuePair<SyncContextKey, PerThreadChatRoom> listener,
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>[] participantsUpdates)
        {
            SyncContextKeyHelpers.SafePost(
                listener.Key.RealContext,
                (LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>[] updates) =>
                {
                    for (int i = 0; i < updates.Length; ++i)
                    {
                        listener.Value.UpdateParticipants(updates[i]);
                    }
                },
                participantsUpdates);
        }

        /// <summary>
        /// The same array of updates is shared by all listeners; nothing is posted once the hub is
        /// disposed.
        /// </summary>
        private void UpdateParticipantsForListeners(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>[] participantsUpdates)
        {
            lock (_stateLock)
            {
                if (!IsDisposed)
                {
                    foreach (var listener in _perThreadChatRooms)
                    {
                        UpdateParticipantsForListener(listener, participantsUpdates);
                    }
                }
            }
        }

        /// <summary>
        /// If the given response already exists (by login) in the given
        /// cache.  The item is merged with the existing item and the
        /// existing is returned, otherwise <c>null</c> is returned.
        /// </summary>
        private static ChatQueries.ParticipantInfo UpdateCurrent(
            Dictionary<string, ChatQueries.ParticipantInfo> cache,
            ChatQueries.ParticipantInfo item,
            out bool isChanged)
        {
            ChatQueries.ParticipantInfo current;
            if (cache.TryGetValue(item.Login, out current))
            {
                // The cached object is merged in place; isChanged is whatever MergeWith reports.
                isChanged = current.MergeWith(item);
                return current;
            }

            isChanged = false;
            return null;
        }

        /// <summary>
        /// Keys by login, so a repeated login keeps the last one seen. Members are cloned so that
        /// later merges into cache entries do not alter the query's own items.
        /// </summary>
        private void AddMembers(IEnumerable<ChatQueries.ParticipantInfo> members)
        {
            foreach (ChatQueries.ParticipantInfo member in members)
            {
                Debug.Assert(member.IsMember != false);
                _membersCache[member.Login] = member.Clone();
            }
        }

        /// <summary>
        /// Lazily evaluated: every enumeration makes fresh clones. Callers use them as seed entries
        /// that can then be merged into without touching _membersCache.
        /// </summary>
        private IEnumerable<KeyValuePair<string, ChatQueries.ParticipantInfo>> GetMemberClones()
        {
            return _membersCache.Select(memberItem =>
                new KeyValuePair<string, ChatQueries.ParticipantInfo>(memberItem.Key, memberItem.Value.Clone()));
        }

        /// <summary>
        /// Equal only when the counts match and every incoming member is found by login with an
        /// equal cached entry. Example: cache {a, b} against [a, b'] where b' differs from b gives
        /// false.
        /// </summary>
        private bool IsSameMembersCollection(ChatQueries.ParticipantInfo[] members)
        {
            if (_membersCache.Count == members.Length)
            {
                foreach (ChatQueries.ParticipantInfo member in members)
                {
                    Debug.Assert(member.IsMember != false);

                    ChatQueries.ParticipantInfo cached;
                    if (!_membersCache.TryGetValue(member.Login, out cached))
                    {
                        return false;
                    }

                    if (!cached.Equals(member))
                    {
                        return false;
                    }
                }

                return true; // they are the same
            }

            return false; // counts are different
        }

        /// <summary>
        /// Returns true only when the members cache changed. A successful download with a different
        /// member set replaces the cache; an error clears it, and reports a change only if it held
        /// anything; pending or identical results return false.
        /// </summary>
        private bool UpdateMembersCache(IAsyncQueryResult<ChatQueries.ParticipantInfo> members)
        {
            if (members.DownloadStatus == DownloadStatus.OK)
            {
                ChatQueries.ParticipantInfo[] items = members.ToArray();

                // NOTE:  We could use "as" here--if it happens to be the case that the
                //        query result is an immeditae for this particular type of query.
                //        However, since it isn't very expensive, we'll go through contstructing
                //        any array instead and probably leave it that way.

                if (!IsSameMembersCollection(items))
                {
                    _membersCache.Clear();
                    AddMembers(items);

                    return true; // members cache was updated
                }
            }
            else if (members.DownloadStatus == DownloadStatus.Error)
            {
                bool shouldFireUpdate = _membersCache.IsNonEmpty();
                _membersCache.Clear();
                return shouldFireUpdate;
            }

            return false; // members not ready or did not change
        }

        /// <summary>
        /// On a participants error the cache is rebuilt from members alone when the members query
        /// is OK, and sent as a Reset with Error status and the original message, so listeners
        /// still see the member list. Otherwise the error update passes through unchanged.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleErrorUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            _participantsCache.Clear();

            if (Helpers.IsOK(_membersQuery))
            {
                IEnumerable<KeyValuePair<string, ChatQueries.ParticipantInfo>> memberClones = GetMemberClones();

                _participantsCache.AddRange(memberClones);

                return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                    LiveCollectionMonitorUpdateType.Reset,
                    -1,
                    _participantsCache.Values.ToArray(),
                    SynchronizationStatus.Error,
                    update.ErrorMessage).AsEnumerable();
            }

            return update.AsEnumerable();
        }

        /// <summary>
        /// Existing logins are merged and reported as changed only when the merge altered them; new
        /// logins are inserted as clones and reported as added. The lists start null and are
        /// created on first use by Add.
        /// </summary>
        private void AddOrUpdateParticipants(IEnumerable<ChatQueries.ParticipantInfo> items,
            ref List<ChatQueries.ParticipantInfo> added, 
            ref List<ChatQueries.ParticipantInfo> changed)
        {
            foreach (ChatQueries.ParticipantInfo item in items)
            {
                bool isChanged;
                ChatQueries.ParticipantInfo current = UpdateCurrent(_participantsCache, item, out isChanged);
                if (current != null)
                {
                    if (isChanged)
                    {
                        Add(ref changed, current);
                    }
                }
                else
                {
                    _participantsCache[item.Login] = current = item.Clone();
                    Add(ref added, current);
                }
            }
        }

        /// <summary>
        /// Collects first and removes afterwards, because a Dictionary cannot be modified while it
        /// is being enumerated. removed may still be null here, which Safe handles.
        /// </summary>
        private void RemoveParticipantsNotPresentInCache(
            IDictionary<string, ChatQueries.ParticipantInfo> itemsCache,
            ref List<ChatQueries.ParticipantInfo> removed)
        {
            foreach (var keyValueItem in _participantsCache)
            {
                if (!itemsCache.ContainsKey(keyValueItem.Key))
                {
                    Add(ref removed, keyValueItem.Value);
                }
            }

            foreach (ChatQueries.ParticipantInfo removedItem in removed.Safe())
            {
                _participantsCache.Remove(removedItem.Login);
            }
        }

        /// <summary>
        /// Turns a full reset into deltas. The target set is member clones merged with the reset
        /// items by login. Example: cache {a, b}, members {a}, reset [c] gives target {a, c}; b is
        /// removed, c added, and a reported as changed only if merging altered it.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleResetUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            List<ChatQueries.ParticipantInfo> added   = null;
            List<ChatQueries.ParticipantInfo> changed = null;
            List<ChatQueries.ParticipantInfo> removed = null;

            Dictionary<string, ChatQueries.ParticipantInfo> itemsCache =
                new Dictionary<string, ChatQueries.ParticipantInfo>(StringComparer.OrdinalIgnoreCase);

            IEnumerable<KeyValuePair<string, ChatQueries.ParticipantInfo>> memberClones = GetMemberClones();

            itemsCache.AddRange(memberClones);

            foreach (ChatQueries.ParticipantInfo item in update.Items)
            {
                bool isChanged;
                ChatQueries.ParticipantInfo current = UpdateCurrent(itemsCache, item, out isChanged);
                if (current == null)
                {
                    // New logins go in as clones; matching ones were merged into the member clone
                    // in place by UpdateCurrent.
                    itemsCache[item.Login] = item.Clone();
                }
            }

            RemoveParticipantsNotPresentInCache(itemsCache, ref removed);

            AddOrUpdateParticipants(itemsCache.Values, ref added, ref changed);

            return GenerateUpdates(update, removed, changed, added);
        }

        /// <summary>
        /// Added and changed participants are handled alike: merge by login or insert a clone. No
        /// removals are produced.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleItemAddedOrUpdated(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            List<ChatQueries.ParticipantInfo> added   = null;
            List<ChatQueries.ParticipantInfo> changed = null;

            AddOrUpdateParticipants(update.Items, ref added, ref changed);

            return GenerateUpdates(update, null, changed, added);
        }

        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleItemAddedUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            return HandleItemAddedOrUpdated(update);
        }

        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleItemChangedUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            return HandleItemAddedOrUpdated(update);
        }

        /// <summary>
        /// A departing participant who is still a member stays in the cache with InRoomSetter set
        /// to 0 and is reported as changed. A non-member is dropped and reported as removed using
        /// the incoming item. Logins not in the cache are ignored.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> HandleItemRemovedUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            List<ChatQueries.ParticipantInfo> removed = null;
            List<ChatQueries.ParticipantInfo> changed = null;

            foreach (ChatQueries.ParticipantInfo item in update.Items)
            {
                ChatQueries.ParticipantInfo current;
                if (_participantsCache.TryGetValue(item.Login, out current))
                {
                    ChatQueries.ParticipantInfo member;
                    if (_membersCache.TryGetValue(item.Login, out member))
                    {
                        current.InRoomSetter = 0;

                        Add(ref changed, current);
                    }
                    else
                    {
                        _participantsCache.Remove(item.Login);

                        Add(ref removed, item);
                    }
                }
            }

            // A departure may mean a membership change, so a members refresh is requested and the
            // timer is stopped if it started.
            if (RefreshQuery(_membersQuery))
            {
                StopRefreshTimer();
            }

            return GenerateUpdates(update, removed, changed, null);
        }

        /// <summary>
        /// Dispatches on update type and returns the deltas to send; any other type throws
        /// NotSupportedException.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> UpdateParticipantsCache(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            switch (update.UpdateType)
            {
                case LiveCollectionMonitorUpdateType.Error      : return HandleErrorUpdate(update);
                case LiveCollectionMonitorUpdateType.Reset      : return HandleResetUpdate(update);
                case LiveCollectionMonitorUpdateType.ItemAdded  : return HandleItemAddedUpdate(update);
                case LiveCollectionMonitorUpdateType.ItemChanged: return HandleItemChangedUpdate(update);
                case LiveCollectionMonitorUpdateType.ItemRemoved: return HandleItemRemovedUpdate(update);
            }
            throw new NotSupportedException("Unknown LiveCollectionMonitorUpdateType.");
        }

        /// <summary>
        /// An iterator: the cache is changed only as the result is enumerated, which is why callers
        /// materialise it with ToArray. Every output update carries the incoming status, downgraded
        /// to Error if the members query failed.
        /// </summary>
        private IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> GetCombinedParticipantUpdates(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> participantsUpdate,
            IAsyncQueryResult<ChatQueries.ParticipantInfo>           membersQuery)
        {
            SynchronizationStatus status       = participantsUpdate.Status;
            string                errorMessage = participantsUpdate.ErrorMessage;

            IncludeMembersQueryStatus(membersQuery, ref status, ref errorMessage);

            foreach (LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update in
                UpdateParticipantsCache(participantsUpdate))
            {
                yield return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                    update.UpdateType,
                    -1,
                    update.Items,
                    status,
                    errorMessage);
            }
        }

        /// <summary>
        /// Only a failed members query changes anything. An existing error message is kept, and the
        /// members query's description fills in only when there is none. A null query is ignored.
        /// </summary>
        private static void IncludeMembersQueryStatus(
            IAsyncQueryResult<ChatQueries.ParticipantInfo>    membersQuery,
            ref SynchronizationStatus status,
            ref string                errorMessage)
        {
            if ((membersQuery != null) && (membersQuery.DownloadStatus == DownloadStatus.Error))
            {
                status       = SynchronizationStatus.Error;
                errorMessage = errorMessage ?? membersQuery.ErrorDescription?.ToString();
            }
        }

        /// <summary>
        /// Adds, removals and resets may change membership, and so does a change that reports any
        /// participant as Disconnected; other changes do not trigger a refresh. Items may be null,
        /// which Safe handles.
        /// </summary>
        private static bool ShouldRefreshMembers(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            if ((update.UpdateType == LiveCollectionMonitorUpdateType.ItemAdded)   ||
                (update.UpdateType == LiveCollectionMonitorUpdateType.ItemRemoved) ||
                (update.UpdateType == LiveCollectionMonitorUpdateType.Reset))
            {
                return true;
            }
            else if (update.UpdateType == LiveCollectionMonitorUpdateType.ItemChanged)
            {
                if (update.Items.Safe().Any(participantInfo => participantInfo.Presence == ChatQueries.Presence.Disconnected))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Conditional on DEBUG, so calls to it are dropped from release builds.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugWriteUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            if (update.Items.IsNonEmpty())
            {
                int index = 0;
                foreach (ChatQueries.ParticipantInfo item in update.Items)
                {
                }
            }
        }

        /// <summary>
        /// DEBUG-only; logs a warning only for Error updates and ignores every other type.
        /// </summary>
        [Conditional("DEBUG")]
        private static void TraceUpdate(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            switch (update.UpdateType)
            {
                case LiveCollectionMonitorUpdateType.Error      : TraceExt.TraceWarning("CHAT", "PARTICIPANT_UPDATE - ERROR: " + (update.ErrorMessage ?? "<n/a>")); break;
            }
        }

        /// <summary>
        /// Ignores stale monitors, ensures the members query exists, converts the update into cache
        /// deltas, posts them to every listener, then refreshes members when the update could have
        /// changed membership.
        /// </summary>
        private void OnParticipantsUpdate(
            LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> sender, 
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            if (!IsDisposedWithSyncCheck && (sender == _participantsMonitor))
            {
                IAsyncQueryResult<ChatQueries.ParticipantInfo> membersQuery = EnsureMembersQuery();

                LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>[] participantsUpdates =
                    GetCombinedParticipantUpdates(update, membersQuery).ToArray();

                UpdateParticipantsForListeners(participantsUpdates);

                if (ShouldRefreshMembers(update) && RefreshQuery(membersQuery))
                {
                    StopRefreshTimer();
                }
            }
        }

        /// <summary>
        /// The timer is one-shot (period -1): created on first use, re-armed otherwise. Each
        /// members response schedules the next poll 10 seconds later, so polling continues only
        /// while responses keep arriving.
        /// </summary>
        private void ScheduleMembersQueryRefresh()
        {
            if (_refreshTimer == null)
            {
                _refreshTimer = new Timer(OnRefreshTimerCallback, null, MembersRefreshInterval, -1);
            }
            else
            {
                _refreshTimer.Change(MembersRefreshInterval, -1);
            }
        }

        /// <summary>
        /// DEBUG-only tracing of a members query result or its error.
        /// </summary>
        [Conditional("DEBUG")]
        private static void TraceResult(IAsyncQueryResult<ChatQueries.ParticipantInfo> query)
        {
            if (Helpers.IsOK(query))
            {
                int index = 0;
                foreach (ChatQueries.ParticipantInfo item in query)
                {
                    TraceExt.TraceVerbose("CHAT", string.Format("MEMBERS_QUERY - RESULT ({0}) @ {1}", item, index++));
                }
            }
            else if (Helpers.IsError(query))
            {
                TraceExt.TraceWarning("CHAT", "MEMBERS_QUERY - ERROR: " + (Helpers.ToStringSafe(query.ErrorDescription) ?? "<n/a>"));
            }
        }

        /// <summary>
        /// Participants are recomputed only when the member set actually changed, by feeding the
        /// monitor's current state through the normal merge path. The refresh timer is re-armed on
        /// every response, including errors and unchanged results.
        /// </summary>
        private void OnMembersQueryResponseReceived(IAsyncQueryResult<ChatQueries.ParticipantInfo> query)
        {
            if (!IsDisposedWithSyncCheck && (query == _membersQuery))
            {
                bool useCompleteMemberSet = UpdateMembersCache(_membersQuery);

                if (useCompleteMemberSet)
                {
                    LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo> participantsMonitor = EnsureParticipantsMonitor();

                    // NOTE: There are times when the fact that the members list downloaded means that
                    //       we won't notice an error from the participants list because of the following:
                    //
                    //       (1) The participants list papers over any error because it always sends a 'reset' message.
                    //       (2) The response above is based exclusively on the members list, not the state of the participant list.
                    //
                    //       An example is that if the service forbids bad words in messages, then we won't be able to join a room
                    //       with a bad name in it.  The members list still downloads (complete with our name), but the participant
                    //       list should report an error.

                    LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>[] items =
                        GetCombinedParticipantUpdates(participantsMonitor.GetCurrentState(), _membersQuery).ToArray();

                    // The deltas can be empty when the merge changed nothing; nothing is posted
                    // then.
                    if (items.Length > 0)
                    {
                        UpdateParticipantsForListeners(items);
                    }
                }

                ScheduleMembersQueryRefresh();
            }
        }

        /// <summary>
        /// Posts Disconnect to the listener's own context, so each per-thread room sees the
        /// disconnect on its own thread.
        /// </summary>
        private void DisconnectListener(KeyValuePair<SyncContextKey, PerThreadChatRoom> listener)
        {
            SyncContextKeyHelpers.SafePost(listener.Key.RealContext, listener.Value.Disconnect);
        }

        [Conditional("DEBUG")]
        private void AssertContext()
        {
        }

        /// <summary>
        /// Reads IsDisposed without taking _stateLock.
        /// </summary>
        private bool IsDisposedWithSyncCheck
        {
            get
            {
                return IsDisposed;
            }
        }

        /// <summary>
        /// Each source is disposed, unsubscribed and nulled, so later events fail their sender
        /// checks and the next Ensure call would create new ones. Both caches are emptied.
        /// </summary>
        private void DisposeQueries()
        {
            if (_messageMonitor != null)
            {
                _messageMonitor.Dispose();
                _messageMonitor.Update -= OnMessagesUpdate;
                _messageMonitor         = null;
            }

            if (_participantsMonitor != null)
            {
                _participantsMonitor.Dispose();
                _participantsMonitor.Update -= OnParticipantsUpdate;
                _participantsMonitor         = null;
            }

            if (_membersQuery != null)
            {
                _membersQuery.Dispose();
                _membersQuery.ResponseReceived -= OnMembersQueryResponseReceived;
                _membersQuery = null;
            }

            _participantsCache.Clear();
            _membersCache.Clear();
        }

        /// <summary>
        /// The timer is disposed on every call, while the rest runs only once. The map is cleared
        /// in a finally block even if posting a disconnect throws, so later releases of per-thread
        /// rooms only log the stray warning.
        /// </summary>
        public void Dispose()
        {
            lock (_stateLock)
            {
                if (_refreshTimer != null)
                {
                    _refreshTimer.Dispose();
                    _refreshTimer = null;
                }

                if (!IsDisposed)
                {
                    IsDisposed = true;

                    try
                    {
                        foreach (var listener in _perThreadChatRooms)
                        {
                            DisconnectListener(listener);
                        }
                    }
                    finally
                    {
                        _perThreadChatRooms.Clear();
                    }

                    _syncContext.TryExecuteSynchronously(DisposeQueries);

                    // The owner callback runs while _stateLock is still held.
                    if (_onDisposedAction != null)
                    {
                        _onDisposedAction(this);
                    }

                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Clears the owner callback first, so the Dispose that follows tears everything down
        /// without notifying the owner. If the hub is already disposed, only the callback is
        /// cleared.
        /// </summary>
        public void Disconnect()
        {
            lock (_stateLock)
            {
                _onDisposedAction = null;
                Dispose();
            }
        }

        /// <summary>
        /// Returns true only when a refresh was actually issued; callers then stop the timer, which
        /// the next response re-arms.
        /// </summary>
        private static bool RefreshQuery<T>(
            IAsyncQueryResult<T> query) 
        {
            if ((query != null) && ChatServiceHub.CanRefreshQuery(query))
            {
                query.Refresh();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the list on first use, so a null list means nothing was collected.
        /// </summary>
        private static void Add(
            ref List<ChatQueries.ParticipantInfo> list,
            ChatQueries.ParticipantInfo item)
        {
            (list ?? (list = new List<ChatQueries.ParticipantInfo>())).Add(item);
        }

        /// <summary>
        /// Yields up to three updates in the order removed, changed, added, skipping null or empty
        /// lists. Status and message are copied from the source update, and the index is always -1.
        /// </summary>
        private static IEnumerable<LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>> GenerateUpdates(
            LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update,
            IList<ChatQueries.ParticipantInfo>                       removed,
            IList<ChatQueries.ParticipantInfo>                       changed,
            IList<ChatQueries.ParticipantInfo>                       added)
        {
            if (removed.IsNonEmpty())
            {
                yield return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                    LiveCollectionMonitorUpdateType.ItemRemoved,
                    -1,
                    removed.ToArray(),
                    update.Status,
                    update.ErrorMessage);
            }

            if (changed.IsNonEmpty())
            {
                yield return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                    LiveCollectionMonitorUpdateType.ItemChanged,
                    -1,
                    changed.ToArray(),
                    update.Status,
                    update.ErrorMessage);
            }

            if (added.IsNonEmpty())
            {
                yield return new LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo>(
                    LiveCollectionMonitorUpdateType.ItemAdded,
                    -1,
                    added.ToArray(),
                    update.Status,
                    update.ErrorMessage);
            }
        }

        /// <summary>
        /// Guards the per-thread map, the disposed flag, the refresh timer and iteration over
        /// listeners.
        /// </summary>
        private readonly object _stateLock = new object();
        private readonly ThreadPoolSynchronizationContext _syncContext;
        private readonly ChatServiceHub                _serviceHub;
        private readonly ChatRoomInfo                  _info;
        private readonly Dictionary<SyncContextKey, PerThreadChatRoom> _perThreadChatRooms;
        /// <summary>
        /// The merged participants view sent to listeners, keyed by login ignoring case; entries
        /// are clones that are merged in place.
        /// </summary>
        private readonly Dictionary<string, ChatQueries.ParticipantInfo> _participantsCache =
            new Dictionary<string, ChatQueries.ParticipantInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Clones of the last successful members download, keyed by login ignoring case; cleared on
        /// a members error and in DisposeQueries.
        /// </summary>
        private readonly Dictionary<string, ChatQueries.ParticipantInfo> _membersCache =
            new Dictionary<string, ChatQueries.ParticipantInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Not readonly because Disconnect clears it before disposing.
        /// </summary>
        private Action<ChatRoomHub>                    _onDisposedAction;

        /// <summary>
        /// These three are created lazily by their Ensure or Get methods and nulled by
        /// DisposeQueries; their event handlers compare against these fields to drop stale events.
        /// </summary>
        private IAsyncQueryResult<ChatQueries.ParticipantInfo>              _membersQuery;
        private LiveCollectionQueryMonitor<ChatQueries.ParticipantInfo>     _participantsMonitor;
        private LiveCollectionQueryMonitor<ChatQueries.ChatMessage>         _messageMonitor;

        /// <summary>
        /// One-shot timer that polls the members query; created by ScheduleMembersQueryRefresh and
        /// disposed in Dispose.
        /// </summary>
        private Timer            _refreshTimer;
        /// <summary>
        /// Milliseconds, used as the timer due time.
        /// </summary>
        private const int        MembersRefreshInterval = 10 * 1000; // 10 seconds
    }
}
