/*
 * Models a value that holds exactly one of six payloads: an array, a string, a Guid, an XML
 * element, an XML attribute or an arbitrary object. Each kind is a nested subclass, built through
 * the static factory methods, and Tag recovers which kind an instance is by testing its runtime
 * type. Equality, ordering and hashing all read Tag first, then cast to the matching subclass and
 * compare or hash its single field. Hashing uses a node budget passed by reference, so nested
 * payloads share one limit on how much structure is visited.
 */
using System;
using System.Xml;
using Microsoft.FSharp.Core;

namespace Storm.Types
{
    [Serializable]
    public class InstanceTypes : IStructuralHash, IComparable
    {
        /// <summary>
        /// Tag values also fix the order between kinds in CompareTo, so renumbering them changes
        /// sort results.
        /// </summary>
        public const int tag_MyArray = 0;
        public const int tag_MyString = 1;
        public const int tag_MyGuid = 2;
        public const int tag_MyXmlElement = 3;
        public const int tag_MyXmlAttribute = 4;
        public const int tag_MyObjectHandle = 5;

        /// <summary>
        /// Any instance that is none of the five tested subclasses falls through to tag_MyArray,
        /// including one made with the public parameterless constructor.
        /// </summary>
        public int Tag
        {
            get
            {
                if (this is _MyObjectHandle)
                {
                    return tag_MyObjectHandle;
                }
                if (this is _MyXmlAttribute)
                {
                    return tag_MyXmlAttribute;
                }
                if (this is _MyXmlElement)
                {
                    return tag_MyXmlElement;
                }
                if (this is _MyGuid)
                {
                    return tag_MyGuid;
                }
                if (this is _MyString)
                {
                    return tag_MyString;
                }
                return tag_MyArray;
            }
        }

        public InstanceTypes()
        {
        }

        public bool IsMyArray()
        {
            return this is _MyArray;
        }

        /// <summary>
        /// The cast throws InvalidCastException unless this is a _MyArray, so callers check
        /// IsMyArray first; the other payload properties below follow the same rule.
        /// </summary>
        public Array MyArray1
        {
            get { return ((_MyArray)this)._MyArray1; }
        }

        /// <summary>
        /// The factory stores the reference as given and does not check for null.
        /// </summary>
        public static InstanceTypes MyArray(Array MyArray1)
        {
            return new _MyArray(MyArray1);
        }

        public bool IsMyString()
        {
            return this is _MyString;
        }

        public string MyString1
        {
            get { return ((_MyString)this)._MyString1; }
        }

        public static InstanceTypes MyString(string MyString1)
        {
            return new _MyString(MyString1);
        }

        public bool IsMyGuid()
        {
            return this is _MyGuid;
        }

        public Guid MyGuid1
        {
            get { return ((_MyGuid)this)._MyGuid1; }
        }

        public static InstanceTypes MyGuid(Guid MyGuid1)
        {
            return new _MyGuid(MyGuid1);
        }

        public bool IsMyXmlElement()
        {
            return this is _MyXmlElement;
        }

        public XmlElement MyXmlElement1
        {
            get { return ((_MyXmlElement)this)._MyXmlElement1; }
        }

        public static InstanceTypes MyXmlElement(XmlElement MyXmlElement1)
        {
            return new _MyXmlElement(MyXmlElement1);
        }

        public bool IsMyXmlAttribute()
        {
            return this is _MyXmlAttribute;
        }

        public XmlAttribute MyXmlAttribute1
        {
            get { return ((_MyXmlAttribute)this)._MyXmlAttribute1; }
        }

        public static InstanceTypes MyXmlAttribute(XmlAttribute MyXmlAttribute1)
        {
            return new _MyXmlAttribute(MyXmlAttribute1);
        }

        public bool IsMyObjectHandle()
        {
            return this is _MyObjectHandle;
        }

        public object MyObjectHandle1
        {
            get { return ((_MyObjectHandle)this)._MyObjectHandle1; }
        }

        public static InstanceTypes MyObjectHandle(object MyObjectHandle1)
        {
            return new _MyObjectHandle(MyObjectHandle1);
        }

        /// <summary>
        /// A null argument casts to null and yields 1; any other non-InstanceTypes object makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            return CompareTo((InstanceTypes)obj);
        }

        /// <summary>
        /// 18 is the total node budget for one hash, shared by this value and whatever its payload
        /// hashes in turn.
        /// </summary>
        public override int GetHashCode()
        {
            int nodes = 18;
            return ((IStructuralHash)this).GetStructuralHashCode(ref nodes);
        }

        /// <summary>
        /// Each call spends one node on itself and then passes the shrinking counter on, so a deep
        /// or large payload stops being examined once the budget runs out.
        /// </summary>
        public int GetStructuralHashCode(ref int nodesRemaining)
        {
            nodesRemaining = nodesRemaining - 1;
            int tag = this.Tag;

            // With the budget used up, only the kind is hashed, so all values of the same kind
            // collide at this depth.
            if (nodesRemaining == 0)
            {
                return tag;
            }

            switch (tag)
            {
                case tag_MyString:
                    {
                        string text = ((_MyString)this)._MyString1;
                        int textHash = 0;
                        // A null string hashes as 0 and spends no extra node; a non-null string
                        // costs one more node before its own hash is taken.
                        if (text != null)
                        {
                            nodesRemaining = nodesRemaining - 1;
                            textHash = text.GetHashCode();
                        }
                        // Adding tag doubled keeps kinds apart when payload hashes match: a null
                        // MyString gives 0 + 2 = 2, while a MyGuid adds 4 to its payload hash.
                        return textHash + (tag << 1);
                    }
                case tag_MyGuid:
                    // The F# generic hash receives the same counter, so hashing of the payload
                    // draws on the remaining budget.
                    return LanguagePrimitives.HashCompare.GenericHashParamIntrinsic<Guid>(((_MyGuid)this)._MyGuid1, ref nodesRemaining) + (tag << 1);
                case tag_MyXmlElement:
                    return LanguagePrimitives.HashCompare.GenericHashParamIntrinsic<XmlElement>(((_MyXmlElement)this)._MyXmlElement1, ref nodesRemaining) + (tag << 1);
                case tag_MyXmlAttribute:
                    return LanguagePrimitives.HashCompare.GenericHashParamIntrinsic<XmlAttribute>(((_MyXmlAttribute)this)._MyXmlAttribute1, ref nodesRemaining) + (tag << 1);
                case tag_MyObjectHandle:
                    return LanguagePrimitives.HashCompare.GenericHashParamIntrinsic<object>(((_MyObjectHandle)this)._MyObjectHandle1, ref nodesRemaining) + (tag << 1);
                default:
                    return LanguagePrimitives.HashCompare.GenericHashParamIntrinsic<Array>(((_MyArray)this)._MyArray1, ref nodesRemaining) + (tag << 1);
            }
        }

        /// <summary>
        /// Values of different kinds are ordered by tag alone; for example MyArray (0) against
        /// MyObjectHandle (5) returns 0 - 5 = -5, whatever their payloads.
        /// </summary>
        public int CompareTo(InstanceTypes obj)
        {
            if (obj == null)
            {
                return 1;
            }

            int thisTag = this.Tag;
            int otherTag = obj.Tag;

            if (thisTag != otherTag)
            {
                return thisTag - otherTag;
            }

            switch (thisTag)
            {
                case tag_MyString:
                    // Strings are compared by ordinal character codes, not culture rules;
                    // string.CompareOrdinal places a null string before any non-null one.
                    return string.CompareOrdinal(((_MyString)this)._MyString1, ((_MyString)obj)._MyString1);
                case tag_MyGuid:
                    // Same-kind payloads other than strings go through F# generic comparison,
                    // which fails at run time for a payload type it cannot order.
                    return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic<Guid>(((_MyGuid)this)._MyGuid1, ((_MyGuid)obj)._MyGuid1);
                case tag_MyXmlElement:
                    return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic<XmlElement>(((_MyXmlElement)this)._MyXmlElement1, ((_MyXmlElement)obj)._MyXmlElement1);
                case tag_MyXmlAttribute:
                    return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic<XmlAttribute>(((_MyXmlAttribute)this)._MyXmlAttribute1, ((_MyXmlAttribute)obj)._MyXmlAttribute1);
                case tag_MyObjectHandle:
                    return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic<object>(((_MyObjectHandle)this)._MyObjectHandle1, ((_MyObjectHandle)obj)._MyObjectHandle1);
                default:
                    return LanguagePrimitives.HashCompare.GenericComparisonIntrinsic<Array>(((_MyArray)this)._MyArray1, ((_MyArray)obj)._MyArray1);
            }
        }

        /// <summary>
        /// Two values are equal only when they have the same kind and their payloads are equal,
        /// which keeps Equals consistent with the tag-based hash.
        /// </summary>
        public bool Equals(InstanceTypes obj)
        {
            if (obj == null)
            {
                return false;
            }

            int thisTag = this.Tag;

            if (thisTag != obj.Tag)
            {
                return false;
            }

            switch (thisTag)
            {
                case tag_MyString:
                    // The static string.Equals treats two nulls as equal and compares by ordinal
                    // characters.
                    return string.Equals(((_MyString)this)._MyString1, ((_MyString)obj)._MyString1);
                case tag_MyGuid:
                    return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<Guid>(((_MyGuid)this)._MyGuid1, ((_MyGuid)obj)._MyGuid1);
                case tag_MyXmlElement:
                    return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<XmlElement>(((_MyXmlElement)this)._MyXmlElement1, ((_MyXmlElement)obj)._MyXmlElement1);
                case tag_MyXmlAttribute:
                    return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<XmlAttribute>(((_MyXmlAttribute)this)._MyXmlAttribute1, ((_MyXmlAttribute)obj)._MyXmlAttribute1);
                case tag_MyObjectHandle:
                    return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<object>(((_MyObjectHandle)this)._MyObjectHandle1, ((_MyObjectHandle)obj)._MyObjectHandle1);
                default:
                    // The array case relies on F# generic equality; that helper compares arrays by
                    // their elements, not by reference.
                    return LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<Array>(((_MyArray)this)._MyArray1, ((_MyArray)obj)._MyArray1);
            }
        }

        /// <summary>
        /// Sealed so that subclasses cannot change equality away from the tag-and-payload rule;
        /// null or any other type returns false.
        /// </summary>
        public sealed override bool Equals(object obj)
        {
            if (!(obj is InstanceTypes))
            {
                return false;
            }
            return Equals((InstanceTypes)obj);
        }

        /// <summary>
        /// Each nested subclass is one kind of value and carries its payload in a single public
        /// field that stays mutable after construction.
        /// </summary>
        [Serializable]
        public class _MyArray : InstanceTypes
        {
            /// <summary>
            /// Changing this field after the value is used as a dictionary key changes its hash and
            /// can leave the entry unreachable.
            /// </summary>
            public Array _MyArray1;

            public _MyArray(Array _MyArray1)
            {
                this._MyArray1 = _MyArray1;
            }
        }

        [Serializable]
        public class _MyString : InstanceTypes
        {
            public string _MyString1;

            public _MyString(string _MyString1)
            {
                this._MyString1 = _MyString1;
            }
        }

        [Serializable]
        public class _MyGuid : InstanceTypes
        {
            public Guid _MyGuid1;

            public _MyGuid(Guid _MyGuid1)
            {
                this._MyGuid1 = _MyGuid1;
            }
        }

        [Serializable]
        public class _MyXmlElement : InstanceTypes
        {
            public XmlElement _MyXmlElement1;

            public _MyXmlElement(XmlElement _MyXmlElement1)
            {
                this._MyXmlElement1 = _MyXmlElement1;
            }
        }

        [Serializable]
        public class _MyXmlAttribute : InstanceTypes
        {
            public XmlAttribute _MyXmlAttribute1;

            public _MyXmlAttribute(XmlAttribute _MyXmlAttribute1)
            {
                this._MyXmlAttribute1 = _MyXmlAttribute1;
            }
        }

        [Serializable]
        public class _MyObjectHandle : InstanceTypes
        {
            /// <summary>
            /// The object payload is compared and hashed through F# generic helpers, so its own
            /// Equals, GetHashCode and IComparable decide the result.
            /// </summary>
            public object _MyObjectHandle1;

            public _MyObjectHandle(object _MyObjectHandle1)
            {
                this._MyObjectHandle1 = _MyObjectHandle1;
            }
        }
    }
}
