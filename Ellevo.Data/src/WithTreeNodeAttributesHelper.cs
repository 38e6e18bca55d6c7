/*
 * Finds the attributes shared by a group of symbol tree nodes, adds attributes to a list without
 * duplicates, and tests a node for particular attribute types. Intersection gathers each non-null
 * node's non-empty attribute array lazily and passes that stream to IntersectMany.
 * SymbolTreeNodeAttribute matches a comma-separated condition string against its Name, with an
 * optional state in parentheses that subclasses check by overriding MatchesState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuadeRex.Collections;

namespace Ellevo.Data {
    public static class WithNodeAttributesHelper {
        public static IEnumerable<SymbolTreeNodeAttribute> IntersectAttributes(params WithNodeAttributes[] attributeProviders) {
            return IntersectAttributesInternal(attributeProviders);
        }
        public static IEnumerable<SymbolTreeNodeAttribute> IntersectAttributes(this IEnumerable<WithNodeAttributes> collection) {
            return IntersectAttributesInternal(collection);
        }
        /// <summary>
        /// A null collection returns the attributes array itself, unfiltered. Otherwise the result
        /// copies the collection in order and appends each given attribute not already present by
        /// Equals. A repeat within attributes is added only once, because each check also sees the
        /// items just appended.
        /// </summary>
        public static IEnumerable<SymbolTreeNodeAttribute> AddAttributes(this IEnumerable<SymbolTreeNodeAttribute> collection, params SymbolTreeNodeAttribute[] attributes) {
            if (collection == null) {
                return attributes;
            }
            var items = new List<SymbolTreeNodeAttribute>(collection);
            for (var i = 0; i < attributes.Length; i++) {
                if (!items.Contains(attributes[i])) {
                    items.Add(attributes[i]);
                }
            }
            return items;
        }
        private static IEnumerable<SymbolTreeNodeAttribute> IntersectAttributesInternal(IEnumerable<WithNodeAttributes> collection) {
            if (collection == null) {
                return null;
            }
            // A null input yields null rather than an empty sequence.
            return ExtractAttributeArraysStream(collection).IntersectMany();
        }
        /// <summary>
        /// True if the node has any one of the three attribute types, checked in the order written.
        /// </summary>
        public static bool IsSpecialTreeNode(this WithNodeAttributes node) {
            return node.IsDataHubNode() || node.IsLocalNode() || node.IsUdfNode();
        }
        public static bool IsDataHubNode(this WithNodeAttributes node) {
            return SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.DataHubNodeAttribute>(node);
        }
        public static bool IsUdfNode(this WithNodeAttributes node) {
            return SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.MarketScriptNodeAttribute>(node);
        }
        public static bool IsLocalNode(this WithNodeAttributes node) {
            return SymbolTreeNodeAttributes.HasAttribute<SymbolTreeNodeAttributes.LocalNodeAttribute>(node);
        }
        /// <summary>
        /// Nodes that are null or whose attribute array is default or empty are skipped, so they
        /// have no effect on the intersection. The sequence is evaluated lazily as it is consumed.
        /// </summary>
        internal static IEnumerable<IEnumerable<SymbolTreeNodeAttribute>> ExtractAttributeArraysStream(IEnumerable<WithNodeAttributes> collection) {
            foreach (var item in collection) {
                if (item != null) {
                    ReadOnlyArray<SymbolTreeNodeAttribute> nodeAttributes = item.NodeAttributes;
                    if (!nodeAttributes.IsDefaultOrEmpty) {
                        yield return nodeAttributes;
                    }
                }
            }
        }
    }
    public class TreeNodeAttributeAttribute : Attribute {
        public TreeNodeAttributeAttribute(string name = null) {
            Name = name;
        }
        public string Name { get; }
    }
    /// <summary>
    /// Nodes may have special attributes when they are part of the symbol tree.
    /// <para/>
    /// When multiple nodes are selected, the ui may want to determine what functionality to present based on the
    /// attributes common to all nodes.
    /// <para/>
    /// The NodeAttributes of each node is an array in case a node have multiple attributes.
    /// </summary>
    public abstract class SymbolTreeNodeAttribute {
        /// <summary>
        /// The name can be matched using a simple match, eg. "DataHub".
        /// <para/>
        /// A state in parentheses may also be given, which is matched by <see cref="MatchesState"/>, eg. "MarketScript(state)".
        /// </summary>
        public abstract string Name { get; }
        /// <summary>
        /// Each comma-separated segment is tried in turn, and the first one that matches returns
        /// true. For "DataHub,MarketScript(x)" the segments are "DataHub" and "MarketScript(x)".
        /// Segments are not trimmed, so " DataHub" fails. An empty string returns false.
        /// </summary>
        public bool Matches(string str) {
            int p = 0;
            while (p < str.Length) {
                int i = p;
                for (; i < str.Length && str[i] != ','; i++) {
                }
                var c = str.Substring(p, i - p);
                if (MatchesSingleCondition(c)) {
                    return true;
                }
                p = i + 1;
            }
            return false;
        }
        /// <summary>
        /// The state is split off only when a ")" comes after the first "(". For "MarketScript(on)"
        /// the name is "MarketScript" and the state is "on". For "A(b" the whole string is compared
        /// as the name. Names are compared ignoring case.
        /// </summary>
        private bool MatchesSingleCondition(string str) {
            string name = str;
            int p = str.IndexOf("(");
            bool matchState = true;
            if (p >= 0) {
                int e = str.LastIndexOf(")");
                if (e > p) {
                    name = str.Substring(0, p);
                    string state = str.Substring(p + 1, e - p - 1);
                    matchState = MatchesState(state);
                }
            }
            return Name.Equals(name, StringComparison.OrdinalIgnoreCase) && matchState;
        }
        /// <summary>
        /// With this default, any state is accepted, so only the name decides the match.
        /// </summary>
        protected virtual bool MatchesState(string state) {
            return true;
        }
    }
}
