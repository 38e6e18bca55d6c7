/*
 * Identifies a server environment by a display name and an id, both required to be non-null. It is
 * a value type, and two environments are equal only when both strings match ordinally. The
 * serialized form is "name=id", or just the name when both are equal. Parse reads only the
 * two-part form, while TryParse also accepts a bare name.
 */
using System;
using System.Diagnostics;

using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    public readonly partial struct ServerEnvironment : IEquatable<ServerEnvironment>
    {
        public string Name { get; }

        public string Id { get; }

        public ServerEnvironment(string nameAndId)
            : this(nameAndId, nameAndId)
        {
        }

        public ServerEnvironment(string name, string id)
        {
            Name = name ?? throw new ArgumentNullException(paramName: nameof(name));
            Id = id ?? throw new ArgumentNullException(paramName: nameof(id));
        }

        /// <summary>
        /// Example: name "Prod" and id "p1" give "Prod=p1". Name and id both "Prod" give "Prod",
        /// which Parse rejects but TryParse accepts.
        /// </summary>
        public string GetSerialized()
        {
            return  (String.Equals(Name, Id)) ? Name : this.Name + "=" + this.Id;
        }

        public override string ToString()
        {
            return ((object)this.Name == (object)this.Id) ? this.Name : this.Name + " (" + this.Id + ")";
        }

        public override int GetHashCode()
        {
            return HashCodeUtils.Combine(Name, Id);
        }

        /// <summary>
        /// Ordinal, case-sensitive comparison of both fields, so "prod" and "Prod" are different
        /// environments.
        /// </summary>
        public bool Equals(in ServerEnvironment other)
        {
            return string.Equals(Name, other.Name)
                && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj is ServerEnvironment other) { return Equals(in other); }
            return false;
        }

        bool IEquatable<ServerEnvironment>.Equals(ServerEnvironment other)
        {
            return Equals(in other);
        }

        public static bool operator ==(in ServerEnvironment x, in ServerEnvironment y)
        {
            return x.Equals(in y);
        }

        public static bool operator !=(in ServerEnvironment x, in ServerEnvironment y)
        {
            return x.Equals(in y) == false;
        }

        /// <exception cref="ArgumentNullException"><paramref name="str"/> is <see langword="null"/>.</exception>
        /// <exception cref="FormatException">The serialized <paramref name="str"/> is in bad shape.</exception>
        public static ServerEnvironment Parse(string str)
        {
            if (str == null) { throw new ArgumentNullException(paramName: nameof(str)); }

            // Trims the whole input and each part, so " Prod = p1 " gives name "Prod" and id "p1".
            // "a=b=c" splits into three tokens and throws FormatException, as do "=p1" and
            // "Prod=".
            string[] tokens = str.Trim().Split('=');
            if (tokens.Length != 2) { throw new FormatException("Malformed environment: " + str); }

            string name = tokens[0].Trim();
            string id = tokens[1].Trim();
            if (name.Length == 0 || id.Length == 0) { throw new FormatException("Malformed environment: " + str); }

            return new ServerEnvironment(name, id);
        }

        public static bool TryParse(string str, out ServerEnvironment environment)
        {
            // On every false return the out value is default(ServerEnvironment), not the Default
            // property.
            environment = default;

            if (String.IsNullOrEmpty(str))
            {
                return false;
            }

            // Only the first '=' splits, and nothing is trimmed: "a=b=c" gives name "a" and id
            // "b=c". With no '=' the whole string goes to the one-argument constructor; with a
            // leading '=' the rest after it does.
            int tokenPosition = str.IndexOf('=');
            if (tokenPosition < 0)
            {
                environment = new ServerEnvironment(str);
            }
            else if (tokenPosition == 0)
            {
                environment = new ServerEnvironment(str.Substring(1));
            }
            else if (str.Length - tokenPosition <= 1)
            {
                // If the token is at the end, that's a fault!
                string msg = $"Invalid server environment: \"{str}\"";
                Trace.TraceWarning(msg);
                return false;
            }
            else
            {
                environment = new ServerEnvironment(name: str.Substring(0, tokenPosition), id: str.Substring(tokenPosition + 1));
            }

            return true;
        }

        /// <summary>
        /// True only for the Default instance's empty strings; a zero-initialized struct has null
        /// fields and reports false.
        /// </summary>
        public bool IsDefault => Name == string.Empty && Id == string.Empty;

        public static ServerEnvironment Default { get; } = new ServerEnvironment(name: string.Empty, id: string.Empty);
    }
}
