/*
 * Runtime type helpers. They detect Nullable<T>, search fields up the inheritance chain, compare
 * type handles and build fast property-reading delegates. Sizes come from a provider class emitted
 * once at startup with Reflection.Emit, because C# cannot apply sizeof to an unconstrained generic
 * T. GetSizeOf depends on the static field that holds that provider being initialised first, which
 * the runtime does when the class is first used.
 */
using QuadeRex.Diagnostics;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace QuadeRex.Reflection
{
    public static class ReflectionUtilities
    {
        public static readonly Type NullableGenericTypeDefinition = typeof(Nullable<>);

        public static bool IsNullable(this Type type) => type.IsNullable(out Type _);

        /// <summary>
        /// Returns true only for a closed Nullable: int? gives true with innerType int. The open
        /// Nullable&lt;&gt; definition, plain int and null all give false with innerType null.
        /// </summary>
        public static bool IsNullable(this Type type, out Type innerType)
        {
            innerType = null;
            if (type != null && type.IsGenericType && !type.IsGenericTypeDefinition && type.GetGenericTypeDefinition() == NullableGenericTypeDefinition)
            {
                innerType = type.GetGenericArguments()[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches public fields level by level up the base types. At object, BaseType is null and
        /// the call with a null receiver returns null through ?., so a missing field ends as null
        /// and does not throw.
        /// </summary>
        public static FieldInfo GetFieldRecursive(this Type t, string fieldName) => t?.GetField(fieldName) ?? t?.BaseType.GetFieldRecursive(fieldName);

        public static bool MatchesType<T>(this RuntimeTypeHandle typeHandle) => typeof(T).TypeHandle.Equals(typeHandle);

        public static int GetSizeOf<T>() => __sizeOfProvider.GetSizeOf<T>();

        public interface ISizeOfProvider
        {
            int GetSizeOf<T>();
        }

        /// <summary>
        /// Emits a run-only dynamic assembly holding a public class that implements
        /// ISizeOfProvider. Its generic method body is just the sizeof opcode applied to T, which
        /// for reference types yields the size of a reference.
        /// </summary>
        private static ISizeOfProvider GenerateSizeOfProviderObj()
        {
            var assemblyName = new System.Reflection.AssemblyName("QuadeRex.Reflection.SizeOfDynamicAssembly");

            AppDomain currentDomain = AppDomain.CurrentDomain;
            AssemblyBuilder assemblyBuilder = AssemblyBuilder.DefineDynamicAssembly(assemblyName,
                AssemblyBuilderAccess.Run);
            ModuleBuilder moduleBuilder = assemblyBuilder.DefineDynamicModule(assemblyName.Name);
            TypeBuilder typeBuilder = moduleBuilder.DefineType("SizeOfProviderImpl", TypeAttributes.Public, typeof(object), new Type[] { typeof(ISizeOfProvider) });
            typeBuilder.AddInterfaceImplementation(typeof(ISizeOfProvider));

            // Takes the name from the interface's first method so the emitted method matches
            // GetSizeOf.
            var methodName = typeof(ISizeOfProvider).GetMethods().First().Name;
            // FamANDAssem together with Family has the same bits as Public. Virtual is needed so
            // the method can implement the interface slot.
            MethodBuilder getSizeOfMethod = typeBuilder.DefineMethod(methodName,
                MethodAttributes.FamANDAssem | MethodAttributes.Family |
                MethodAttributes.Virtual);
            getSizeOfMethod.SetReturnType(typeof(int));
            GenericTypeParameterBuilder typeParameter = getSizeOfMethod.DefineGenericParameters("T").First();
            var il = getSizeOfMethod.GetILGenerator();
            il.Emit(OpCodes.Sizeof, typeParameter);
            il.Emit(OpCodes.Ret);

            var type = typeBuilder.CreateType();
            return (ISizeOfProvider)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Built once, when the class is first used, and shared by every GetSizeOf call after that.
        /// </summary>
        private static readonly ISizeOfProvider __sizeOfProvider = GenerateSizeOfProviderObj();

        public delegate TProperty PropertyReaderFunc<TObj, TProperty>(TObj obj);

        public static class PropertyReader<TObj, TProperty>
        {
            /// <summary>
            /// Passes the NonPublic flag on, so a non-public getter can be bound when it is
            /// requested. An unknown name gives a null PropertyInfo, and the overload below then
            /// fails on it.
            /// </summary>
            public static PropertyReaderFunc<TObj, TProperty> Make(string propertyName,
                                                                   BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Instance)
            {
                var propertyInfo = typeof(TObj).GetProperty(propertyName, bindingFlags);
                return Make(propertyInfo, (bindingFlags & BindingFlags.NonPublic) != 0);
            }

            public static PropertyReaderFunc<TObj, TProperty> Make(PropertyInfo propertyInfo, bool allowNonPublic = false)
            {
                var getAccessor = propertyInfo.GetGetMethod(allowNonPublic);
                // The getter's return type must fit TProperty. A string property read as object
                // passes, while an object property read as string throws.
                if (!typeof(TProperty).IsAssignableFrom(getAccessor.ReturnType))
                {
                    ExceptionHelpers.ThrowInvalidOperation("Unable to convert Property type.");
                }

#pragma warning disable IL3050 // Calling 'System.Delegate.CreateDelegate(Type, MethodInfo)' which has 'RequiresDynamicCodeAttribute' can break functionality when AOT compiling. Use the delegate constructor or DynamicInvoke instead.
                // Binds the getter as an open instance delegate. The TObj argument becomes the
                // instance, so one delegate serves every object with no reflection cost per call.
                return (PropertyReaderFunc<TObj, TProperty>)Delegate.CreateDelegate(typeof(PropertyReaderFunc<TObj, TProperty>), getAccessor);
#pragma warning restore IL3050 // Calling 'System.Delegate.CreateDelegate(Type, MethodInfo)' which has 'RequiresDynamicCodeAttribute' can break functionality when AOT compiling. Use the delegate constructor or DynamicInvoke instead.
            }
        }

        public interface ITypeResolver
        {
            Assembly FindAssembly(string typename);
        }
    }
}
