/*
 * A chat room view bound to the thread that constructs it, reference-counted, wrapping a
 * ChatRoomHub. It takes its name and type from the hub and forwards invites and outgoing messages
 * to it. It keeps two live sorted collections fed by LiveCollectionMonitorUpdate batches:
 * participants ordered by account name, and messages ordered by ChatMessageHelpers.Compare. Both
 * collections share one case-insensitive dictionary of participant objects keyed by login, so a
 * message's Sender is the same instance as the matching participant list item. Initialize applies
 * participants before messages; Disconnect and release set Connected to false, which overrides the
 * reported Status and ErrorMessage.
 */
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace Ellevo.Data.TorriRix
{
    using ChatMessageTuple = ValueTuple<PerThreadChatRoom.ChatRoomParticipantImpl, bool>;

    internal class PerThreadChatRoom : RefCountedImpl, ChatRoom
    {
        /// <summary>
        /// Mutable snapshot of one account. AccountName and IsLocal are fixed at construction;
        /// name, color, avatar and presence change only through the UpdateFrom overloads.
        /// </summary>
        internal sealed class ChatRoomParticipantImpl : ChatRoomParticipant, ChatParticipantInfo
        {
            /// <summary>
            /// A null or empty login throws, because the login is the key for the shared
            /// participant map and for sorting.
            /// </summary>
            public ChatRoomParticipantImpl(ChatQueries.ParticipantInfo participant, bool isLocal)
            {
                if (string.IsNullOrEmpty(participant.Login))
                {
                    throw new ArgumentException("Invalid account name.");
                }
                AccountName = participant.Login;
                IsLocal = isLocal;

                Name = participant.ScreenName;
                Color = participant.Color;
                Presence = ChatQueries.GetCombinedPresence(participant.Presence, participant.IsOnline);
                Avatar = participant.Icon;
            }

            /// <summary>
            /// A participant first seen through a message starts as Present, since a message
            /// carries no presence data.
            /// </summary>
            public ChatRoomParticipantImpl(ChatQueries.ChatMessage message, bool isLocal)
            {
                if (string.IsNullOrEmpty(message.Login))
                {
                    throw new ArgumentException("Invalid account name.");
                }
                AccountName = message.Login;
                IsLocal = isLocal;
                Name = message.ScreenName;
                Color = message.Color;
                Presence = ChatRoomPresence.Present;
                Avatar = message.Icon;
            }

            public string AccountName { get; }
            public bool IsLocal { get; }
            public string Name { get; private set; }
            public System.Drawing.Color? Color { get; private set; }
            public ChatRoomPresence Presence { get; private set; }
            public string Avatar { get; private set; }

            /****************************************************/

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(PropertyChangedEventArgs args = null)
            {
                PropertyChanged?.Invoke(this, args ?? QuadeRex.NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);
            }

            /****************************************************/

            private bool UpdateName(string newName, bool fromMessage)
            {
                // A null value never clears the name, and the comparison is ordinal and
                // case-sensitive. For example, with Name "bob" and input "Bob", message data
                // leaves "bob" in place, while participant info replaces it.
                if (newName != null && !string.Equals(Name, newName))
                {
                    if (fromMessage == false || // Always update name from participant info...
                        Name == null)           // ...or update name from message if it's missing.
                    {
                        Name = newName;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Same rule as UpdateName: a message fills the color only when none is set yet, and a
            /// null input is ignored.
            /// </summary>
            private bool UpdateColor(System.Drawing.Color? newColor, bool fromMessage)
            {
                if (newColor.HasValue && !Color.Equals(newColor))
                {
                    if (fromMessage == false || // Always update color from participant info...
                        Color == null)          // ...or update color from message if it's missing.
                    {
                        Color = newColor;
                        return true;
                    }
                }

                return false;
            }

            private bool UpdateAvatar(string newAvatar, bool fromMessage)
            {
                // Avatars are compared ignoring case, so an input that differs only in letter case
                // counts as no change.
                if (newAvatar != null && !string.Equals(Avatar, newAvatar, StringComparison.OrdinalIgnoreCase))
                {
                    if (fromMessage == false || // Always update avatar from participant info...
                        Avatar == null)         // ...or update avatar from message if it's missing.
                    {
                        Avatar = newAvatar;
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Presence has no message variant; only participant info updates it.
            /// </summary>
            private bool UpdatePresence(ChatRoomPresence newPresence)
            {
                if (newPresence != Presence)
                {
                    Presence = newPresence;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Both message and participant data pass through here as UserInfo. The
            /// case-insensitive login check matches the map's comparer. A null field is replaced by
            /// the current value, so the matching Update* call sees no change. The |= chain makes
            /// all three updates run.
            /// </summary>
            private bool UpdateFrom(ChatQueries.UserInfo userInfo, bool fromMessage)
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(AccountName, userInfo.Login))
                {
                    throw new System.InvalidOperationException("Account name mismatch in ChatRoomParticipantImpl update.");
                }

                bool hasChanges = false;

                hasChanges |= UpdateName(userInfo.ScreenName ?? this.Name, fromMessage);
                hasChanges |= UpdateColor(userInfo.Color ?? this.Color, fromMessage);
                hasChanges |= UpdateAvatar(userInfo.Icon ?? this.Avatar, fromMessage);

                return hasChanges;
            }

            /// <summary>
            /// Raises no PropertyChanged. The messages collection records changed senders and
            /// notifies each one once after the whole batch.
            /// </summary>
            public bool UpdateFrom(ChatQueries.ChatMessage message)
            {
                return UpdateFrom(message, fromMessage: true);
            }

            public bool UpdateFrom(ChatQueries.ParticipantInfo participant)
            {
                // The non-short-circuit | makes the presence update run even when a field already
                // changed; with || the new presence would be lost.
                if (UpdateFrom(participant, fromMessage: false) |
                    UpdatePresence(ChatQueries.GetCombinedPresence(participant.Presence, participant.IsOnline)))
                {
                    OnPropertyChanged(null);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// User info updates name, color and avatar with the same always-overwrite rule as
            /// participant info, but leaves presence untouched.
            /// </summary>
            public bool UpdateFrom(ChatQueries.UserInfo userInfo)
            {
                if (UpdateFrom(userInfo, fromMessage: false))
                {
                    OnPropertyChanged(null);
                    return true;
                }

                return false;
            }

            public void NotifyPropertiesChanged()
            {
                OnPropertyChanged(null);
            }

            public override string ToString()
            {
                return $"ChatRoomParticipant [{AccountName ?? "<null>"}|{Name ?? "<null>"}]";
            }

            /// <summary>
            /// The hash depends only on the immutable AccountName, so it stays stable while other
            /// fields change, for example while the participant sits in the messages collection's
            /// HashSet.
            /// </summary>
            public override int GetHashCode()
            {
                return this.AccountName?.GetHashCode() ?? 0;
            }
        }

        /// <summary>
        /// Immutable message wrapper. Equality compares sender, time, attachment and text.
        /// </summary>
        internal sealed class ChatMessageImpl : ChatMessage, IEquatable<ChatMessage>
        {
            public ChatMessageImpl(ChatQueries.ChatMessage msg, ChatRoomParticipant sender)
            {
                Text = msg.Text;
                // A message without a timestamp gets the current UTC time at the moment it is
                // wrapped.
                TimeUtc = (msg.TimeUtc != null) ? msg.TimeUtc.GetValueOrDefault() : DateTime.UtcNow;
                Sender = sender;
                Attachment = msg.Attachment;
            }

            /****************************************************/

            public string Text { get; }
            public DateTime TimeUtc { get; }
            public ChatRoomParticipant Sender { get; }
            public ChatMessageAttachment? Attachment { get; }

            /****************************************************/

            public bool Equals(ChatMessage other)
            {
                if (object.ReferenceEquals(this, other))
                {
                    return true;
                }
                if (other is null)
                {
                    return false;
                }

                // Sender is compared by reference. Two messages match only if they share the
                // participant instance, which the shared participant map provides.
                return
                    (Sender == other.Sender) &&
                    (TimeUtc == other.TimeUtc) &&
                    Nullable.Equals(Attachment, other.Attachment) &&
                    (Text == other.Text);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as ChatMessage);
            }

            public override int GetHashCode()
            {
                // Hashes the same four fields Equals compares, so equal messages hash alike.
                return HashCodeUtils.Combine(Sender, TimeUtc, Attachment, Text);
            }

            public override string ToString()
            {
                return $"ChatMessage [{Sender}|{Text ?? "<null>"}]";
            }
        }

        /****************************************************/

        private sealed class ChatRoomMessagesImpl : LiveReadOnlySortedCollection<ChatQueries.ChatMessage, ChatMessage>, ChatRoomMessages
        {
            /// <summary>
            /// Each instance gets its own backing observable list, and the sender lookup delegate
            /// is supplied by the room.
            /// </summary>
            public static ChatRoomMessagesImpl Create(Func<ChatQueries.ChatMessage, ChatMessageTuple> participantGetter)
                => new ChatRoomMessagesImpl(participantGetter, new SuppressableObservableCollection<ChatMessage>());

            private sealed class ChatMessageComparer : IComparer<ChatMessage>
            {
                public static ChatMessageComparer Default { get; } = new ChatMessageComparer();
                public int Compare(ChatMessage x, ChatMessage y) => ChatMessageHelpers.Compare(x, y);
            }
            /// <summary>
            /// The comparer passed to the base keeps the list ordered by
            /// ChatMessageHelpers.Compare.
            /// </summary>
            private ChatRoomMessagesImpl(Func<ChatQueries.ChatMessage, ChatMessageTuple> participantGetter, SuppressableObservableCollection<ChatMessage> list) : base(list, ChatMessageComparer.Default)
            {
                _participantGetter = participantGetter;
                _updatedParticipants = new HashSet<ChatRoomParticipantImpl>();
            }

            /****************************************************/

            protected override ChatMessage CreateMatchingItem(ChatQueries.ChatMessage inputItem)
            {
                (ChatRoomParticipantImpl participant, bool hasChanges) = _participantGetter(inputItem);
                // Only existing participants whose data changed are recorded. The set drops
                // duplicates, so a sender of many messages in one batch is notified once.
                if (hasChanges)
                {
                    _updatedParticipants.Add(participant);
                }

                return new ChatMessageImpl(inputItem, sender: participant);
            }

            /// <summary>
            /// Never reports a cached item, so every incoming message produces a new
            /// ChatMessageImpl.
            /// </summary>
            protected override bool TryFindCachedMatchingItem(ChatQueries.ChatMessage inputItem, out ChatMessage item)
            {
                item = null;
                return false;
            }

            protected override bool UpdateItem(ChatQueries.ChatMessage inputItem, ChatMessage item)
            {
                // Messages are immutable, so a request to update an existing message throws.
                throw new NotSupportedException("Chat messages are not update-able.");
            }

            /// <summary>
            /// The finally clears the set even if a PropertyChanged handler throws, so a later
            /// batch does not notify stale participants.
            /// </summary>
            private void UpdateParticipants()
            {
                try
                {
                    foreach (var participant in _updatedParticipants)
                    {
                        participant.NotifyPropertiesChanged();
                    }
                }
                finally
                {
                    _updatedParticipants.Clear();
                }
            }

            protected override void Insert(ChatQueries.ChatMessage[] inputItems, int inputIndex)
            {
                _updatedParticipants.Clear(); // Participants can be updated between base.Insert() -> CreateMatchingItem/UpdateItem/TryFindCachedMatchingItem() calls, let's avoid duplicates.
                base.Insert(inputItems, inputIndex);
                // Participants are notified only after base.Insert has finished placing the whole
                // batch.
                UpdateParticipants();
            }

            protected override void Reset(ChatQueries.ChatMessage[] inputItems)
            {
                _updatedParticipants.Clear(); // Participants can be updated between base.Reset() -> CreateMatchingItem/UpdateItem/TryFindCachedMatchingItem() calls, let's avoid duplicates.
                base.Reset(inputItems);
                // Same pattern as Insert: clear the set, let the base rebuild, then notify changed
                // senders once each.
                UpdateParticipants();
            }

            protected override void Update(ChatQueries.ChatMessage[] inputItems, int inputIndex)
            {
                _updatedParticipants.Clear(); // Participants can be updated between base.Update() -> UpdateInner() calls (in other derivations: CreateMatchingItem/UpdateItem/TryFindCachedMatchingItem()), let's avoid duplicates.
                base.Update(inputItems, inputIndex);
                UpdateParticipants();
            }

            /****************************************************/

            private readonly HashSet<ChatRoomParticipantImpl> _updatedParticipants;

            private readonly Func<ChatQueries.ChatMessage, ChatMessageTuple> _participantGetter;
        }

        /****************************************************/

        private sealed class ChatRoomParticipantsImpl : LiveReadOnlySortedCollection<ChatQueries.ParticipantInfo, ChatRoomParticipant>, ChatRoomParticipants
        {
            public static ChatRoomParticipantsImpl Create(string accountName, Dictionary<string, ChatRoomParticipantImpl> participantsMap)
                => new ChatRoomParticipantsImpl(accountName, participantsMap, new SuppressableObservableCollection<ChatRoomParticipant>());

            /****************************************************/

            private sealed class ChatParticipantsComparer : IComparer<ChatRoomParticipant>
            {
                /// <summary>
                /// A single shared comparer, used by the base to keep the list ordered by account
                /// name.
                /// </summary>
                public static ChatParticipantsComparer Default { get; } = new ChatParticipantsComparer();
                public int Compare(ChatRoomParticipant x, ChatRoomParticipant y)
                {
                    return StringComparer.OrdinalIgnoreCase.Compare(x.AccountName, y.AccountName);
                }
            }

            /// <summary>
            /// Turns a login into the one-argument compare function List.BinarySearch expects. It
            /// compares the list item against the target, in the same case-insensitive order as
            /// ChatParticipantsComparer.
            /// </summary>
            private sealed class InsertionComparer
            {
                private readonly string _accountName;

                public InsertionComparer(string accountName)
                    => this._accountName = accountName;

                public InsertionComparer(ChatQueries.ParticipantInfo participant)
                    => this._accountName = participant.Login;

                public int CompareFunc(ChatRoomParticipant participant)
                    => StringComparer.OrdinalIgnoreCase.Compare(participant.AccountName, this._accountName);
            }

            private ChatRoomParticipantsImpl(string accountName, Dictionary<string, ChatRoomParticipantImpl> participantsMap, SuppressableObservableCollection<ChatRoomParticipant> list) : base(list, ChatParticipantsComparer.Default)
            {
                _accountName = accountName;
                _participantsMap = participantsMap;
            }

            /****************************************************/

            protected override ChatRoomParticipant CreateMatchingItem(ChatQueries.ParticipantInfo inputItem)
            {
                // Registering the participant in the shared map lets later messages from the same
                // login reuse this instance as their sender.
                var created = new ChatRoomParticipantImpl(inputItem, isLocal: IsLocalAccount(_accountName, inputItem.Login));
                _participantsMap[created.AccountName] = created;
                return created;
            }

            protected override bool TryFindCachedMatchingItem(ChatQueries.ParticipantInfo inputItem, out ChatRoomParticipant item)
            {
                // The map can hold participants that are not in the list: those removed earlier,
                // or created from messages. Such an entry is reused and refreshed instead of being
                // recreated.
                if (_participantsMap.TryGetValue(inputItem.Login, out var cachedItem))
                {
                    item = cachedItem;
                    return true;
                }

                item = null;
                return false;
            }

            protected override bool UpdateItem(ChatQueries.ParticipantInfo inputItem, ChatRoomParticipant item)
            {
                return ((ChatRoomParticipantImpl)item).UpdateFrom(inputItem);
            }

            /// <summary>
            /// Returns the index of a match, or the bitwise complement of the insertion point. With
            /// [alice, carol], looking up "bob" gives ~1 = -2, and ~(-2) = 1 places it between
            /// them.
            /// </summary>
            private int FindIndex(ChatQueries.ParticipantInfo participant)
            {
                return this.List.BinarySearch(new InsertionComparer(participant).CompareFunc);
            }
            private int FindIndex(string accountName)
            {
                return this.List.BinarySearch(new InsertionComparer(accountName).CompareFunc);
            }

            /// <summary>
            /// For each item: if its login is already listed, update it in place. Otherwise reuse
            /// and refresh the map entry, or create a new one, and insert it at the position the
            /// search reported.
            /// </summary>
            private void InsertOrUpdate(ChatQueries.ParticipantInfo[] inputItems)
            {
                for (int i = 0; i < inputItems.Length; i++)
                {
                    var inputItem = inputItems[i];
                    var insertIndex = this.FindIndex(inputItem);
                    if (insertIndex < 0)
                    {
                        if (!this.TryFindCachedMatchingItem(inputItem, out var item))
                        {
                            item = this.CreateMatchingItem(inputItem);
                        }
                        else
                        {
                            this.UpdateItem(inputItem, item);
                        }
                        this.List.Insert(~insertIndex, item);
                    }
                    else
                    {
                        this.UpdateItem(inputItem, this.List[insertIndex]);
                    }
                }
            }

            protected override void Insert(ChatQueries.ParticipantInfo[] inputItems, int inputIndex)
            {
                // An empty batch throws; the exception message is the parameter name.
                if (inputItems.IsEmpty()) throw new ArgumentException(nameof(inputItems));

                InsertOrUpdate(inputItems);
            }

            protected override void Remove(ChatQueries.ParticipantInfo[] inputItems, int inputIndex)
            {
                if (inputItems.IsEmpty()) throw new ArgumentException(nameof(inputItems));

                // Logins not in the list are skipped. The map entry is kept, so the instance
                // returns if the login is added again.
                for (int i = 0; i < inputItems.Length; i++)
                {
                    var removeIndex = this.FindIndex(inputItems[i]);
                    if (removeIndex >= 0)
                    {
                        this.List.RemoveAt(removeIndex);
                    }
                }
            }

            protected override void Update(ChatQueries.ParticipantInfo[] inputItems, int inputIndex)
            {
                if (inputItems.IsEmpty()) throw new ArgumentException(nameof(inputItems));

                InsertOrUpdate(inputItems);
            }

            /// <summary>
            /// Only participants currently in the list are refreshed. Map-only entries, such as
            /// message-only senders or removed participants, are left unchanged.
            /// </summary>
            internal void UpdateUserInfo(ChatQueries.UserInfo userInfo)
            {
                int insertIndex = FindIndex(userInfo.Login);
                if (insertIndex >= 0)
                {
                    ((ChatRoomParticipantImpl)this.List[insertIndex]).UpdateFrom(userInfo);
                }
            }

            private readonly string _accountName;
            private readonly Dictionary<string, ChatRoomParticipantImpl> _participantsMap;
        }

        /****************************************************/

        public PerThreadChatRoom(ChatRoomHub hub, Action onReleasedAction) : base(onReleasedAction)
        {
            // Records the constructing thread before validation; the id appears in the ref-count
            // trace.
            ThreadId = Thread.CurrentThread.ManagedThreadId;

            if (hub == null)
            {
                throw new ArgumentNullException(nameof(hub));
            }
            _hub = hub;

            AccountName = _hub.AccountName;

            // The case-insensitive comparer keeps map lookups consistent with the
            // ordinal-ignore-case comparisons used for sorting and matching.
            _participantsMap = new Dictionary<string, ChatRoomParticipantImpl>(StringComparer.OrdinalIgnoreCase);
            // The messages collection resolves senders through GetParticipantForMessage, which
            // reads and extends the map created on the line above.
            _messages = ChatRoomMessagesImpl.Create(GetParticipantForMessage);
            _participants = ChatRoomParticipantsImpl.Create(AccountName, _participantsMap);

            // Combines the synchronization state of both collections; its property changes are
            // re-raised on the room.
            _status = new CombinedSynchronizationStatus(_messages, _participants);
            _status.PropertyChanged += this.OnCombinedStatusPropertyChanged;
        }

        internal int ThreadId { get; }

        public bool? Connected { get; private set; } // null - never initialized; false - disconnected; true - connected.
        public string Name => _hub.Name;
        public string AccountName { get; }
        public ChatRoomType Type => _hub.Type;

        public SynchronizationStatus Status // The chat room hub is initialized and does the status value refers to data synchronization.
            => Connected switch
            {
                null => SynchronizationStatus.Uninitialized,
                false => SynchronizationStatus.Corrupted, // The connection has been initialized but we're pretty sure the data is corrupted.
                _ => _status.Status,
            };

        /// <summary>
        /// Follows the same Connected cases as Status: no message before initialization, a fixed
        /// text after disconnection, otherwise the combined status's message.
        /// </summary>
        public string ErrorMessage => Connected switch
        {
            null => null,
            false => "Service disconnected.",
            _ => _status.ErrorMessage,
        };
        
        public ChatRoomMessages Messages => _messages;
        public ChatRoomParticipants Participants => _participants;
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Null args are replaced by the all-properties args, which tell listeners to re-read every
        /// property.
        /// </summary>
        private void OnPropertyChanged(PropertyChangedEventArgs args = null)
            => PropertyChanged?.Invoke(this, args ?? QuadeRex.NotifyPropertyChangedHelpers.AllPropertiesChangedArgs);

        /****************************************************/

        private void OnCombinedStatusPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.OnPropertyChanged(e);
        }

        /// <summary>
        /// Both calls delegate to the hub and return its result unchanged.
        /// </summary>
        public SynchronizedResult<bool?> Invite(string gvUserName)
            => _hub.Invite(gvUserName);
        public SynchronizedResult<bool?> SendMessage(string text, ChatMessageAttachment? attachment = default)
            => _hub.SendMessage(text, attachment);
        
        /****************************************************/

        private static bool IsLocalAccount(string localAccountName, string accountName)
        {
            if (accountName == null)
            {
                return false;
            }
            else
            {
                return StringComparer.OrdinalIgnoreCase.Equals(accountName, localAccountName);
            }
        }

        /// <summary>
        /// A known login is refreshed from the message, with message data only filling missing
        /// fields. An unknown login is added to the map but not to the participant list, and
        /// reports no change because no listener has seen the new instance yet.
        /// </summary>
        private ChatMessageTuple GetParticipantForMessage(ChatQueries.ChatMessage msg)
        {
            if (_participantsMap.TryGetValue(msg.Login, out var participant))
            {
                bool hasChanges = participant.UpdateFrom(msg);
                return new ChatMessageTuple(participant, hasChanges);
            }
            else
            {
                participant = new ChatRoomParticipantImpl(msg, isLocal: IsLocalAccount(AccountName, msg.Login));
                _participantsMap[msg.Login] = participant;
                return new ChatMessageTuple(participant, false);
            }
        }

        /****************************************************/

        internal void UpdateMessages(LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> update)
        {
            _messages.Update(update);
        }

        internal void UpdateParticipants(LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> update)
        {
            _participants.Update(update);
        }

        internal void UpdateUserInfo(ChatQueries.UserInfo userInfo)
        {
            _participants.UpdateUserInfo(userInfo);
        }

        /****************************************************/

        public void Initialize(LiveCollectionMonitorUpdate<ChatQueries.ChatMessage> messagesUpdate, LiveCollectionMonitorUpdate<ChatQueries.ParticipantInfo> participantsUpdate)
        {
            // After a disconnect, Initialize does nothing, so Connected never goes from false back
            // to true here. Repeated calls while connected reapply the updates.
            if (Connected == false)
            {
                return;
            }
            Connected = true;

            try
            {
                // Unsubscribing hides intermediate status changes during the two updates; a single
                // all-properties notification follows, and the finally resubscribes even if an
                // update throws.
                _status.PropertyChanged -= this.OnCombinedStatusPropertyChanged;
                UpdateParticipants(participantsUpdate); // Participants need to be updated before messages - they use GetParticipantForMessage() that relies on participants map...
                UpdateMessages(messagesUpdate);         // ...and that map is updated within UpdateParticipants().
                OnPropertyChanged(null);
            }
            finally
            {
                _status.PropertyChanged += this.OnCombinedStatusPropertyChanged;
            }
        }

        public void Disconnect()
        {
            // Notifies only on an actual transition to false, including from the never-initialized
            // state.
            if (Connected != false)
            {
                Connected = false;
                OnPropertyChanged(null);
            }
        }

        /****************************************************/

        protected override void DecrementedRefCount(int refCount)
        {
            // Only traces the new count; the release logic lives in the base class.
            TraceExt.TraceInfo("CHAT", $"Per-thread chat room ref-count decremented (name={Name ?? "<null>"}; thread-id={ThreadId}; count={refCount}).");
        }
        protected override void OnReleased()
        {
            // Sets Connected to false without raising PropertyChanged, then disposes the combined
            // status and detaches from it before the base release runs.
            Connected = false;
            _status.Dispose();
            _status.PropertyChanged -= this.OnCombinedStatusPropertyChanged;
            base.OnReleased();
        }

        /****************************************************/

        private readonly ChatRoomHub _hub;
        /// <summary>
        /// Created in the constructor with GetParticipantForMessage, so message senders come from
        /// the shared participant map.
        /// </summary>
        private readonly ChatRoomMessagesImpl _messages;
        private readonly ChatRoomParticipantsImpl _participants;

        // Mutable:
        private readonly Dictionary<string, ChatRoomParticipantImpl> _participantsMap;
        
        /// <summary>
        /// Owned by the room: disposed and unsubscribed in OnReleased.
        /// </summary>
        private readonly CombinedSynchronizationStatus _status;
    }
}
