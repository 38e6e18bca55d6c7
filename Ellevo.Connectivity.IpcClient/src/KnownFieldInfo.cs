/*
 * Immutable record of one known data field: its string id, declared CLR type, wire value kind,
 * member name, optional description and quantity flag. Id, type and name are required when it is
 * built.
 */
using System;
using QuadeRex;

namespace Ellevo.Connectivity.IpcClient
{
    public readonly struct KnownFieldInfo
    {
        public string Id { get; }

        public Type Type { get; }

        public MvFieldType FieldType { get; }

        public string Name { get; }

        public string Description { get; }

        public bool IsQuantity { get; }

        public KnownFieldInfo(string id, 
            Type type, 
            MvFieldType fieldType, 
            string name,
            string description, 
            bool isQuantity)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            Type = type ?? throw new ArgumentNullException(nameof(type));
            FieldType = fieldType;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // Only Description may be null.
            Description = description;
            IsQuantity = isQuantity;
        }
    }
}
