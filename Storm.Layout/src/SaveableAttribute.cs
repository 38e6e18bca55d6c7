/*
 * Marks a property or field as saveable, recording a SaveType and, optionally, a default value.
 */
using System;

namespace Storm.Layout
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SaveableAttribute : Attribute
    {
        private readonly SaveType _type;
        private readonly object _defaultVal;
        /// <summary>
        /// Set only by the three-argument constructor, so a default of null can be told apart from
        /// having no default at all.
        /// </summary>
        private readonly bool _hasDefaultValue;

        /// <summary>
        /// Used without arguments, the attribute means a shallow save with no default.
        /// </summary>
        public SaveableAttribute()
            : this(SaveType.Shallow)
        {
        }

        public SaveableAttribute(SaveType type)
        {
            _type = type;
        }

        public SaveableAttribute(SaveType type, object defaultVal)
        {
            _type = type;
            _defaultVal = defaultVal;
            _hasDefaultValue = true;
        }

        public SaveType Type
        {
            get { return _type; }
        }

        public object DefaultValue
        {
            get { return _defaultVal; }
        }

        public bool HasDefaultValue
        {
            get { return _hasDefaultValue; }
        }
    }
}
