/*
 * Keeps two caches of XElement-to-R deserializers for each T and R pair: one for element-based
 * reading and one for attribute-based reading. Both caches are keyed by an expression that is
 * compared with ExpressionComparer.Instance. Set and TryGet pick the cache from an XmlNodeType, so
 * a deserializer stored as Element is never returned for Attribute, and the reverse also holds.
 */
using System;
using System.Xml;
using System.Linq.Expressions;
using System.Xml.Linq;
using QuadeRex.Collections;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    // Storage of xml deserializers
    internal static class XmlDeserializerStorage<T,R>
    {
        /// <summary>
        /// Holds entries stored with XmlNodeType.Element; the same key can map to a different
        /// deserializer in the attribute cache.
        /// </summary>
        public static readonly AssociativeCache<Expression<Func<T, R>>, Func<XElement, R>> ElementDeserializerCache =
            new AssociativeCache<Expression<Func<T, R>>, Func<XElement, R>>(50, ExpressionComparer.Instance);

        /// <summary>
        /// Holds entries stored with XmlNodeType.Attribute.
        /// </summary>
        public static readonly AssociativeCache<Expression<Func<T, R>>, Func<XElement, R>> AttributeDeserializerCache =
            new AssociativeCache<Expression<Func<T, R>>, Func<XElement, R>>(50, ExpressionComparer.Instance);

        public static void Set(Expression<Func<T, R>> key, XmlNodeType nodeType, Func<XElement, R> value)
        {
            switch (nodeType)
            {
                case XmlNodeType.Element: ElementDeserializerCache.Set(key, value); break;
                case XmlNodeType.Attribute: AttributeDeserializerCache.Set(key, value); break;
                // Any other node type is dropped silently: nothing is stored and no exception is
                // thrown.
                default:
                    break;
            }
        }
        public static bool TryGet(Expression<Func<T, R>> key, XmlNodeType nodeType, out Func<XElement, R> result)
        {
            switch (nodeType)
            {
                case XmlNodeType.Element: return ElementDeserializerCache.TryGet(key, out result);
                case XmlNodeType.Attribute: return AttributeDeserializerCache.TryGet(key, out result);
                // Node types other than Element and Attribute always report a miss with a null
                // result, matching Set, which stores nothing for them.
                default:
                    result = null;
                    return false;
            }
        }

    }
}
