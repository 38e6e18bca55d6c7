using System;

namespace Ellevo.Data
{
    public struct ChatRoomInfo : IEquatable<ChatRoomInfo>
    {
        /// <summary>
        /// Instantiates a new <see cref="ChatRoomInfo"/> with the given name and type.
        /// </summary>
        /// <param name="name">Chat room name.</param>
        /// <param name="type">Chat room type.</param>
        public ChatRoomInfo(string name, ChatRoomType type)
        {
            if (name == null) throw new ArgumentNullException("name", "Chat room name cannot be null.");

            Name = name;
            Type = type;
        }

        /// <summary>
        /// Chat room name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Chat room type.
        /// </summary>
        public ChatRoomType Type { get; }

        public bool Equals(ChatRoomInfo other) => Name == other.Name && Type == other.Type;

        public override bool Equals(object? obj) => obj is ChatRoomInfo && Equals((ChatRoomInfo)obj);

        public override int GetHashCode() => QuadeRex.HashCodeUtils.Combine(Name, Type);

        public override string ToString() => $"{Name} ({Type})";
    }
}
