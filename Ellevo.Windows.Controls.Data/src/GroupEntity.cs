/*
 * Symbol entity that names a group, keeps the name as its expression and is written to XML as a
 * Group element with a Name attribute. The static constructor registers the type with
 * XSerialization for SymbolEntity. The expression never changes, so Clone and ReplaceExpression
 * build new instances.
 */
using System;
using System.Xml.Linq;
using QuadeRex;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    [Serializable]
    [XSerializable("Group")]
    public sealed class GroupEntity : SymbolEntity
    {
        static GroupEntity()
        {
            XSerialization<SymbolEntity>.Register<GroupEntity>();
        }

        public GroupEntity(string name)
        {
            // A null name is rejected.
            _expression = name ?? throw new ArgumentNullException(nameof(name));
        }

        public override string Expression
        {
            get { return _expression; }
        }

        public override SymbolEntity Clone()
        {
            return new GroupEntity(this.Expression);
        }

        public override SymbolEntity ReplaceExpression(string expression)
        {
            return new GroupEntity(expression ?? throw new ArgumentNullException(nameof(expression)));
        }

        private const string NameAttributeName = "Name";

        private void XSerialize(XElement element)
        {
            element.Add(new XAttribute(NameAttributeName, this.Expression));
        }

        /// <summary>
        /// A missing Name attribute yields null instead of an exception.
        /// </summary>
        private static GroupEntity XDeserialize(XElement element)
        {
            string name = element.GetAttributeAsString(NameAttributeName);
            return null != name ? new GroupEntity(name) : null;
        }

        public const string GroupPrefix = " ";

        /// <summary>
        /// Null or empty expressions never count as groups.
        /// </summary>
        public static bool HasGroupPrefix(string expression)
        {
            return !string.IsNullOrEmpty(expression) && expression.StartsWith(GroupPrefix);
        }

        private readonly string _expression;
    }
}
