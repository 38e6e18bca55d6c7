/*
 * Wraps the WPF DependencyProperty registration calls so that every property, attached property,
 * read-only key and added owner here is tied to T as owner. Registrations take the property type
 * from a type argument or, in three static forms, from T's CLR property of the same name, while
 * AddOwner keeps the type of the property it extends. Instance methods write the result through a
 * ref parameter and return the helper, so several registrations can be chained off Instance or
 * New; static methods return the result or write it through ref without chaining. The struct has
 * no instance state, so every helper value behaves the same and the only shared state is the per-T
 * owner type. Registration, AddOwner and OverrideMetadata change global WPF property metadata, so
 * each can succeed only once per name or property and owner.
 */
using System;
using System.Windows;

namespace Ellevo.Presentation
{

    /// <summary>
    /// Because T must derive from DependencyObject, every property registered here is owned by a
    /// type that can store dependency property values. The struct has no fields, so returning this
    /// copies an empty value, and no call depends on an earlier one through the helper itself.
    /// </summary>
    public struct PropertyHelper<T> where T : DependencyObject
    {
        /// <summary>
        /// Computed once per closed generic type, so PropertyHelper&lt;Foo&gt; and
        /// PropertyHelper&lt;Bar&gt; each keep their own owner type; every register, read-only,
        /// AddOwner and override call below passes this or typeof(T) as the owner.
        /// </summary>
        private static readonly Type _ownerType = typeof(T);

        /// <summary>
        /// Instance and New return the same default value and differ only in name; either can start
        /// a chain such as PropertyHelper&lt;T&gt;.New.Register&lt;int&gt;(ref AProperty,
        /// "A").Register&lt;string&gt;(ref BProperty, "B").
        /// </summary>
        public static PropertyHelper<T> Instance => _instance;
        public static PropertyHelper<T> New => _instance;
        /// <summary>
        /// Declared after the two properties that read it, which is harmless because
        /// expression-bodied properties read the field at call time.
        /// </summary>
        private static readonly PropertyHelper<T> _instance = default(PropertyHelper<T>);

        /// <summary>
        /// C# lets a static readonly field be passed by ref only inside the static constructor of
        /// the class that declares it, so callers filling such fields must chain from there. WPF
        /// throws ArgumentException if T already has a property with this name, so running the same
        /// chain twice fails on its first call.
        /// </summary>
        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType);
            return this;
        }

        /// <summary>
        /// The metadata is passed as given, so a caller can supply plain PropertyMetadata or any
        /// subclass; the other instance Register overloads build FrameworkPropertyMetadata
        /// themselves.
        /// </summary>
        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, PropertyMetadata metadata)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, metadata);
            return this;
        }

        /// <summary>
        /// The default is default(PT), so an int property starts at 0, a bool at false and a string
        /// or other reference type at null; only the option flags come from the caller.
        /// </summary>
        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, FrameworkPropertyMetadataOptions options)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
            return this;
        }

        /// <summary>
        /// Same default(PT) as the options-only overload, plus a callback that WPF invokes after
        /// the effective value changes on a T instance.
        /// </summary>
        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options, callBack));
            return this;
        }
        /// <summary>
        /// Typing defaultVal as PT makes the compiler convert it before boxing, so
        /// Register&lt;double&gt;(ref p, "Scale", 1) stores the double 1.0 and passes WPF's check
        /// that the default fits the property type. A literal 0 also converts to
        /// FrameworkPropertyMetadataOptions, so a zero default for a non-int PT may be ambiguous
        /// between overloads.
        /// </summary>
        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, PT defaultVal)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal));
            return this;
        }

        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
            return this;
        }

        public PropertyHelper<T> Register<PT>(ref DependencyProperty prop, String name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            prop = DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
            return this;
        }

        /// <summary>
        /// Attached properties are registered under T but can be set on any DependencyObject; XAML
        /// still needs static Get and Set accessors on T for the name, which this helper does not
        /// create.
        /// </summary>
        public PropertyHelper<T> RegisterAttached<PT>(ref DependencyProperty prop, string name)
        {
            prop = DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType);
            return this;
        }

        public PropertyHelper<T> RegisterAttached<PT>(ref DependencyProperty prop, string name, PropertyMetadata metadata)
        {
            prop = DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, metadata);
            return this;
        }

        /// <summary>
        /// Attached counterpart of the options overload, again starting from default(PT) rather
        /// than a caller-supplied default.
        /// </summary>
        public PropertyHelper<T> RegisterAttached<PT>(ref DependencyProperty prop, string name, FrameworkPropertyMetadataOptions options)
        {
            prop = DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
            return this;
        }
   
        public PropertyHelper<T> RegisterAttached<PT>(ref DependencyProperty prop, string name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            prop = DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
            return this;
        }

        public PropertyHelper<T> RegisterAttached<PT>(ref DependencyProperty prop, string name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            prop = DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
            return this;
        }

        /// <summary>
        /// AddOwner makes T a further owner of an existing property and returns that same
        /// identifier, so prop ends up referring to original rather than a new property;
        /// typeMetadata applies to T and its subclasses only.
        /// </summary>
        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original, PropertyMetadata typeMetadata)
        {
            prop = original.AddOwner(_ownerType, typeMetadata);
            return this;
        }

        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original)
        {
            prop = original.AddOwner(_ownerType);
            return this;
        }
   
        /// <summary>
        /// Copies original.DefaultMetadata.DefaultValue into the new metadata so T keeps the
        /// default given at registration, not any per-type override, and changes only the flags.
        /// </summary>
        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original, FrameworkPropertyMetadataOptions options)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, options));
            return this;
        }

        /// <summary>
        /// Sets the callback through an object initializer after the constructor has stored the
        /// copied default, giving the same result as the options-and-callback overload below
        /// without any flags.
        /// </summary>
        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original, PropertyChangedCallback callBack)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue)
                {
                    PropertyChangedCallback = callBack
                });
            return this;
        }
        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, options, callBack));
            return this;
        }

        /// <summary>
        /// The only instance AddOwner that adds a coerce callback while keeping original's default;
        /// WPF coerces before raising the change callback, so the change callback sees the coerced
        /// value.
        /// </summary>
        public PropertyHelper<T> AddOwner(ref DependencyProperty prop, DependencyProperty original, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack, CoerceValueCallback coerceCallback)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, options, callBack, coerceCallback));
            return this;
        }
        public PropertyHelper<T> AddOwner<PT>(ref DependencyProperty prop, DependencyProperty original)
        {
            prop = original.AddOwner(_ownerType);
            return this;
        }

        public PropertyHelper<T> AddOwner<PT>(ref DependencyProperty prop, DependencyProperty original, PropertyMetadata typeMetadata)
        {
            prop = original.AddOwner(_ownerType, typeMetadata);
            return this;
        }  
        
        /// <summary>
        /// Here defaultVal replaces original's default for T, so a subclass can start the shared
        /// property at another value; PT should match the property type, since WPF checks the
        /// default against it.
        /// </summary>
        public PropertyHelper<T> AddOwner<PT>(ref DependencyProperty prop, DependencyProperty original, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal, options));
            return this;
        }

        /// <summary>
        /// Builds metadata from the callback alone and sets no default here, unlike the non-generic
        /// callback overload, which copies original's default explicitly.
        /// </summary>
        public PropertyHelper<T> AddOwner<PT>(ref DependencyProperty prop, DependencyProperty original, PropertyChangedCallback callBack)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(callBack));
            return this;
        }
        public PropertyHelper<T> AddOwner<PT>(ref DependencyProperty prop, DependencyProperty original, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            prop = original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
            return this;
        }

        /// <summary>
        /// Read-only registration yields a key rather than a property: only code holding the key
        /// can call SetValue, and readers use propKey.DependencyProperty. The metadata here is
        /// empty.
        /// </summary>
        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata());
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, FrameworkPropertyMetadata metadata)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, metadata);
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, FrameworkPropertyMetadataOptions options)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options, callBack));
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, PT defaultVal)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal));
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, String name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
            return this;
        }

        /// <summary>
        /// Fills both the key and the public identifier in one call; the key is assigned first and
        /// property is read from it, so after a non-throwing return both are set.
        /// </summary>
        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata());
            property = propKey.DependencyProperty;
            return this;
        }

        /// <summary>
        /// Only the coerce callback is set; the default value, flags and change callback stay at
        /// FrameworkPropertyMetadata's own defaults.
        /// </summary>
        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, CoerceValueCallback coerceValueCallback)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata { CoerceValueCallback = coerceValueCallback });
            property = propKey.DependencyProperty;
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, FrameworkPropertyMetadata metadata)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, metadata);
            property = propKey.DependencyProperty;
            return this;
        }
        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, FrameworkPropertyMetadataOptions options)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
            property = propKey.DependencyProperty;
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options, callBack));
            property = propKey.DependencyProperty;
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, PT defaultVal)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal));
            property = propKey.DependencyProperty;
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
            property = propKey.DependencyProperty;
            return this;
        }

        public PropertyHelper<T> RegisterReadOnly<PT>(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
            property = propKey.DependencyProperty;
            return this;
        }

        /// <summary>
        /// Passes the property, T and the callback to OverridePropertyHelpers.OverrideMetadata and
        /// returns the helper for chaining; what metadata is built is decided there.
        /// </summary>
        public PropertyHelper<T> OverrideChangeCallback(DependencyProperty property, PropertyChangedCallback propertyChangedCallback)
        {
            OverridePropertyHelpers.OverrideMetadata(property, typeof(T), propertyChangedCallback);
            return this;
        }

        /// <summary>
        /// OverrideMetadata replaces metadata for T only, and WPF accepts one override per type and
        /// property, so a second call for the same property and T throws; a read-only property can
        /// only be overridden with its key, which this method does not take.
        /// </summary>
        public PropertyHelper<T> OverrideCoerceCallback(DependencyProperty property, CoerceValueCallback coerceValueCallback)
        {
            property.OverrideMetadata(typeof(T), new FrameworkPropertyMetadata() { CoerceValueCallback = coerceValueCallback });
            return this;
        }
        /// <summary>
        /// Useful when the key came from an earlier call in the same chain: in
        /// New.RegisterReadOnly&lt;int&gt;(ref CountKey, "Count").AssignReadOnlyProperty(ref
        /// CountProperty, CountKey) the second argument is read after the first call returns, so
        /// CountKey already holds the new key.
        /// </summary>
        public PropertyHelper<T> AssignReadOnlyProperty(ref DependencyProperty prop, DependencyPropertyKey propKey)
        {
            prop = propKey.DependencyProperty;
            return this;
        }
        // The static forms take the property type from the owner's CLR property of the same name.
        public static void Register(ref DependencyProperty prop, String name, PropertyMetadata metadata = null)
        {
            // GetProperty returns null when T has no public property with this name, which makes
            // this line throw NullReferenceException before anything is registered. A null
            // metadata argument lets WPF use its default metadata.
            prop = DependencyProperty.Register(name, _ownerType.GetProperty(name).PropertyType, _ownerType, metadata);
        }

        /// <summary>
        /// defaultVal is typed object, so no conversion happens: for a double property, passing 1
        /// boxes an int and WPF throws ArgumentException, while 1.0 works; the generic overloads
        /// avoid this by typing the default as PT.
        /// </summary>
        public static void Register(ref DependencyProperty prop, String name, object defaultVal)
        {
            prop = DependencyProperty.Register(name, _ownerType.GetProperty(name).PropertyType, _ownerType, new FrameworkPropertyMetadata(defaultVal));
        }

        /// <summary>
        /// Read-only form of the reflection-based overload with empty metadata; it throws the same
        /// way when T has no public property of this name.
        /// </summary>
        public static void RegisterReadOnly(ref DependencyPropertyKey propKey, ref DependencyProperty property, String name)
        {
            propKey = DependencyProperty.RegisterReadOnly(name, _ownerType.GetProperty(name).PropertyType, _ownerType, new FrameworkPropertyMetadata());
            property = propKey.DependencyProperty;
        }

        /// <summary>
        /// The static generic forms return the identifier directly, so they fit a field initializer
        /// such as public static readonly DependencyProperty AProperty =
        /// PropertyHelper&lt;T&gt;.Register&lt;int&gt;("A"), which the void or chaining forms
        /// cannot serve.
        /// </summary>
        public static DependencyProperty Register<PT>(String name)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType);
        }
        public static DependencyProperty Register<PT>(String name, FrameworkPropertyMetadataOptions options)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
        }

        /// <summary>
        /// The static set includes callback-only forms; the default is still default(PT), so an int
        /// property starts at 0 and a reference type at null.
        /// </summary>
        public static DependencyProperty Register<PT>(String name, PropertyChangedCallback callback)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), callback));
        }

        public static DependencyProperty Register<PT>(String name, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callback)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options, callback));
        }
        public static DependencyProperty Register<PT>(String name, PT defaultVal)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal));
        }

        public static DependencyProperty Register<PT>(String name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
        }

        public static DependencyProperty Register<PT>(String name, PT defaultVal, PropertyChangedCallback callback)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, callback));
        }

        public static DependencyProperty Register<PT>(String name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callback)
        {
            return DependencyProperty.Register(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callback));
        }

        /// <summary>
        /// The static RegisterAttached forms mirror the eight static Register forms one for one,
        /// with the same default(PT) rule and the same need for Get and Set accessors on T.
        /// </summary>
        public static DependencyProperty RegisterAttached<PT>(string name)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType);
        }

        public static DependencyProperty RegisterAttached<PT>(string name, FrameworkPropertyMetadataOptions options)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, PropertyChangedCallback callback)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), callback));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callback)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(default(PT), options, callback));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, PT defaultVal)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, PT defaultVal, PropertyChangedCallback callback)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, callback));
        }

        public static DependencyProperty RegisterAttached<PT>(string name, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callback)
        {
            return DependencyProperty.RegisterAttached(name, typeof(PT), _ownerType, new FrameworkPropertyMetadata(defaultVal, options, callback));
        }

        /// <summary>
        /// Returns original itself after adding T as owner, with no metadata for T, so T sees the
        /// property's default metadata.
        /// </summary>
        public static DependencyProperty AddOwner(DependencyProperty original)
        {
            return original.AddOwner(_ownerType);
        }
        /// <summary>
        /// These three overloads read original.DefaultMetadata.DefaultValue so T keeps the existing
        /// default while adding a callback, flags or both.
        /// </summary>
        public static DependencyProperty AddOwner(DependencyProperty original, PropertyChangedCallback callBack)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, callBack));
        }

        public static DependencyProperty AddOwner(DependencyProperty original, FrameworkPropertyMetadataOptions options)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, options));
        }

        public static DependencyProperty AddOwner(DependencyProperty original, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(original.DefaultMetadata.DefaultValue, options, callBack));
        }

        /// <summary>
        /// The generic static AddOwner forms set defaultVal as T's default instead of copying
        /// original's; PT should agree with the property type, or WPF rejects the default.
        /// </summary>
        public static DependencyProperty AddOwner<PT>(DependencyProperty original, PT defaultVal)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal));
        }

        public static DependencyProperty AddOwner<PT>(DependencyProperty original, PT defaultVal, PropertyChangedCallback callBack)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal, callBack));
        }

        public static DependencyProperty AddOwner<PT>(DependencyProperty original, PT defaultVal, FrameworkPropertyMetadataOptions options)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal, options));
        }

        public static DependencyProperty AddOwner<PT>(DependencyProperty original, PT defaultVal, FrameworkPropertyMetadataOptions options, PropertyChangedCallback callBack)
        {
            return original.AddOwner(_ownerType, new FrameworkPropertyMetadata(defaultVal, options, callBack));
        }

    }

}
