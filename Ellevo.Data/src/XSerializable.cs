/*
 * Maps classes to XML elements: a class opts in with XSerializableAttribute naming its element and
 * supplies an instance XSerialize(XElement) and a static XDeserialize(XElement). XSerialization<T>
 * keeps, per T, two lock-guarded maps from type and from element name to an XSerializer, first
 * filled from T's assembly in the static constructor. Serializing looks up the entity's exact
 * runtime type; deserializing looks up the xsName attribute or else the element's local name.
 * XSerializer binds the two methods once as delegates.
 */
namespace Ellevo.Data
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;

    using System.Xml;
    using System.Xml.Linq;

    using QuadeRex;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    [SuppressMessage("Minor Code Smell", "S3903:Types should be defined in named namespaces", Justification = "<Pending>")]
    public class XSerializableAttribute : Attribute
    {
        private static readonly Type MyType = typeof(XSerializableAttribute);
        private readonly string _name;

        public XSerializableAttribute(string elementName)
        {
            // VerifyName throws XmlException for a string that is not a valid XML name, so a bad
            // element name fails when the attribute is constructed, i.e. when reflection reads it.
            _name = XmlConvert.VerifyName(elementName);
        }

        public string ElementName => _name;

        public static string TryGetElementName(Type type)
        {
            if (type is null)
                return null;

            // inherit is false, so a subclass is not found under its base class's element name and
            // needs its own attribute; AllowMultiple false limits the result to zero or one entry.
            var attrArray = type.GetCustomAttributes(MyType, inherit: false);
            if (attrArray.Length == 1)
            {
                return (attrArray[0] as XSerializableAttribute)?.ElementName;
            }
            return null;
        }
    }


    [SuppressMessage("Minor Code Smell", "S3903:Types should be defined in named namespaces", Justification = "<Pending>")]
    public static class XSerialization<T> where T : class, IXSerializable
    {
        private const string EmptyElementTag = "Empty";

        // this is the standard name for the root element attribute which controls deserialization
        public static readonly XName ElementNameAttribute = "xsName";
        /// <summary>
        /// Used when serializing, keyed by exact runtime type; a derived type not registered itself
        /// gets no serializer.
        /// </summary>
        private static readonly Dictionary<Type, XSerializer<T>> _typeMap;
        /// <summary>
        /// Used when deserializing; each name maps to one type, which AddSerializerNonLocked
        /// enforces.
        /// </summary>
        private static readonly Dictionary<string, XSerializer<T>> _nameMap;
        private static readonly object __lockObj = new object();

        static XSerialization()
        {
            _typeMap = new Dictionary<Type, XSerializer<T>>();
            _nameMap = new Dictionary<string, XSerializer<T>>();
            // Each closed T has its own static maps, so this runs once per T and registers every
            // qualifying type from T's assembly.
            Register(typeof(T).Assembly);
        }

        //
        // =========================> Registration <=========================
        //

        public static void Register<TSymbolEntity>() where TSymbolEntity : SymbolEntity
        {
            Type entityType = typeof(TSymbolEntity);
            lock (__lockObj)
            {
                if (_typeMap.ContainsKey(entityType))
                    return;

                string name = XSerializableAttribute.TryGetElementName(entityType);
                // Unlike assembly registration, which skips unattributed types silently, explicit
                // registration requires the attribute and throws without it.
                if (name is null)
                {
                    throw new InvalidOperationException(
                        "Unable to register " + entityType.FullName + " for IXSerializable XElement serialization. " +
                        "Missing XSerializable attribute.");
                }

                AddSerializerNonLocked(name, entityType);
            }
        }

        public static void Register(Assembly assembly)
        {
            // The query is deferred, so the assembly scan runs inside the lock below; if a
            // duplicate name throws partway, types added before it stay registered.
            var typesToRegister =
                from entityType in assembly.GetTypes()
                where typeof(T).IsAssignableFrom(entityType) && !entityType.IsAbstract
                let elementName = XSerializableAttribute.TryGetElementName(entityType)
                where !string.IsNullOrEmpty(elementName)
                select (name: elementName, type: entityType);

            lock (__lockObj)
            {
                foreach (var (name, type) in typesToRegister)
                {
                    AddSerializerNonLocked(name, type);
                }
            }
        }

        //
        // =========================> Serialization <=========================
        //

        public static XElement SerializeToXElement(T entity)
        {
            // A null entity is written as an empty Empty element, which DeserializeFromXElement
            // maps back to null; an unregistered type yields null.
            if (entity is null)
                return new XElement(EmptyElementTag);

            if (TryGetSerializer(entity.GetType(), out var serializer))
            {
                return serializer.Serialize(entity);
            }

            return null;
        }

        public static XElement SerializeToXElement(T entity, XElement element)
        {
            // Here a null or unregistered entity returns the caller's element untouched.
            if (entity is null)
                return element;

            if (TryGetSerializer(entity.GetType(), out var serializer))
            {
                return serializer.Serialize(entity, element);
            }

            return element;
        }

        public static T DeserializeFromXElement(XElement element)
        {
            if (element is null)
                throw new ArgumentNullException(nameof(element));

            // Comparison is on the full XName, so only an un-namespaced Empty element counts as
            // null.
            if (element.Name == EmptyElementTag)
                return null;

            if (TryGetSerializer(element, out var serializer))
            {
                return serializer.Deserialize(element);
            }

            return null;
        }

        private static bool TryGetSerializer(Type type, out XSerializer<T> serializer)
        {
            lock (__lockObj)
            {
                if (_typeMap.TryGetValue(type, out serializer))
                    return true;
            }
            return false;
        }

        private static bool TryGetSerializer(XElement element, out XSerializer<T> serializer)
        {
            lock (__lockObj)
            {
                // xsName wins over the element name, so an entity written into a differently named
                // element by Serialize(entity, element) can still be found.
                var name = element.GetAttributeAsString(ElementNameAttribute) ?? element.Name.LocalName;
                if (_nameMap.TryGetValue(name, out serializer))
                    return true;
            }
            return false;
        }

        private static void AddSerializerNonLocked(string name, Type type)
        {
            // Re-adding a known type is ignored; a new type whose name is already taken throws and
            // leaves both maps unchanged.
            if (!_typeMap.ContainsKey(type))
            {
                if (_nameMap.TryGetValue(name, out var existingValue))
                {
                    throw new InvalidOperationException(
                       $"XSerializer names must be unique: {name} is already registered for {existingValue.EntityType} type.");
                }
                var serializer = new XSerializer<T>(name, type);
                _typeMap[type] = serializer;
                _nameMap[name] = serializer;
            }
        }
    }

    [SuppressMessage("Minor Code Smell", "S3903:Types should be defined in named namespaces", Justification = "<Pending>")]
    internal class XSerializer<T> where T : class, IXSerializable
    {
        private readonly Action<T, XElement> _serializeFunc;
        private readonly Func<XElement, T> _deserializeFunc;

        public Type EntityType { get; private set; }
        public string ElementName { get; private set; }

        //
        // ===========================> ctor <=============================
        //

        public XSerializer(string elementName, Type type)
        {
            EntityType = type;
            ElementName = elementName;

            // GetMethod by name alone throws AmbiguousMatchException if XSerialize is overloaded.
            var serializeMethodInfo = type.GetMethod("XSerialize",
                                                       BindingFlags.Public |
                                                          BindingFlags.NonPublic |
                                                          BindingFlags.Instance |
                                                          BindingFlags.FlattenHierarchy);

            if (serializeMethodInfo is null)
            {
                throw new InvalidOperationException(
                    $"Missing XSerialize method on the {type.Name} type. " +
                    "This method is required by the presence of XSerializable attribute.");
            }

            var deserializeMethodInfo = type.GetMethod("XDeserialize", BindingFlags.Public |
                                                                          BindingFlags.NonPublic |
                                                                          BindingFlags.Static);
            if (deserializeMethodInfo is null)
            {
                throw new InvalidOperationException(
                    $"Missing XDeserialize method on the {type.Name} type. " +
                    "This method is required by the presence of XSerializable attribute.");
            }

            _serializeFunc = MakeXSerializeDelegate(type, serializeMethodInfo);
            // CreateDelegate throws ArgumentException unless XDeserialize takes one XElement and
            // returns a type assignable to T.
            _deserializeFunc = Delegate.CreateDelegate(typeof(Func<XElement, T>), deserializeMethodInfo) as Func<XElement, T>;
        }

        //
        // ===========================> Members <=============================
        //

        public XElement Serialize(T entity)
        {
            var element = new XElement(ElementName);
            _serializeFunc(entity, element);
            return element;
        }

        public XElement Serialize(T entity, XElement element)
        {
            _serializeFunc(entity, element);
            // When the caller's element has another name, ElementName is recorded under xsName;
            // e.g. an entity registered as "Leg" written into an Item element gets xsName="Leg",
            // which TryGetSerializer(XElement) resolves back to this serializer.
            if (element.Name.LocalName != ElementName)
            {
                element.AddAttribute(XSerialization<T>.ElementNameAttribute, ElementName);
            }
            return element;
        }

        public T Deserialize(XElement element) => _deserializeFunc(element);

        private static Action<T, XElement> MakeXSerializeDelegate(Type entityType, MethodInfo methodInfo)
        {
            var args = new Type[]
            {
                typeof(T), // entity
                typeof (XElement) // element
            };
            // The IL passes the T argument straight to XSerialize with callvirt and no cast, so
            // the entity must really be an entityType, which the exact-type lookup in
            // XSerialization ensures; skipVisibility lets it reach non-public XSerialize methods.
            var method = new DynamicMethod("<XSerialize>", null, args, entityType.Module, skipVisibility: true);
            var ilgen = method.GetILGenerator();
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.Emit(OpCodes.Ldarg_1);
            ilgen.EmitCall(OpCodes.Callvirt, methodInfo, null);
            ilgen.Emit(OpCodes.Ret);
            return method.CreateDelegate(typeof(Action<T, XElement>)) as Action<T, XElement>;
        }
    }
}
