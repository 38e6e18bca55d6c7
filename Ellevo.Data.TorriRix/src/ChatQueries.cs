using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using Ellevo.Connectivity.IpcClient;
using QuadeRex;
using QuadeRex.Authentication;
using QuadeRex.Text;

namespace Ellevo.Data.TorriRix
{
  /// <summary>
  /// Provides access to the chat room functionality on the torririx server.
  /// </summary>
  public static class ChatQueries
  {
    /// <summary>
    /// Returns a live view of the participants in the chat room with the specified
    /// <paramref name="chatRoomName"/>.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to watch.
    /// </param>
    /// <returns>
    /// The livev result.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static ILiveCollectionQueryResult<ParticipantInfo> AdviseParticipants(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.AdviseParticipants(connection)
        .Where(row => row.ChatRoom == chatRoomName)
        .OrderBy(row => row.Login)
        .Select(row => new ParticipantInfo
        {
          Login = row.Login,
          ColorSetter = row.Color,
          Icon = row.Icon,
          ScreenName = row.ScreenName,
          LoggedInSetter = row.LoggedIn,
          InRoomSetter = row.InRoom
        });
    }

    /// <summary>
    /// For chats, determine when an invitation has been issued.
    /// </summary>
    /// <param name="connection">
    /// The connection within which the monitoring is performed.
    /// </param>
    /// <returns>
    /// The live query result.
    /// </returns>
    /// <remarks>
    /// This query needs to be placed on top-level only!
    /// </remarks>
    public static ILiveCollectionQueryResult<InvitationInfo> AdviseInvitations(
    AsyncServerConnection connection)
    {
      return QueryGenerators.AdviseInvitations(connection)
        .OrderBy(row => new ChatRoomKey((ChatRoomType?)row.ChatRoomType, row.ChatRoom))
        .Select(row => new InvitationInfo
        {
          InviterScreenName = row.ScreenName,
          ChatRoom = row.ChatRoom,
          ChatRoomTypeSetter = row.ChatRoomType,
          InvitedFlagSetter = row.InvitedFlag
        });
    }

    /// <summary>
    /// For chats, receive all incoming chat messages.
    /// </summary>
    /// <param name="connection">
    /// The connection within which the monitoring is performed.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to watch.
    /// </param>
    /// <returns>
    /// The live query result.
    /// </returns>
    /// <remarks>
    /// <para>
    /// This query needs to be placed on top-level only!
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static ILiveCollectionQueryResult<ChatMessage> JoinChatRoom(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.JoinChatRoom(connection)
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => new ChatMessage
        {
          TimeUtc = row.ChatMessageDateTimeUtc,

          Login = row.Login,
          ColorSetter = row.Color,
          Icon = row.Icon,
          ScreenName = row.ScreenName,

          Text = row.ChatMessage,
          AttachmentTypeSetter = row.AttachmentType,
          AttachmentSetter = row.Attachment
        });
    }

    /// <summary>
    /// Provides a result for retrieving the available chat rooms (regardless of who's currently
    /// in them).
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <returns>
    /// The result.
    /// </returns>
    public static IAsyncQueryResult<string> GetChatRooms(AsyncServerConnection connection)
    {
      return QueryGenerators.GetChatRooms(connection)
        .Async
        .Select(row => row.ChatRoom);
    }

    /// <summary>
    /// Provides a result for retrieving the chat room names a specific user is a member
    /// of.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="login">
    /// The account name for which to query for room memberships.
    /// </param>
    /// <returns>
    /// The result.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="login"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<string> GetChatRooms(AsyncServerConnection connection,
      string login)
    {
      if (login == null)
        throw new ArgumentNullException("login");

      return QueryGenerators.GetChatRooms(connection)
        .Async
        .Where(row => row.Login == login)
        .Select(row => row.ChatRoom);
    }

    /// <summary>
    /// Provides a result for retrieving the chat room names of all publicly available
    /// permanent chat rooms.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <returns>
    /// The result.
    /// </returns>
    public static IAsyncQueryResult<string> GetPermanentChatRooms(
      AsyncServerConnection connection)
    {
      return QueryGenerators.GetPermanentChatRooms(connection)
        .Async
        .Select(row => row.ChatRoom);
    }

    /// <summary>
    /// Provides a result for assigning the specified account to a collection of specified
    /// chat rooms.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="login">
    /// The account name to add to the chat rooms specified by <paramref name="chatRoomNames"/>.
    /// </param>
    /// <param name="chatRoomNames">
    /// A list of chat room names to which the specified <paramref name="login"/> will be added.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="login"/> is <see langword="null"/>
    /// - or -
    /// <paramref name="chatRoomNames"/> is <see langword="null"/>.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="chatRoomNames"/> is an empty list.
    /// </exception>
    public static IAsyncQueryResult<bool> AssignUserToChatRoom(AsyncServerConnection connection,
      string login, params string[] chatRoomNames)
    {
      if (login == null)
        throw new ArgumentNullException("login");
      else if (chatRoomNames == null)
        throw new ArgumentNullException("chatRoomNames");
      else if (chatRoomNames.Length == 0)
        throw new ArgumentException("At least one chat room name must be specified.", "chatRoomNames");

      var dataBlock = new FieldValue[1, chatRoomNames.Length];
      for (int i = 0; i < chatRoomNames.Length; i++)
      {
        dataBlock[0, i] = AsFieldValue(chatRoomNames[i]);
      }

      return QueryGenerators.AssignUserToChatRoom(connection)
        .Async
        .Where(row => row.Login == login)
        .WithDataBlock(dataBlock)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for removing the specified account from the specified chat rooms.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="login">
    /// The account name to remove from the chat rooms specified by <paramref name="chatRoomName"/>.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room from which the specified <paramref name="login"/> will be removed.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="login"/> is <see langword="null"/>
    /// - or -
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> RemoveUserFromChatRoom(AsyncServerConnection connection,
      string login, string chatRoomName)
    {
      if (login == null)
        throw new ArgumentNullException("login");
      else if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.RemoveUserFromChatRoom(connection)
        .Async
        .Where(row => row.Login == login && row.ChatRoom == chatRoomName)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for creating a new chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the new chat room.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> CreateChatRoom(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");
      else if (chatRoomName.Length <= 0)
        throw new ArgumentException("Invalid chat room name.", "chatRoomName");

      return QueryGenerators.CreateChatRoom(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for creating a new private chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <returns>
    /// The query result. If the creation succeeds, the result contains the new randomly
    /// generated chat room name.
    /// </returns>
    public static IAsyncQueryResult<string> CreatePrivateChatRoom(AsyncServerConnection connection)
    {
      return QueryGenerators.CreatePrivateChatRoom(connection)
        .Async
        .Select(row => row.ChatRoom);
    }

    /// <summary>
    /// Provides a result for deleting a chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to delete.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> DeleteChatRoom(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.DeleteChatRoom(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for checking whether a particular chat room exists.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room in question.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> DoesChatRoomExist(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.DoesChatRoomExist(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for inviting another user to join a chat room by their screen name.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to invite the user to.
    /// </param>
    /// <param name="myScreenName">
    /// The screen name of the current user.
    /// </param>
    /// <param name="inviteeLoginName">The login name of the user to invite.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>
    /// - or -
    /// <paramref name="myScreenName"/> is <see langword="null"/>
    /// - or -
    /// <paramref name="inviteeLoginName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> SendInvite(AsyncServerConnection connection,
      string chatRoomName, string myScreenName, string inviteeLoginName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");
      else if (myScreenName == null)
        throw new ArgumentNullException("myScreenName");
      else if (inviteeLoginName == null)
        throw new ArgumentNullException("inviteeLoginName");

      return QueryGenerators.Invite(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName &&
                      row.Login == inviteeLoginName &&
                      row.ScreenName == myScreenName)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for sending a chat message to a chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to send the message to.
    /// </param>
    /// <param name="screenName">
    /// The screen name sent with the message.
    /// </param>
    /// <param name="icon">
    /// The icon sent with the message.
    /// </param>
    /// <param name="color">
    /// The color that identifies the sender.
    /// </param>
    /// <param name="message">
    /// The message to send.
    /// </param>
    /// <param name="attachment">
    /// Provides the details of an attachment to a chat message.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<bool> SendChatMessage(AsyncServerConnection connection,
      string chatRoomName, string screenName, string icon, Color? color, string message = null,
      ChatMessageAttachment? attachment = null)
    {
      string GetUsername(AsyncServerConnection i)
      {
        using (AuthData auth = i.GetAuthData())
        {
          string login = auth.ExtractUsername();
          if (!string.IsNullOrEmpty(login))
            return login;
          else
            throw new NotSupportedException("Underlying connection does not " +
              "have valid credentials with username.");
        }
      }

      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      string loginName = GetUsername(connection);

      var dataBlock = new FieldValue[,]
      {
        {
          new FieldValue(DateTime.UtcNow),
          new FieldValue(loginName),
          AsFieldValue(MakeColorString(color)),
          AsFieldValue(icon ?? string.Empty),
          AsFieldValue(screenName ?? loginName),
          AsFieldValue(message ?? string.Empty),
          AsFieldValue(attachment?.Type),
          AsCompressedStringFieldValue(attachment?.GetString())
        }
      };

      return QueryGenerators.SendChatMessage(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .WithDataBlock(dataBlock)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a result for retrieving messages from a chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to fetch messages from.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<ChatMessage> GetChatMessages(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.GetChatMessages(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => new ChatMessage
        {
          TimeUtc = row.ChatMessageDateTimeUtc,

          Login = row.Login,
          ColorSetter = row.Color,
          Icon = row.Icon,
          ScreenName = row.ScreenName,

          Text = row.ChatMessage,
          AttachmentTypeSetter = row.AttachmentType,
          AttachmentSetter = row.Attachment
        });
    }

    /// <summary>
    /// Provides a result for retrieving the list of chat members of a chat room.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="chatRoomName">
    /// The name of the chat room to query.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="chatRoomName"/> is <see langword="null"/>.
    /// </exception>
    public static IAsyncQueryResult<ParticipantInfo> GetChatMembers(AsyncServerConnection connection,
      string chatRoomName)
    {
      if (chatRoomName == null)
        throw new ArgumentNullException("chatRoomName");

      return QueryGenerators.GetChatMembers(connection)
        .Async
        .Where(row => row.ChatRoom == chatRoomName)
        .Select(row => new ParticipantInfo
        {
          Login = row.Login,
          ColorSetter = row.Color,
          Icon = row.Icon,
          ScreenName = row.ScreenName,
          LoggedInSetter = row.LoggedIn,
          InRoomSetter = row.InRoom
        });
    }

    /// <summary>
    /// Provides a query result for updating the user chat information.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    public static IAsyncQueryResult<bool> UpdateUserChatInfo(AsyncServerConnection connection)
    {
      return QueryGenerators.UpdateUserChatInfo(connection).Async.Select(row => true);
    }

    /// <summary>
    /// Provides a query result for saving the user chat options: screen name, icon and color.
    /// </summary>
    public static IAsyncQueryResult<bool> SaveUserChatInfo(AsyncServerConnection connection,
      string screenName, string icon, Color? color)
    {
      string colorString = MakeColorString(color);

      return QueryGenerators.SaveUserInfo(connection)
        .Async
        .Where(row => row.ScreenName == screenName && row.Icon == icon && row.Color == colorString)
        .Select(row => true);
    }

    /// <summary>
    /// Provides a query for retrieving the user chat options for a user with a specified login.
    /// </summary>
    /// <param name="connection">
    /// The connection within which to issue the query.
    /// </param>
    /// <param name="login">
    /// The login name of the user chat info to retrieve.
    /// </param>
    public static IAsyncQueryResult<UserInfo> GetUserChatInfo(AsyncServerConnection connection,
      string login)
    {
      if (login == null)
        throw new ArgumentNullException("login");

      return QueryGenerators.GetUserInfo(connection)
        .Async
        .Where(row => row.Login == login)
        .Select(row => new UserInfo(login)
        {
          ScreenName = row.ScreenName,
          ColorSetter = row.Color,
          Icon = row.Icon
        });
    }

    /// <summary>
    /// Converts a nullable string to a <see cref="FieldValue"/> instance.
    /// </summary>
    private static FieldValue AsFieldValue(string value)
    {
      return value != null ? value : FieldValueConstants.Empty;
    }

    /// <summary>
    /// Converts a nullable compressed string to a <see cref="FieldValue"/> instance.
    /// </summary>
    private static FieldValue AsCompressedStringFieldValue(string value)
    {
      return value != null
        ? new FieldValue(new CompressedString(value))
        : FieldValueConstants.Empty;
    }

    /// <summary>
    /// Converts a color instance to a string serializing a nullable string.
    /// </summary>
    private static string MakeColorString(Color? color)
    {
      return color.HasValue
        ? $"{color.Value.R},{color.Value.G},{color.Value.B}"
        : null;
    }

    /// <summary>
    /// Parses a string-serialized color value to nullable byte.
    /// </summary>
    private static byte? GetColorByte(IEnumerator<char> en)
    {
      int? result = null;
      while (en.MoveNext())
      {
        char cur = en.Current;
        if (cur == ',')
          break;
        else if (char.IsDigit(cur))
        {
          result = (result ?? 0) * 10 + (int)char.GetNumericValue(cur);
          if (result > 255)
            return null;
        }
      }

      return result.HasValue ? (byte)result.Value : (byte?)null;
    }

    /// <summary>
    /// Deserializes a serialized nullable color instance.
    /// </summary>
    private static Color? ColorFromString(string str)
    {
      if (!string.IsNullOrWhiteSpace(str))
      {
        using (var en = str.GetEnumerator())
        {
          var r = GetColorByte(en);
          if (!r.HasValue)
            return null;

          var g = GetColorByte(en);
          if (!g.HasValue)
            return null;

          var b = GetColorByte(en);
          if (!b.HasValue)
            return null;

          return Color.FromArgb(r.Value, g.Value, b.Value);
        }
      }
      else
        return null;
    }

    /// <summary>
    /// Combines the presence state within a chat room and the online state of a participant
    /// into a single chat room presence value.
    /// </summary>
    /// <param name="presence">
    /// The presence state of the participant within the chat room.
    /// </param>
    /// <param name="isOnline">
    /// Whether the participant is online.
    /// </param>
    /// <returns>
    /// The combined presence value.
    /// </returns>
    public static ChatRoomPresence GetCombinedPresence(Presence? presence, bool isOnline)
    {
      switch (presence)
      {
        case Presence.Present:
          return isOnline ? ChatRoomPresence.Present : ChatRoomPresence.Offline;
        case Presence.Updated:
          return isOnline ? ChatRoomPresence.Present : ChatRoomPresence.Disconnected;
        default:
          return isOnline ? ChatRoomPresence.Disconnected : ChatRoomPresence.Offline;
      }
    }

    /// <summary>
    /// Internal key for sorting invitation lists.
    /// </summary>
    private struct ChatRoomKey : IComparable<ChatRoomKey>, IEquatable<ChatRoomKey>
    {
      /// <summary>
      /// Gets the type of the chat room indicated by this instance.
      /// </summary>
      public ChatRoomType? Type { get; }

      /// <summary>
      /// Gets the name of the chat room indicated by this instance.
      /// </summary>
      public string Name { get; }

      /// <summary>
      /// Initializes a new instance of the ChatRoomKey class with the specified type and name.
      /// </summary>
      /// <param name="type">
      /// The type of the chat room.
      /// </param>
      /// <param name="name">
      /// The name of the chat room.
      /// </param>
      public ChatRoomKey(ChatRoomType? type, string name)
      {
        Type = type;
        Name = string.Intern(name);
      }

      /// <summary>
      /// Compares this instance of the ChatRoomKey class to another instance.
      /// </summary>
      /// <param name="other">
      /// The instance to compare against.
      /// </param>
      /// <returns>
      /// Negative number if this instance is less, positive number if this instance
      /// is greater, zero if this and the specified other instance are considered
      /// to be equal.
      /// </returns>
      public int CompareTo(ChatRoomKey other)
      {
        int res = string.CompareOrdinal(Name, other.Name);
        if (res == 0)
        {
          if (Type != null)
          {
            if (other.Type != null)
              return -Math.Sign((int)Type.Value - (int)other.Type.Value);
            else
              return -1;
          }
          else if (other.Type != null)
            return 1;
          else
            return res;
        }
        else
          return res;
      }

      /// <summary>
      /// Succeeds if this instance equals some specified other instance.
      /// </summary>
      /// <param name="other">
      /// The other instance to compare against.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if this and the other instance are
      /// considered to be equal, otherwise <see langword="false"/>.
      /// </returns>
      public bool Equals(ChatRoomKey other)
        => string.Equals(Name, other.Name) && Type.Equals(other.Type);

      ///<inheritdoc/>
      public override bool Equals(object obj)
        => obj is ChatRoomKey key && Equals(key);

      ///<inheritdoc/>
      public override int GetHashCode() => HashCodeUtils.Combine(Type, Name);

      ///<inheritdoc/>
      public override string ToString() => $"{Name} ({Type?.ToString() ?? "<n/a>"})";
    }

    /// <summary>
    /// Provides all available presence states of a participant or user within a chat room.
    /// </summary>
    public enum Presence
    {
      /// <summary>
      /// The user voluntarily left the chat room.
      /// </summary>
      Disconnected,

      /// <summary>
      /// The user is within the chat room.
      /// </summary>
      Present,

      /// <summary>
      /// The presence state is unknown.
      /// </summary>
      Unknown,

      /// <summary>
      /// The user updated its presence state.
      /// </summary>
      Updated
    }

    /// <summary>
    /// Represents information about a user account.
    /// </summary>
    public class UserInfo : IEquatable<UserInfo>
    {
      /// <summary>
      /// Initializes a new instance of the UserInfo class.
      /// </summary>
      protected internal UserInfo()
      {
        LastUpdateTimeUtc = DateTime.UtcNow;
      }

      /// <summary>
      /// Initializes a new instance of the UserInfo class with the specified login name.
      /// </summary>
      /// <param name="login">
      /// The login name of the user represented by this instance.
      /// </param>
      protected internal UserInfo(string login)
      {
        _login = login;
        LastUpdateTimeUtc = DateTime.UtcNow;
      }

      /// <summary>
      /// Initializes a new instance of the UserInfo class with the specified instance to
      /// copy member data from.
      /// </summary>
      /// <param name="info">
      /// The object to copy member data from.
      /// </param>
      protected UserInfo(UserInfo info)
      {
        _login = info._login;
        _screenName = info._screenName;
        _icon = info._icon;
        _color = info._color;
        LastUpdateTimeUtc = info.LastUpdateTimeUtc;
      }

      /// <summary>
      /// Gets the login name of the user.
      /// </summary>
      public string Login
      {
        get => _login;
        internal set
        {
          _login = value?.Trim().InternSafe();
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      /// <summary>
      /// Gets the screen name of the user.
      /// </summary>
      public string ScreenName
      {
        get => _screenName;
        internal set
        {
          _screenName = value.NullIfWhiteSpace()?.Trim().InternSafe();
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      /// <summary>
      /// Gets the icon URL of the user.
      /// </summary>
      public string Icon
      {
        get => _icon;
        internal set
        {
          _icon = value.NullIfWhiteSpace()?.Trim().InternSafe();
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      /// <summary>
      /// Gets the color code of the user.
      /// </summary>
      public Color? Color => _color;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal string ColorSetter
      {
        set
        {
          _color = ColorFromString(value);
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      /// <summary>
      /// Gets the last update time of this instance.
      /// </summary>
      public DateTime LastUpdateTimeUtc { get; protected set; }

      /// <summary>
      /// Determines whether this instance equals the specified other instance.
      /// </summary>
      /// <param name="other">
      /// The other <see cref="UserInfo"/> instance to test.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if both instances are considered to be equal, otherwise
      /// <see langword="false"/>.
      /// </returns>
      public bool Equals(UserInfo other)
      {
        if (other == null)
          return false;
        else if (this == other)
          return true;

        return
          string.Equals(_login, other._login, StringComparison.OrdinalIgnoreCase) &&
          string.Equals(_screenName, other._screenName, StringComparison.Ordinal) &&
          string.Equals(_icon, other._icon, StringComparison.OrdinalIgnoreCase) &&
          Nullable.Equals(_color, other._color);
      }

      ///<inheritdoc/>
      public override bool Equals(object obj)
        => Equals(obj as UserInfo);

      ///<inheritdoc/>
      public override int GetHashCode()
        => _login != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(_login) : 0;

      ///<inheritdoc/>
      public override string ToString()
      {
        if (_screenName != null)
          return _screenName + "/" + (_login ?? "<null>") +
            "; icon='" + (_icon ?? "<noimg>") + "'; color='" +
            (_color.HasValue ? _color.Value.ToString() : "<nocolor>") + "'";
        else
          return (_login ?? "<null>") + "; icon='" + (_icon ?? "<default>") + "'; color='" +
            (_color.HasValue ? _color.Value.ToString() : "<default>") + "'";
      }

      private bool MergeScreenName(string newScreenName)
      {
        if (!string.Equals(_screenName, newScreenName))
        {
          _screenName = newScreenName;
          return true;
        }
        else
          return false;
      }

      private bool MergeIcon(string newIcon)
      {
        if (!string.Equals(newIcon, _icon, StringComparison.OrdinalIgnoreCase))
        {
          _icon = newIcon;
          return true;
        }
        else
          return false;
      }

      private bool MergeColor(Color? newColor)
      {
        if (!Nullable.Equals(newColor, _color))
        {
          _color = newColor;
          return true;
        }
        else
          return false;
      }

      /// <summary>
      /// Merges the data of the specified other instance into this instance.
      /// </summary>
      /// <param name="other">
      /// The instance to merge from.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if this instance was modified, otherwise <see langword="false"/>.
      /// </returns>
      public bool MergeWith(UserInfo other)
      {
        if (!string.Equals(_login, other._login, StringComparison.OrdinalIgnoreCase))
          throw new InvalidOperationException("Account name mismatch in UserInfo merge.");

        bool modified = false;
        if (other.LastUpdateTimeUtc > LastUpdateTimeUtc)
        {
          modified |= MergeScreenName(other._screenName ?? _screenName);
          modified |= MergeIcon(other._icon ?? _icon);
          modified |= MergeColor(other._color != null ? other._color : _color);
          if (modified)
            LastUpdateTimeUtc = other.LastUpdateTimeUtc;
        }
        else
        {
          modified |= MergeScreenName(_screenName ?? other._screenName);
          modified |= MergeIcon(_icon ?? other._icon);
          modified |= MergeColor(_color != null ? _color : other._color);
        }

        return modified;
      }

      string _login, _screenName, _icon;
      Color? _color;
    }

    /// <summary>
    /// Represents information about participants within a chat room.
    /// </summary>
    public sealed class ParticipantInfo : UserInfo, IEquatable<ParticipantInfo>, ICloneable<ParticipantInfo>, ICloneable
    {
      /// <summary>
      /// Initializes a new instance of the ParticipantInfo class.
      /// </summary>
      public ParticipantInfo()
        : base()
      {
      }

      /// <summary>
      /// Initializes a new instance of the ParticipantInfo class with a specified login name.
      /// </summary>
      /// <param name="login">
      /// The login name of the participant.
      /// </param>
      public ParticipantInfo(string login)
        : base(login)
      {
      }

      /// <summary>
      /// Initializes the ParticipantInfo instance with the specified instance to copy
      /// member values from.
      /// </summary>
      /// <param name="info">
      /// The instance to copy member values from.
      /// </param>
      public ParticipantInfo(ParticipantInfo info)
        : base(info)
      {
        _isOnline = info._isOnline;
        _presence = info._presence;
      }

      /// <summary>
      /// Gets a value indicating whether this participant is online connect the system.
      /// </summary>
      public bool IsOnline => _isOnline;

      /// <summary>
      /// Gets the presence state of this participant within a chat room.
      /// </summary>
      public Presence? Presence => _presence;

      public bool? IsMember => _presence.HasValue ? _presence != ChatQueries.Presence.Disconnected : (bool?)null;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal int? LoggedInSetter
      {
        set
        {
          _isOnline = value == 1;
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal int? InRoomSetter
      {
        set
        {
          _presence = (Presence?)value;
          LastUpdateTimeUtc = DateTime.UtcNow;
        }
      }

      /// <summary>
      /// Creates a deep-copy duplicate of this instance.
      /// </summary>
      /// <returns>
      /// The clone.
      /// </returns>
      public ParticipantInfo Clone()
        => new ParticipantInfo(this);

      object ICloneable.Clone() => Clone();

      /// <summary>
      /// Determines whether this instance equals the specified other instance.
      /// </summary>
      /// <param name="other">
      /// The other <see cref="ParticipantInfo"/> instance to test.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if both instances are considered to be equal, otherwise
      /// <see langword="false"/>.
      /// </returns>
      public bool Equals(ParticipantInfo other)
      {
        if (!base.Equals(other))
          return false;

        return
          _isOnline == other._isOnline &&
          _presence == other._presence;
      }

      ///<inheritdoc/>
      public override bool Equals(object obj)
        => Equals(obj as ParticipantInfo);

      ///<inheritdoc/>
      public static bool Equals(ParticipantInfo x, ParticipantInfo y)
        => (x != null) ? x.Equals(y) : (y == null);

      ///<inheritdoc/>
      public override int GetHashCode()
        => Login != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(Login) : 0;

      ///<inheritdoc/>
      public override string ToString()
        => $"{base.ToString()}; pres='{_presence ?? ChatQueries.Presence.Unknown}'";

      private bool MergeIsOnline(bool isOnline)
      {
        if (isOnline != _isOnline)
        {
          _isOnline = isOnline;
          return true;
        }
        else
          return false;
      }

      private bool MergePresence(Presence? newPresence)
      {
        if (newPresence != _presence)
        {
          _presence = newPresence;
          return true;
        }
        else
          return false;
      }

      /// <summary>
      /// Merges the data of the specified other participant into this instance.
      /// </summary>
      /// <param name="other">
      /// The participant to merge from.
      /// </param>
      /// <returns>
      /// <see langword="true"/> if this instance was modified, otherwise <see langword="false"/>.
      /// </returns>
      public bool MergeWith(ParticipantInfo other)
      {
        bool newer = other.LastUpdateTimeUtc > LastUpdateTimeUtc;
        bool isPresent = other._presence == ChatQueries.Presence.Present ||
          other._presence == ChatQueries.Presence.Updated;
        bool modified = false;
        if (newer)
          modified |= MergeIsOnline(other._isOnline);
        modified |= MergePresence((newer || isPresent) ?
          (other._presence != null ? other._presence : _presence) :
          (_presence != null ? _presence : other._presence));

        return modified | base.MergeWith(other);
      }

      bool _isOnline;
      Presence? _presence;
    }

    /// <summary>
    /// Represents information about an invitation to join a chat room.
    /// </summary>
    public sealed class InvitationInfo : ICloneable<InvitationInfo>, ICloneable
    {
      internal InvitationInfo()
      {
      }

      private InvitationInfo(InvitationInfo info)
      {
        _screenName = info._screenName;
        _chatRoomName = info._chatRoomName;
        _chatRoomType = info._chatRoomType;
        _invitationFlag = info._invitationFlag;
      }

      /// <summary>
      /// Gets the nickname of the invitor.
      /// </summary>
      public string InviterScreenName
      {
        get => _screenName;
        internal set => _screenName = value.InternSafe();
      }

      /// <summary>
      /// Gets the chat room name.
      /// </summary>
      public string ChatRoom
      {
        get => _chatRoomName;
        internal set => _chatRoomName = value.InternSafe();
      }

      /// <summary>
      /// Gets the type of the chat room.
      /// </summary>
      public ChatRoomType RoomType => _chatRoomType;

      /// <summary>
      /// Gets the invitation state.
      /// </summary>
      public ChatInvitationFlag InvitationFlag => _invitationFlag;

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal int? ChatRoomTypeSetter
      {
        set => _chatRoomType = (ChatRoomType?)value ?? ChatRoomType.PreDefined;
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal int? InvitedFlagSetter
      {
        set => _invitationFlag = (ChatInvitationFlag?)value ?? ChatInvitationFlag.Invited;
      }

      /// <summary>
      /// Performs a deep-copy duplication of this instance.
      /// </summary>
      /// <returns>
      /// The clone.
      /// </returns>
      public InvitationInfo Clone()
        => new InvitationInfo(this);

      object ICloneable.Clone() => Clone();

      string _screenName, _chatRoomName;
      ChatRoomType _chatRoomType;
      ChatInvitationFlag _invitationFlag;
    }

    /// <summary>
    /// Contains information about a message sent to a chat room.
    /// </summary>
    public sealed class ChatMessage : UserInfo, ICloneable<ChatMessage>, ICloneable
    {
      /// <summary>
      /// Constructs a new ChatMessage instance.
      /// </summary>
      public ChatMessage()
      {
      }

      private ChatMessage(ChatMessage msg)
        : base(msg)
      {
        TimeUtc = msg.TimeUtc;
        Text = msg.Text;
        _attachment = msg._attachment;
        _attachmentType = msg._attachmentType;
      }

      /// <summary>
      /// Gets the time of the message, in UTC.
      /// </summary>
      public DateTime? TimeUtc { get; internal set; }

      /// <summary>
      /// Gets the message text.
      /// </summary>
      public string Text { get; internal set; }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal string AttachmentTypeSetter
      {
        set => _attachmentType = value.InternSafe();
      }

      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      internal string AttachmentSetter
      {
        set => _attachment = value;
      }

      /// <summary>
      /// Gets the attachment dat attached to this chat message.
      /// </summary>
      public ChatMessageAttachment? Attachment
      {
        get
        {
          return (_attachmentType != null && _attachment != null) ?
            new ChatMessageAttachment(_attachmentType, _attachment) :
            (ChatMessageAttachment?)null;
        }
      }

      /// <summary>
      /// Performs a deep-copy duplication of this instance.
      /// </summary>
      /// <returns>
      /// The clone.
      /// </returns>
      public ChatMessage Clone()
        => new ChatMessage(this);

      object ICloneable.Clone() => Clone();

      ///<inheritdoc/>
      public override string ToString()
        => $"{base.ToString()}; text={Text ?? "<null>"}";

      string _attachment, _attachmentType;
    }
  }
}
