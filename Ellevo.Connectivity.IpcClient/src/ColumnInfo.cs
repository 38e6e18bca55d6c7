using System;

namespace Ellevo.Connectivity.IpcClient
{
    /// <summary>
    /// A column of a <see cref="TableStorage"/>: its name, value type, decimals, key position, and
    /// whether it indexes the rows or was made from a metadata field.
    /// </summary>
    public sealed class ColumnInfo
    {
        public ColumnInfo(string name, Type type, int? precision = null, int? key = null, bool isIndex = false, bool isMetadata = false)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Type = type ?? throw new ArgumentNullException(nameof(type));
            Precision = precision;
            Key = key;
            IsIndex = isIndex;
            IsMetadata = isMetadata;
        }

        public string Name { get; }

        public Type Type { get; }

        public int? Precision { get; }

        public int? Key { get; }

        public bool IsIndex { get; }

        public bool IsMetadata { get; }

        public override string ToString() => $"{Name} ({Type.Name})";
    }
}
