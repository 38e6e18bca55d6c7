using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace QuadeRex.Authentication
{
    static class XmlExtensions
    {
        public static void RemoveElement(this XElement parent, XName name)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }
            parent.SetElementValue(name, null);
        }

        /// <summary>
        /// Get or add an element
        /// </summary>
        /// <remarks>
        /// If the element exists, will move it after previousSibling.
        /// </remarks>
        public static XElement GetOrAddAfter(this XElement root, XName name, XElement previousSibling)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
            if (previousSibling == null)
            {
                throw new ArgumentNullException("previousSibling");
            }
            if (previousSibling.Parent != root)
            {
                throw new ArgumentException("previousSibling must be a child of root");
            }
            XElement xe = root.Elements(name).FirstOrDefault();
            if (xe == null)
            {
                xe = new XElement(name);
                previousSibling.AddAfterSelf(xe);
            }
            else
            {
                // Ensure we are after 'previousSibling'
                if (!xe.IsAfter(previousSibling))
                {
                    xe.Remove();
                    previousSibling.AddAfterSelf(xe);
                }
            }
            return xe;
        }

        /// <summary>
        /// Get or add an element
        /// </summary>
        /// <remarks>
        /// If the element does not exist, it is added at the end.
        /// </remarks>
        public static XElement GetOrAdd(this XContainer root, XName name)
        {
            if (root == null)
            {
                throw new ArgumentNullException("root");
            }
            var result = root.Element(name);
            if (result == null)
            {
                result = new XElement(name);
                root.Add(result);
            }
            return result;
        }
    }
}
