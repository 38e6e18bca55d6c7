/*
 * Wraps a string in its own type; Value may be null.
 */
namespace Ellevo.Connectivity.IpcClient
{
    public readonly struct CompressedString
    {
        public string Value { get; }

        public CompressedString(string value)
            => Value = value;
    }
}
