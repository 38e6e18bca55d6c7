/*
 * Builds a NodeAttributesCondition from a comma-separated list of attribute conditions given in
 * XAML. With no list, one cached condition is shared that accepts any non-empty attribute set.
 * Otherwise every trimmed entry must be matched by at least one attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using QuadeRex.Collections;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    [MarkupExtensionReturnType(typeof(NodeAttributesCondition))]
    public class NodeAttributesConditionExtension : MarkupExtension
    {
        private static NodeAttributesCondition? _conditionAny;

        public NodeAttributesConditionExtension() {}

        public NodeAttributesConditionExtension(string attributes)
        {
            Attributes = attributes;
        }

        [ConstructorArgument("attributes")]
        public string? Attributes { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValueInternal(Attributes!);
        }
        
        private static NodeAttributesCondition ProvideValueInternal(string condition)
        {
            // Use default "any" condition
            if (condition == null)
            {
                // Created once and stored in the static field, so every extension without
                // Attributes returns the same condition object.
                return _conditionAny ??= 
                    new NodeAttributesCondition(HasAnyAttributes);
            }

            // The Select is lazy, so splitting and trimming run again each time the condition is
            // evaluated; "a, b" yields "a" and "b".
            var attributeConditions = condition
                .Split(',')                                 
                .Select(c => c.Trim());                     

            // An empty attribute set fails at once; for "a, b" there must be one attribute
            // matching "a" and one matching "b", which may be the same attribute.
            return new NodeAttributesCondition(
                attributes => !attributes.IsDefaultOrEmpty &&
                              attributeConditions.All(
                                  condition => attributes.Any(
                                      attribute => attribute.Matches(condition))));
        }

        private static bool AllSatisfy(IEnumerable<SymbolTreeNodeAttribute> attributes, IEnumerable<string> conditions) => 
            conditions.All(c => attributes.Any(a => a.Matches(c)));

        private static bool HasAnyAttributes(ReadOnlyArray<SymbolTreeNodeAttribute> attributes) => 
            attributes.AsNullable?.Any() == true;
    }
}
