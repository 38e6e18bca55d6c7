/*
 * Wraps the objects handed out by an inner connection. Each nested wrapper holds a Real instance,
 * forwards its members to it, and adds reference counting, one-time disposal and event relaying.
 * Events are relayed lazily: the shared AddHandler helper subscribes a wrapper to its real object
 * when the first handler is added, and RemoveHandler unsubscribes it when the last one is removed.
 * SyncStatusWrapper tracks synchronization status on top of that relay. The chat service caches
 * joined rooms by ChatRoomInfo, so repeated joins share one refcounted wrapper. Dispose tears a
 * wrapper down only when its count reaches zero, while the finalizer and ForceDispose ignore the
 * count.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data
{
    public partial class MarketConnectionWrapper : MarketConnection,
        WrappableMarketConnection, HibernatableMarketConnection,
        TimeSeriesFacet, SymbolTreeFacet, SymbolSearchFacet, CredentialsFacet, CredentialsProviderFacet,
        ChangePasswordFacet, AuthTokenProviderFacet, IdentityProviderFacet,
        UnitFacet, OptionChainModelFacet, ProductIdFacet, UserDefinedSymbolsFacet, LiveExchangeRateSourceListFacet,
        CurveFacet, ServerConnectionFacet, StatusFacet, QuoteFacet, DynamicQuoteFacet, QuoteChainFacet,
        NewsFacet, PriceFormatFacet, OptionAnalyticsFacet, OptionChainAnalyticsFacet, SymbolChainFacet,
        RootSymbolsFacet, AlertsFacet, PermissionedComponentsFacet, ExchangesFacet, DataProvidersFacet,
        VolumeAtPriceFacet, LocalSymbolsFacet, UploadPriceFacet, ChatFacet, HolidaysFacet, HistoryPreviewFacet,
        LiveTableFacet,
        SymbolPropertiesFacet,
        CalendarsFacet,
        GeospatialFacet,
        DataHubSymbolsFacet,
        DataHubChainFacet,
        DataHubMetadataFacet,
        FieldSetFacet,
        NativeFrequencyFacet
    {
        #region Chat
        /// <summary>
        /// Passes the real invitation collection to the generic read-only collection wrapper, which
        /// supplies all of the behaviour. ChatServiceWrapper creates it lazily.
        /// </summary>
        private class ChatInvitationsWrapper : ReadOnlyCollectionChangedSyncStatusWrapper<ChatInvitations, ChatRoomInvitation>, ChatInvitations
        {
            public ChatInvitationsWrapper(ChatInvitations real)
                : base(real)
            {
            }
        }
        /// <summary>
        /// Wraps a room's message collection. ChatRoomWrapper creates it on first access to
        /// Messages and disposes it together with the room.
        /// </summary>
        private class ChatRoomMessagesWrapper : ReadOnlyCollectionChangedSyncStatusWrapper<ChatRoomMessages, ChatMessage>, ChatRoomMessages
        {
            public ChatRoomMessagesWrapper(ChatRoomMessages real)
                : base(real)
            {
            }
        }
        /// <summary>
        /// Wraps a room's participant collection. ChatRoomWrapper creates it on first access to
        /// Participants and disposes it together with the room.
        /// </summary>
        private class ChatRoomParticipantsWrapper : ReadOnlyCollectionChangedSyncStatusWrapper<ChatRoomParticipants, ChatRoomParticipant>, ChatRoomParticipants
        {
            public ChatRoomParticipantsWrapper(ChatRoomParticipants real)
                : base(real)
            {
            }
        }
        /// <summary>
        /// Forwards a joined chat room to the real room. ChatServiceWrapper shares one instance
        /// between all joins of the same ChatRoomInfo and counts them through the reference count.
        /// </summary>
        private class ChatRoomWrapper : SyncStatusWrapper<ChatRoom>, ChatRoom
        {
            /// <summary>
            /// Stays null until Messages is first read, so OnDispose disposes it only if it was
            /// created.
            /// </summary>
            private ChatRoomMessagesWrapper _chatRoomMessagesWrapper;
            private ChatRoomParticipantsWrapper _chatRoomParticipantsWrapper;

            /// <summary>
            /// The false argument is disconnectOnStable, so status changes keep flowing for the
            /// life of the room. The real room is still disposed with the wrapper, because the base
            /// chain uses the disposeReal overload that passes true.
            /// </summary>
            public ChatRoomWrapper(ChatRoom real)
                : base(real, false)
            {
            }

            public string Name => Real.Name;

            public ChatRoomType Type => Real.Type;

            public bool? Connected => Real.Connected;

            /// <summary>
            /// Reads Real.Messages only once, on first access. Every later call returns the same
            /// wrapper, so callers must not dispose it themselves.
            /// </summary>
            public ChatRoomMessages Messages => _chatRoomMessagesWrapper ?? (_chatRoomMessagesWrapper = new ChatRoomMessagesWrapper(Real.Messages));

            /// <summary>
            /// Built lazily, like Messages, and cached for the life of the room wrapper.
            /// </summary>
            public ChatRoomParticipants Participants => _chatRoomParticipantsWrapper ??
                (_chatRoomParticipantsWrapper = new ChatRoomParticipantsWrapper(Real.Participants));

            public SynchronizedResult<bool?> Invite(string gvUserName)
            {
                // Passes straight through. The synchronized result comes from the real room and is
                // not wrapped.
                return Real.Invite(gvUserName);
            }

            public SynchronizedResult<bool?> SendMessage(string text, ChatMessageAttachment? attachment = null)
            {
                return Real.SendMessage(text, attachment);
            }

            /// <summary>
            /// Disposes the child wrappers before the base class releases the real room and its
            /// event subscription. On the finalizer path (disposing false) the children are left to
            /// their own finalizers.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing)
                {
                    _chatRoomMessagesWrapper?.Dispose();
                    _chatRoomParticipantsWrapper?.Dispose();
                }
                base.OnDispose(disposing);
            }
        }
        /// <summary>
        /// Forwards the chat service and keeps a cache of joined rooms. JoinChatRoom hands out one
        /// refcounted wrapper for each ChatRoomInfo.
        /// </summary>
        private class ChatServiceWrapper : SyncStatusWrapper<ChatService>, ChatService
        {
            private ChatRoomsWrapper _chatRoomsWrapper;
            private ChatInvitationsWrapper _chatInvitationsWrapper;
            /// <summary>
            /// Holds each live room wrapper keyed by the info it was joined with. An entry is
            /// removed by that wrapper's OnDisposedAction once its reference count falls to zero.
            /// </summary>
            private readonly Dictionary<ChatRoomInfo, ChatRoomWrapper> _chatRoomWrappers;

            public ChatServiceWrapper(ChatService real)
                : base(real, false)
            {
                _chatRoomWrappers = new Dictionary<ChatRoomInfo, ChatRoomWrapper>();
            }

            public string AccountName => Real.AccountName;

            public string ScreenName => Real.ScreenName;

            public string Avatar => Real.Avatar;

            public Color? Color => Real.Color;

            /// <summary>
            /// Built on first access and reused afterwards; this service's OnDispose disposes it.
            /// </summary>
            public ChatRooms AvailableRooms => _chatRoomsWrapper ?? (_chatRoomsWrapper = new ChatRoomsWrapper(Real.AvailableRooms));

            /// <summary>
            /// Built lazily over Real.ChatInvitations and disposed with the service.
            /// </summary>
            public ChatInvitations ChatInvitations => _chatInvitationsWrapper ?? (_chatInvitationsWrapper = new ChatInvitationsWrapper(Real.ChatInvitations));

            public SynchronizedResult<bool?> CreateChatRoom(string name)
            {
                return Real.CreateChatRoom(name);
            }

            public SynchronizedResult<string> CreatePrivateChatRoom()
            {
                // The generated room name comes back inside the synchronized result from the real
                // service.
                return Real.CreatePrivateChatRoom();
            }

            public SynchronizedResult<bool?> DeleteChatRoom(string name)
            {
                return Real.DeleteChatRoom(name);
            }

            /// <summary>
            /// Calls Real.JoinChatRoom only on the first join of a given info. For example, joining
            /// the same info twice gives one wrapper with RefCount 2. The first Dispose lowers the
            /// count to 1 and the room stays cached. The second Dispose lowers it to 0, disposes
            /// the room and removes the entry.
            /// </summary>
            public ChatRoom JoinChatRoom(ChatRoomInfo roomInfo)
            {
                // NOTE: We need to have to separate cache of chat rooms because there is 'PrivateRoom' chat room which merely has different name in each chat instance.
                if (_chatRoomWrappers.TryGetValue(roomInfo, out ChatRoomWrapper chatRoomWrapper))
                {
                    // A repeat join takes one more reference, so every caller of JoinChatRoom must
                    // call Dispose exactly once.
                    chatRoomWrapper.IncrementRefCount();
                }
                else
                {
                    // The callback runs only on a disposing teardown, after the wrapper is marked
                    // disposed, and drops this info from the cache. A later join with the same
                    // info then creates a fresh real room.
                    chatRoomWrapper = new ChatRoomWrapper(Real.JoinChatRoom(roomInfo))
                    {
                        OnDisposedAction = () => _chatRoomWrappers.Remove(roomInfo)
                    };
                    _chatRoomWrappers[roomInfo] = chatRoomWrapper;
                }
                return chatRoomWrapper;
            }

            public SynchronizedResult<bool?> UpdateInfo(string screenName, string avatar, Color? color)
            {
                return Real.UpdateInfo(screenName, avatar, color);
            }

            /// <summary>
            /// Tears down the lazily created collection wrappers and every cached room when the
            /// service is disposed explicitly. On the finalizer path nothing here is touched.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing)
                {
                    _chatRoomsWrapper?.Dispose();
                    _chatInvitationsWrapper?.Dispose();
                    // Each room's OnDisposedAction removes its own entry from _chatRoomWrappers,
                    // so the values are copied to an array first. This keeps the dictionary from
                    // changing while it is being enumerated.
                    _chatRoomWrappers.Values.ToArray().DisposeAll();
                    // Empties whatever entries remain after the rooms have been disposed.
                    _chatRoomWrappers.Clear();
                }
                base.OnDispose(disposing);
            }
        }
        #endregion

        /// <summary>
        /// Uses the default disposeReal of true, so the real preview result is disposed when the
        /// last reference goes. Property-change events are relayed by the base class.
        /// </summary>
        private class HistoryPreviewResultWrapper : NotifyPropertyChangedWrapper<HistoryPreviewResult>, HistoryPreviewResult
        {
            public HistoryPreviewResultWrapper(HistoryPreviewResult real)
                : base(real)
            {
            }

            public TimeSeries Bars => Real.Bars;
        }

        #region LiveTable
        /// <summary>
        /// Forwards a live table to the real table and relays its TableChanged event. The real
        /// table is subscribed to only while this wrapper has at least one handler.
        /// </summary>
        private class LiveTableWrapper : SyncStatusWrapper<LiveTable>, LiveTable
        {
            /// <summary>
            /// Holds the caller-side handler list. It is null whenever the wrapper is not
            /// subscribed to Real.TableChanged.
            /// </summary>
            private event Action _tableChanged;

            public LiveTableWrapper(LiveTable real)
                : base(real, false)
            {
            }

            public event Action TableChanged
            {
                add
                {
                    // Subscribes to the real table only when this add turns an empty list into a
                    // non-empty one. Further handlers just join the local list.
                    _tableChanged = AddHandler(value, _tableChanged, () => Real.TableChanged += OnRealTableChanged);
                }

                remove
                {
                    // Unsubscribes from the real table only when the removal empties the list.
                    // Removing a handler that was never added leaves everything unchanged.
                    _tableChanged = RemoveHandler(value, _tableChanged, () => Real.TableChanged -= OnRealTableChanged);
                }
            }

            public ReadOnlyMap<string, object> Metadata => Real.Metadata;

            public int Rows => Real.Rows;

            public int Columns => Real.Columns;

            /// <summary>
            /// Every data and column accessor below reads the real table directly, so row and
            /// column indices follow the real table's ranges.
            /// </summary>
            public object GetRowKey(int row)
            {
                return Real.GetRowKey(row);
            }

            public object GetValue(int row)
            {
                return Real.GetValue(row);
            }

            public bool ContainsColumn(string column)
            {
                return Real.ContainsColumn(column);
            }

            public string GetColumnName(int columnIndex)
            {
                return Real.GetColumnName(columnIndex);
            }

            public Type GetColumnType(int columnIndex)
            {
                return Real.GetColumnType(columnIndex);
            }

            public int? GetColumnPrecision(int columnIndex)
            {
                return Real.GetColumnPrecision(columnIndex);
            }

            public int? GetColumnKey(int columnIndex)
            {
                return Real.GetColumnKey(columnIndex);
            }

            public TableColumnKind GetColumnKind(int columnIndex)
            {
                return Real.GetColumnKind(columnIndex);
            }

            public TableColumnInfo GetColumnInfo(int columnIndex)
            {
                return Real.GetColumnInfo(columnIndex);
            }

            public bool TryGetColumnInfo(string columnName, out TableColumnInfo columnInfo)
            {
                return Real.TryGetColumnInfo(columnName, out columnInfo);
            }

            public T Get<T>(int row, int columnIndex)
            {
                return Real.Get<T>(row, columnIndex);
            }

            public object GetSlow(int row, int columnIndex)
            {
                return Real.GetSlow(row, columnIndex);
            }

            public bool TryGetSlow(object key, string columnName, out object value)
            {
                return Real.TryGetSlow(key, columnName, out value);
            }

            public IndexedTableAccessor GetIndexedAccessor(string indexColumn)
            {
                return Real.GetIndexedAccessor(indexColumn);
            }

            /// <summary>
            /// Detaches from the real table only on explicit disposal, and only if a subscription
            /// exists. During finalization the real table is left alone, but the local handler list
            /// is still cleared.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing && _tableChanged != null)
                {
                    Real.TableChanged -= OnRealTableChanged;
                }
                _tableChanged = null;
                base.OnDispose(disposing);
            }

            /// <summary>
            /// Re-raises the event to this wrapper's own subscribers. The null check covers a
            /// change arriving after the last handler was removed.
            /// </summary>
            private void OnRealTableChanged()
            {
                _tableChanged?.Invoke();
            }
        }
        #endregion

        /// <summary>
        /// The base class gets the real object as a plain synchronized result. The same object is
        /// also kept in its calendar-specific type so the calendar, start date and end date can be
        /// forwarded.
        /// </summary>
        private sealed class CalendarDaysResultWrapper : SyncResultWrapper<ReadOnlyArray<CalendarDayInfo>>, CalendarDaysResult
        {
            private readonly CalendarDaysResult _real;

            public CalendarDaysResultWrapper(CalendarDaysResult real)
                : base(real)
            {
                _real = real;
            }

            public CalendarEntity CalendarSymbol => _real.CalendarSymbol;

            public Date StartDate => _real.StartDate;

            public Date EndDate => _real.EndDate;
        }

        /// <summary>
        /// A fixed, already-finished failed result that echoes back the requested calendar and date
        /// range. It never changes state, so it has no real event source.
        /// </summary>
        private sealed class CalendarDaysResultDummy : CalendarDaysResult
        {
            public CalendarDaysResultDummy(CalendarEntity calendarSymbol, Date startDate, Date endDate)
            {
                CalendarSymbol = calendarSymbol;
                StartDate = startDate;
                EndDate = endDate;
            }

            public CalendarEntity CalendarSymbol { get; }
            public Date StartDate { get; }
            public Date EndDate { get; }
            /// <summary>
            /// Always yields the shared empty array instead of null, so callers can enumerate the
            /// result without a null check.
            /// </summary>
            public ReadOnlyArray<CalendarDayInfo> Result => EmptyReadOnlyArray<CalendarDayInfo>.Instance;
            /// <summary>
            /// Reports Error from the start, so a caller waiting for synchronization sees the
            /// result as finished straight away.
            /// </summary>
            public SynchronizationStatus Status => SynchronizationStatus.Error;
            public string ErrorMessage => __calendarsFacetUnavailableStr;
            public int? ErrorCode => null;

            /// <summary>
            /// Handlers are accepted and discarded, because no property of this object ever
            /// changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged
            {
                add { }
                remove { }
            }

            /// <summary>
            /// Has nothing to release, so disposing it any number of times is harmless.
            /// </summary>
            public void Dispose()
            {
            }
        }

        #region Geospatial Query
        /// <summary>
        /// Forwards the geospatial tree's sequences without copying them. The false argument keeps
        /// status relaying connected for the wrapper's lifetime.
        /// </summary>
        private class GeoTreeWrapper : SyncStatusWrapper<GeospatialTree>, GeospatialTree
        {
            public IEnumerable<GeospatialSource> Sources => Real.Sources;
            public IEnumerable<GeospatialAttribute> Attributes => Real.Attributes;
            public IEnumerable<GeospatialAttributeOption> Options => Real.Options;

            public GeoTreeWrapper(GeospatialTree real)
                : base(real, false)
            {
            }
        }
        #endregion

        #region NativeFrequencyFacet
        /// <summary>
        /// Forwards a frequency lookup result. When disconnectOnStable is true, the wrapper stops
        /// relaying property changes once the real status leaves Synchronizing.
        /// </summary>
        private sealed class FrequencyWrapper : SyncStatusWrapper<SynchronizedResult<VeldeliaSymbolFrequency>>, SynchronizedResult<VeldeliaSymbolFrequency>
        {
            public FrequencyWrapper(SynchronizedResult<VeldeliaSymbolFrequency> real, bool disconnectOnStable = false)
                : base(real, disconnectOnStable)
            {
            }
            public VeldeliaSymbolFrequency Result => Real.Result;
            public int? ErrorCode => Real.ErrorCode;
        }
        #endregion

        #region Wrapper Classes
        /// <summary>
        /// Base for all wrappers here, holding the reference count and the dispose state machine.
        /// It also carries the helpers that turn first-add and last-remove of a handler into a
        /// single subscription on the real object.
        /// </summary>
        private abstract class Wrapper : IWrapper
        {
            /// <summary>
            /// Takes the values 0 (alive), 1 (in OnDispose) or 2 (torn down). Disposing tests bit 1
            /// and Disposed tests bit 2, so each is true in exactly one non-zero state.
            /// </summary>
            private byte _disposeState;
            /// <summary>
            /// Starts at 1 for the creator. IncrementRefCount adds a holder, and each Dispose
            /// removes one.
            /// </summary>
            private int _refCount;
            /// <summary>
            /// Runs once, after a disposing teardown completes. ChatServiceWrapper uses it to evict
            /// a room from its cache.
            /// </summary>
            private Action _onDisposed;

            public Wrapper()
            {
                _refCount = 1;
            }

            public int RefCount => _refCount;

            /// <summary>
            /// True only before teardown starts. NotifyPropertyChangedWrapper uses it to ignore
            /// handlers added during or after disposal.
            /// </summary>
            protected bool IsAlive => _disposeState == 0;

            public bool Disposed => (_disposeState & 2) == 2;

            public bool Disposing => (_disposeState & 1) == 1;

            public Action OnDisposedAction
            {
                get => _onDisposed;
                set => _onDisposed = value;
            }

            /// <summary>
            /// The increment is not guarded against a wrapper that is already disposed, so a caller
            /// reviving a cached wrapper must only do so while it is alive.
            /// </summary>
            public void IncrementRefCount()
            {
                _refCount++;
            }

            /// <summary>
            /// Marks the wrapper as disposing while subclass cleanup runs. The finally block moves
            /// it to disposed even if OnDispose throws, so teardown is never attempted twice. The
            /// callback runs only when OnDispose returns normally and disposing is true, and it is
            /// then cleared so it can fire at most once.
            /// </summary>
            private void OnDisposeInternal(bool disposing)
            {
                _disposeState = 1;
                try
                {
                    OnDispose(disposing);
                }
                finally
                {
                    _disposeState = 2;
                }
                if (disposing && _onDisposed != null)
                {
                    _onDisposed();
                }
                _onDisposed = null;
            }

            /// <summary>
            /// Explicit disposal only counts down. For example, RefCount 2 becomes 1 with no
            /// teardown, and the next call brings it to 0 and tears down. The finalizer path
            /// ignores the count, since an unreachable object has no holders left. Once torn down,
            /// further calls do nothing.
            /// </summary>
            private void DoDispose(bool disposing)
            {
                if (_disposeState == 0)
                {
                    if (disposing)
                    {
                        --_refCount;
                        if (_refCount == 0)
                        {
                            OnDisposeInternal(true);
                            // Teardown is complete, so the finalizer would have nothing left to
                            // do.
                            GC.SuppressFinalize(this);
                        }
                    }
                    else
                        OnDisposeInternal(false);
                }
            }

            ~Wrapper()
            {
                DoDispose(false);
            }

            public void Dispose()
            {
                DoDispose(true);
            }

            /// <summary>
            /// Tears down at once whatever the reference count is, as if the last holder had
            /// disposed. Later Dispose calls see a non-zero state and do nothing.
            /// </summary>
            public void ForceDispose()
            {
                if (_disposeState == 0)
                {
                    OnDisposeInternal(true);
                    GC.SuppressFinalize(this);
                }
            }

            protected abstract void OnDispose(bool disposing);

            /// <summary>
            /// The event-helper overloads share one pattern. The combined list is returned for the
            /// caller to store, and onFirstAdd runs only when the list goes from null to non-null.
            /// Adding a null handler to an empty list therefore triggers no subscription.
            /// </summary>
            public static EventHandler<TEventArgs> AddHandler<TEventArgs>(EventHandler<TEventArgs> handler,
                EventHandler<TEventArgs> handlers, Action onFirstAdd)
                where TEventArgs : EventArgs
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static Action AddHandler(Action handler, Action handlers, Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static Action<T> AddHandler<T>(Action<T> handler, Action<T> handlers, Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static Action<T1, T2> AddHandler<T1, T2>(Action<T1, T2> handler, Action<T1, T2> handlers,
                Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static Action<T1, T2, T3> AddHandler<T1, T2, T3>(Action<T1, T2, T3> handler, Action<T1, T2, T3> handlers,
                Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static PropertyChangedEventHandler AddHandler(PropertyChangedEventHandler handler,
                PropertyChangedEventHandler handlers, Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            public static NotifyCollectionChangedEventHandler AddHandler(NotifyCollectionChangedEventHandler handler,
                NotifyCollectionChangedEventHandler handlers, Action onFirstAdd)
            {
                bool empty = handlers == null;
                handlers += handler;
                if (empty && handlers != null)
                {
                    onFirstAdd();
                }
                return handlers;
            }

            /// <summary>
            /// The mirror of AddHandler: onLastRemove runs only when a non-empty list becomes null.
            /// Removing a handler that is absent, or removing from an already empty list, triggers
            /// nothing.
            /// </summary>
            public static EventHandler<TEventArgs> RemoveHandler<TEventArgs>(EventHandler<TEventArgs> handler,
                EventHandler<TEventArgs> handlers, Action onLastRemove)
                where TEventArgs : EventArgs
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static Action RemoveHandler(Action handler, Action handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static Action<T> RemoveHandler<T>(Action<T> handler, Action<T> handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static Action<T1, T2> RemoveHandler<T1, T2>(Action<T1, T2> handler, Action<T1, T2> handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static Action<T1, T2, T3> RemoveHandler<T1, T2, T3>(Action<T1, T2, T3> handler, Action<T1, T2, T3> handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static PropertyChangedEventHandler RemoveHandler(PropertyChangedEventHandler handler, PropertyChangedEventHandler handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            public static NotifyCollectionChangedEventHandler RemoveHandler(NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventHandler handlers, Action onLastRemove)
            {
                bool noEmpty = handlers != null;
                handlers -= handler;
                if (noEmpty && handlers == null)
                {
                    onLastRemove();
                }
                return handlers;
            }

            /// <summary>
            /// Because of the Conditional attribute, calls to this method are compiled away unless
            /// the TRACEWRAPPING symbol is defined where they are made.
            /// </summary>
            [Conditional("TRACEWRAPPING")]
            protected void TraceWrapping(string message)
            {
                TraceExt.TraceInfo(this.GetType().Name + @": " + message);
            }
        }

        /// <summary>
        /// Adds the typed reference to the wrapped object. It also decides whether teardown
        /// disposes that object.
        /// </summary>
        private class Wrapper<T> : Wrapper, IWrapper<T> where T : class
        {
            private readonly T _real;

            private readonly bool _disposeReal;

            public T Real => _real;

            /// <summary>
            /// Defaults to owning the real object, so disposing the wrapper disposes the real one
            /// too.
            /// </summary>
            public Wrapper(T real)
                : this(real, true)
            {
            }

            /// <summary>
            /// Both fields are readonly, so Real never changes after construction.
            /// </summary>
            public Wrapper(T real, bool disposeReal)
            {
                CheckNotNull(real, nameof(real));
                _real = real;
                _disposeReal = disposeReal;
            }

            /// <summary>
            /// Disposes the real object only on explicit disposal of an owning wrapper, and only if
            /// it implements IDisposable. The finalizer path never touches it.
            /// </summary>
            protected override void OnDispose(bool disposing)
            {
                if (disposing && _disposeReal)
                {
                    (_real as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// Relays PropertyChanged from the real object with this wrapper as the sender. It holds a
        /// subscription on the real object only while it has handlers of its own.
        /// </summary>
        private class NotifyPropertyChangedWrapper<T> : Wrapper<T>, INotifyPropertyChanged where T : class, INotifyPropertyChanged
        {
            private event PropertyChangedEventHandler _propertyChanged;

            public NotifyPropertyChangedWrapper(T real)
                : base(real)
            {
            }

            /// <summary>
            /// Adds are ignored once teardown has begun, so a disposed wrapper cannot resubscribe
            /// to its real object. Removes stay allowed at any time.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged
            {
                add
                {
                    if (IsAlive)
                    {
                        _propertyChanged = AddHandler(value, _propertyChanged, () => Real.PropertyChanged += OnRealPropertyChanged);
                    }
                }

                remove
                {
                    _propertyChanged = RemoveHandler(value, _propertyChanged, () => Real.PropertyChanged -= OnRealPropertyChanged);
                }
            }

            protected void RaisePropertyChanged(PropertyChangedEventArgs e)
            {
                _propertyChanged?.Invoke(this, e);
            }

            protected virtual void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                RaisePropertyChanged(e);
            }

            /// <summary>
            /// Clears every local handler. It detaches from the real object only if a subscription
            /// exists and the caller allows it. OnDispose passes disposing here, so finalization
            /// drops the handlers without calling into the real object.
            /// </summary>
            protected void DisconnectPropertyChanged(bool disconnectFromReal = true)
            {
                if (disconnectFromReal && _propertyChanged != null)
                {
                    Real.PropertyChanged -= OnRealPropertyChanged;
                }
                _propertyChanged = null;
            }

            protected override void OnDispose(bool disposing)
            {
                DisconnectPropertyChanged(disposing);
                base.OnDispose(disposing);
            }
        }

        /// <summary>
        /// Adds cached synchronization status on top of property-change relaying. It can also cut
        /// off all relaying once the real object stops synchronizing.
        /// </summary>
        private class SyncStatusWrapper<T> : NotifyPropertyChangedWrapper<T>, WithSynchronizationStatus
            where T : class, WithSynchronizationStatus
        {
            /// <summary>
            /// The last status seen, read from Real at construction. It is used only to detect
            /// changes; the public Status property reads Real directly.
            /// </summary>
            private SynchronizationStatus _status;
            protected readonly bool DisconnectOnStable;

            public SyncStatusWrapper(T real, bool disconnectOnStable = false)
                : base(real)
            {
                DisconnectOnStable = disconnectOnStable;
                _status = Real.Status;
            }

            /// <summary>
            /// Virtual so a subclass can report its own status. By default it is always live from
            /// the real object.
            /// </summary>
            public virtual SynchronizationStatus Status => Real.Status;

            public virtual string ErrorMessage => Real.ErrorMessage;

            protected virtual void OnSynchronizationStatusChanged(SynchronizationStatus status)
            {
            }

            private void OnSynchronizationStatusChangedInternal(SynchronizationStatus status)
            {
                _status = status;
                OnSynchronizationStatusChanged(status);
            }

            /// <summary>
            /// The status is read before the event is forwarded, so the hook and the stability
            /// check both see the same value. The hook runs only for status-property events whose
            /// status differs from the cached one. The event is forwarded before any disconnect, so
            /// subscribers still receive the event that reports a stable status.
            /// </summary>
            protected override void OnRealPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                var status = Real.Status;
                if (WithSynchronizationStatusHelpers.StatusPropertyArgs.MatchesWith(e) && status != _status)
                {
                    OnSynchronizationStatusChangedInternal(status);
                }
                base.OnRealPropertyChanged(sender, e);
                // With DisconnectOnStable, the first event received while the status is anything
                // but Synchronizing unsubscribes from Real and drops all local handlers.
                // Subscribers hear nothing further after that.
                if (DisconnectOnStable && status != SynchronizationStatus.Synchronizing)
                {
                    DisconnectPropertyChanged(true);
                }
            }
        }

        private partial class EnumerableWrapper<T, TWrapper> : IEnumerable<T>, INotifyCollectionChanged, IDisposable
            where T : class
            where TWrapper : IWrapper<T>, T
        {
            /// <summary>
            /// Converts each real item into its wrapper when the cache is built.
            /// </summary>
            private readonly Func<T, TWrapper> _wrapperFunc;
            /// <summary>
            /// Stays null until the items are first enumerated. It is then filled from one getter
            /// call and kept until replaced.
            /// </summary>
            private List<TWrapper> _wrapperCache;
            /// <summary>
            /// Supplies the current real sequence. It is called once by the constructor and again
            /// when the cache is built, and may return a different instance each time.
            /// </summary>
            private Func<IEnumerable<T>> _getterFunc;

            /// <summary>
            /// The real sequence's change notifier, when it has one. It is subscribed to only while
            /// this wrapper has CollectionChanged handlers.
            /// </summary>
            private INotifyCollectionChanged _collectionMonitor;
            private NotifyCollectionChangedEventHandler _collectionChanged;

            public EnumerableWrapper(Func<IEnumerable<T>> getterFunc, Func<T, TWrapper> wrapperFunc)
            {
                _getterFunc = getterFunc;
                _wrapperFunc = wrapperFunc;
                // Records the notifier up front so that the first CollectionChanged subscriber can
                // attach to it.
                CollectionMonitor = getterFunc() as INotifyCollectionChanged;
            }

            private INotifyCollectionChanged CollectionMonitor
            {
                get
                {
                    return _collectionMonitor;
                }
                set
                {
                    // Switching to a different notifier moves the subscription over. The old one
                    // is always detached, and the new one is attached only if this wrapper has
                    // handlers. Setting the same instance again changes nothing.
                    if (!ReferenceEquals(value, _collectionMonitor))
                    {
                        if (_collectionMonitor != null)
                        {
                            _collectionMonitor.CollectionChanged -= OnWrappedCollectionChanged;
                        }
                        _collectionMonitor = value;
                        if (_collectionMonitor != null && _collectionChanged != null)
                        {
                            _collectionMonitor.CollectionChanged += OnWrappedCollectionChanged;
                        }
                    }
                }
            }

            private List<TWrapper> WrapperCache
            {
                get
                {
                    if (_wrapperCache == null)
                    {
                        // Builds the cache from a fresh getter call and points the monitor at that
                        // same result. This keeps change notifications matched to the items that
                        // were actually wrapped.
                        var getterResult = _getterFunc();
                        _wrapperCache = new List<TWrapper>(getterResult.Select(_wrapperFunc));
                        CollectionMonitor = getterResult as INotifyCollectionChanged;
                    }
                    return _wrapperCache;
                }
                set
                {
                    // Replacing the list disposes the old wrappers. Assigning the current list
                    // again keeps them.
                    if (!ReferenceEquals(value, _wrapperCache))
                    {
                        SafeDisposeCollection(_wrapperCache);
                        _wrapperCache = value;
                    }
                }
            }

            public event NotifyCollectionChangedEventHandler CollectionChanged
            {
                add
                {
                    // Handlers are accepted only while a getter is present. Otherwise the add is
                    // silently dropped.
                    if (_getterFunc != null)
                    {
                        // Only the first handler attaches to the real notifier, and only if one
                        // exists. Later handlers just join the local list.
                        _collectionChanged = Wrapper.AddHandler(value, _collectionChanged, () =>
                        {
                            if (_collectionMonitor != null)
                            {
                                _collectionMonitor.CollectionChanged += OnWrappedCollectionChanged;
                            }
                        });
                    }
                }

                remove
                {
                    // The last removal detaches from the real notifier, if one is set. Removals
                    // are honoured even when adds would be ignored.
                    _collectionChanged = Wrapper.RemoveHandler(value, _collectionChanged, () =>
                    {
                        if (_collectionMonitor != null)
                        {
                            _collectionMonitor.CollectionChanged -= OnWrappedCollectionChanged;
                        }
                    });
                }
            }
        }
        #endregion
    }
}
