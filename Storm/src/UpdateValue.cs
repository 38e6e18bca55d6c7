/*
 * A result value paired with a ReturnCode, compared by value. The one-argument constructor implies
 * Ok. MakeError puts the message in Value with the Error code. UpdateValues provides shared
 * instances for common states that carry no data.
 */
using System;
using QuadeRex;

namespace Storm
{
    public readonly struct UpdateValue : IEquatable<UpdateValue>
    {
        public UpdateValue(object val, ReturnCode retCode)
        {
            Value = val;
            RetCode = retCode;
        }

        public UpdateValue(object val) : this(val, ReturnCode.Ok) { }

        private UpdateValue(UpdateValue val)
        {
            Value = val.Value;
            RetCode = val.RetCode;
        }
        private UpdateValue(UpdateValue val, ReturnCode code)
        {
            Value = val.Value;
            RetCode = code;
        }
        public readonly object Value;
        public readonly ReturnCode RetCode;

        public override bool Equals(object obj)
        {
            if (obj is UpdateValue vlaue)
                return Equals(in vlaue);
            return false;
        }
        bool IEquatable<UpdateValue>.Equals(UpdateValue other)
        {
            return Equals(in other);
        }

        public bool Equals(in UpdateValue other)
        {
            // object.Equals lets boxed values compare by their own Equals, so two boxed 1.0 values
            // are equal, and two null values count as equal.
            return RetCode == other.RetCode && object.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            // A null value hashes as 0, which keeps the hash consistent with Equals treating two
            // nulls as equal.
            return HashCodeUtils.Combine((int)RetCode, Value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return RetCode.ToString() + "/" + (Value?.ToString() ?? "null");
        }

        public static bool operator ==(UpdateValue left, UpdateValue right)
        {
            return left.Equals(in right);
        }

        public static bool operator !=(UpdateValue left, UpdateValue right)
        {
            return !left.Equals(in right);
        }
        /// <summary>
        /// Allows a value to be split as var (code, value); the code comes first.
        /// </summary>
        public void Deconstruct(out ReturnCode retCode, out object value)
        {
            retCode = RetCode;
            value = Value;
        }
        /// <summary>
        /// Create an UpdateValue with the given error message.
        /// </summary>
        public static UpdateValue MakeError(string message)
        {
            return new UpdateValue(message, ReturnCode.Error);
        }
    }

    /// <summary>
    /// Predefined common UpdateValues.
    /// </summary>

    public static class UpdateValues
    {
        public static UpdateValue Error { get; } = new UpdateValue(null, ReturnCode.Error);

        public static UpdateValue WaitingForData { get; } = new UpdateValue(null, ReturnCode.WaitingForData);

        public static UpdateValue OutOfBounds { get; } = new UpdateValue(null, ReturnCode.OutOfBounds);

        public static UpdateValue Empty { get; } = new UpdateValue(null, ReturnCode.Empty);

        /// <summary>
        /// Shares the Empty code but carries "-" as its value, so it compares unequal to
        /// UpdateValues.Empty.
        /// </summary>
        public static UpdateValue NotAvailable { get; } = new UpdateValue("-", ReturnCode.Empty);
    }
}
