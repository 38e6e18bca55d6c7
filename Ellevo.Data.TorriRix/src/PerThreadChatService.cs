using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;

namespace Ellevo.Data.TorriRix
{
    /// <summary>
    /// The chat service as seen from one thread: the user's chat information, the chat rooms and the invitations,
    /// updated by the <see cref="ChatServiceHub"/> on this thread's synchronization context.
    /// </summary>
    internal sealed class PerThreadChatService : RefCountedImpl, ChatService
    {
        #region Nested types
        private sealed class ChatRoomsImpl : LiveReadOnlySortedCollection<ChatRoomInfo, ChatRoomInfo>, ChatRooms
        {
            private sealed class NameComparer : IComparer<ChatRoomInfo>
            {
                public int Compare(ChatRoomInfo x, ChatRoomInfo y) => StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
            }

            public ChatRoomsImpl() : base(new SuppressableObservableCollection<ChatRoomInfo>(), new NameComparer()) { }

            protected override ChatRoomInfo CreateMatchingItem(ChatRoomInfo inputItem) => inputItem;

            protected override bool TryFindCachedMatchingItem(ChatRoomInfo inputItem, out ChatRoomInfo item)
            {
                item = inputItem;
                return true;
            }

            protected override bool UpdateItem(ChatRoomInfo inputItem, ChatRoomInfo item) => false;
        }

        private sealed class ChatInvitationsImpl : LiveReadOnlySortedCollection<ChatRoomInvitation, ChatRoomInvitation>, ChatInvitations
        {
            private sealed class RoomNameComparer : IComparer<ChatRoomInvitation>
            {
                public int Compare(ChatRoomInvitation x, ChatRoomInvitation y) => StringComparer.OrdinalIgnoreCase.Compare(x.ChatRoomName, y.ChatRoomName);
            }

            public ChatInvitationsImpl() : base(new SuppressableObservableCollection<ChatRoomInvitation>(), new RoomNameComparer()) { }

            protected override ChatRoomInvitation CreateMatchingItem(ChatRoomInvitation inputItem) => inputItem;

            protected override bool TryFindCachedMatchingItem(ChatRoomInvitation inputItem, out ChatRoomInvitation item)
            {
                item = inputItem;
                return true;
            }

            protected override bool UpdateItem(ChatRoomInvitation inputItem, ChatRoomInvitation item) => false;
        }
        #endregion

        #region Init
        public PerThreadChatService(ChatServiceHub hub, Action onReleasedAction) : base(onReleasedAction)
        {
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
            ThreadId = Thread.CurrentThread.ManagedThreadId;
            _rooms = new ChatRoomsImpl();
            _invitations = new ChatInvitationsImpl();
            _status = SynchronizationStatus.Synchronizing;
        }
        #endregion

        #region ChatService
        internal int ThreadId { get; }

        public string AccountName => _hub.AccountName;
        public string ScreenName => _screenName ?? AccountName;
        public string Avatar { get; private set; }
        public Color? Color { get; private set; }

        public SynchronizationStatus Status => _connected == false ? SynchronizationStatus.Error : _status;
        public string ErrorMessage => _connected == false ? "Service disconnected." : _errorMessage;

        public ChatRooms AvailableRooms => _rooms;
        public ChatInvitations ChatInvitations => _invitations;

        public event PropertyChangedEventHandler PropertyChanged;

        public ChatRoom JoinChatRoom(ChatRoomInfo roomInfo) => _hub.JoinChatRoom(roomInfo);
        public SynchronizedResult<string> CreatePrivateChatRoom() => _hub.CreatePrivateChatRoom();
        public SynchronizedResult<bool?> CreateChatRoom(string name) => _hub.CreateChatRoom(name);
        public SynchronizedResult<bool?> DeleteChatRoom(string name) => _hub.DeleteChatRoom(name);
        public SynchronizedResult<bool?> UpdateInfo(string screenName, string avatar, Color? color) => _hub.UpdateInfo(screenName, avatar, color);
        #endregion

        #region Updates from the hub
        internal void InitializeUserInfoDirect(SynchronizationStatus status, string errorMessage, string screenName, string avatar, Color? color)
        {
            _status = status;
            _errorMessage = errorMessage;
            _screenName = screenName;
            Avatar = avatar;
            Color = color;
        }

        internal void Initialize(DataWithSyncState<ChatQueries.UserInfo> userInfo, DataWithSyncState<ChatRoomInfo> chatRooms, LiveCollectionMonitorUpdate<ChatRoomInvitation> invitations)
        {
            if (_connected == false)
                return;

            _connected = true;
            UpdateUserInfo(userInfo);
            UpdateChatRooms(chatRooms);
            UpdateInvitations(invitations);
        }

        internal void UpdateChatRooms(DataWithSyncState<ChatRoomInfo> chatRooms)
        {
            if (_connected == false)
                return;

            _rooms.Update(new LiveCollectionMonitorUpdate<ChatRoomInfo>(LiveCollectionMonitorUpdateType.Reset, -1, chatRooms.Data ?? EmptyArray<ChatRoomInfo>.Instance, chatRooms.Status, chatRooms.ErrorMessage));
        }

        internal void UpdateInvitations(LiveCollectionMonitorUpdate<ChatRoomInvitation> invitations)
        {
            if (_connected == false)
                return;

            _invitations.Update(invitations);
        }

        internal void UpdateUserInfo(DataWithSyncState<ChatQueries.UserInfo> userInfo)
        {
            if (_connected == false)
                return;

            if (userInfo.Status == SynchronizationStatus.Success && userInfo.Data?.Length == 1)
            {
                var info = userInfo.Data[0];
                _screenName = info.ScreenName;
                Avatar = info.Icon;
                Color = info.Color;
            }

            _status = userInfo.Status;
            _errorMessage = userInfo.ErrorMessage;
            OnPropertyChanged();
        }

        internal void Disconnect()
        {
            if (_connected != false)
            {
                _connected = false;
                OnPropertyChanged();
            }
        }
        #endregion

        #region Private
        private void OnPropertyChanged()
        {
            PropertyChanged?.Invoke(this, NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
        }

        protected override void DecrementedRefCount(int refCount)
        {
            TraceExt.TraceInfo("CHAT", $"Per-thread chat service ref-count decremented (thread-id={ThreadId}; count={refCount}).");
        }

        protected override void OnReleased()
        {
            _connected = false;
            base.OnReleased();
        }

        private readonly ChatServiceHub _hub;
        private readonly ChatRoomsImpl _rooms;
        private readonly ChatInvitationsImpl _invitations;
        private bool? _connected; // null - not initialized yet; false - disconnected; true - connected.
        private SynchronizationStatus _status;
        private string _errorMessage;
        private string _screenName;
        #endregion
    }
}
