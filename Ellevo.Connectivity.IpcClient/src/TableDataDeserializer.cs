/*
 * Builds and caches compiled expression-tree delegates that turn an array of FieldValue, one entry
 * per field position, into rows. Row deserializers create a new value from the array. Row updaters
 * write non-empty entries onto an existing row and report which positions changed or were reset.
 * Row erasers set chosen members back to their defaults. Each builder assembles a lambda, compiles
 * it and stores the delegate in a per-type static cache, locked on the cache itself. Nullable
 * enums other than PriceBaseCode? are read as int? and converted back, through GetRawFieldType and
 * ConvertIfNecessary.
 */
using QuadeRex;
using QuadeRex.Collections;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Ellevo.Connectivity.IpcClient
{
    using KeyType = System.Nullable<DateTime>;
    public static class TableDataDeserializer
    {
        #region Values erasure

        static class RowEraserCacheStorage<T>
        {
            /// <summary>
            /// Keyed by the member list's contents rather than its reference, so two separately
            /// built lists with the same members in the same order share one compiled eraser.
            /// </summary>
            public static readonly Dictionary<IEnumerable<MemberInfo>, Action<T>> Cache = new Dictionary<IEnumerable<MemberInfo>, Action<T>>(new CustomComparerImpl());

            class CustomComparerImpl
                : IEqualityComparer<IEnumerable<MemberInfo>>
            {
                public bool Equals(IEnumerable<MemberInfo> x, IEnumerable<MemberInfo> y)
                {
                    // Two null lists are equal; a non-null x against a null y falls to
                    // SequenceEqual.
                    if (x == null) return y == null;

                    return x.SequenceEqual(y);
                }

                public int GetHashCode(IEnumerable<MemberInfo> obj)
                {
                    return HashCodeUtils.Combine(obj);
                }
            }
        }

        public static Action<T> CreateRowEraser<T>(IEnumerable<MemberInfo> fieldOrPropertiesToErase)
        {
            lock (RowEraserCacheStorage<T>.Cache)
            {
                Action<T> res;
                // The lookup, compile and insert all run under the same lock, so concurrent
                // callers with an equal list compile at most once and Add cannot meet an existing
                // key.
                if (RowEraserCacheStorage<T>.Cache.TryGetValue(fieldOrPropertiesToErase, out res)) return res;
                res = CreateRowEraserImpl<T>(fieldOrPropertiesToErase);
                RowEraserCacheStorage<T>.Cache.Add(fieldOrPropertiesToErase, res);
                return res;
            }
        }

        private static Action<T> CreateRowEraserImpl<T>(IEnumerable<MemberInfo> fieldOrPropertiesToErase)
        {
            var rowObj = Expression.Parameter(typeof(T), "rowObj");
            // Each member becomes `rowObj.member = default(memberType)`. The block needs at least
            // one member, because Expression.Block rejects an empty sequence.
            var expressions = fieldOrPropertiesToErase.Select(prop => (Expression)Expression.Assign(FieldOrPropertyAccess(rowObj, prop), Expression.Default(GetFieldOrPropertyType(prop))));
            var body = Expression.Block(expressions);
            var lambda = Expression.Lambda<Action<T>>(body, rowObj).Compile();
            return lambda;
        }

        /// <summary>
        /// Maps one node of a selector body to the server field it reads, as (field name, CLR
        /// type), or null when the node is not a recognised field read on the given parameter.
        /// There are three shapes. The PriceFormatCode getter wrapped around a recognised node
        /// keeps that node's name but takes the getter's return type. A generic DynamicFieldMethod
        /// call with the parameter as its first argument gives the name evaluated from its second
        /// argument and the type from the generic argument. A plain field access on the parameter
        /// is renamed through FieldMap&lt;T&gt;.
        /// </summary>
        private static KeyValuePair<string, Type>? GetNodeFieldName<T>(Expression exp, ParameterExpression parameter)
        {
            if (exp.NodeType == ExpressionType.Call)
            {
                var methodCall = exp as MethodCallExpression;
                if (methodCall == null) return null;
                if (methodCall.Method == PriceFormatCode.GetMethod)
                {
                    // If the wrapped node is not recognised, control falls through to the
                    // DynamicFieldMethod test below.
                    var fieldRes = GetNodeFieldName<T>(methodCall.Arguments[0], parameter);
                    if (fieldRes != null) return new KeyValuePair<string, Type>(fieldRes.Value.Key, PriceFormatCode.GetMethod.ReturnType);
                }

                if (!methodCall.Method.IsGenericMethod || methodCall.Method.GetGenericMethodDefinition() != InternalReflectedData.DynamicFieldMethod || methodCall.Arguments.Count < 2 || methodCall.Arguments[0] != parameter)
                    return null;

                var fldName = QueryUtilities.ComputeExpressionValue<string>(methodCall.Arguments[1]);
                return new KeyValuePair<string, Type>(fldName, methodCall.Method.GetGenericArguments()[0]);
            }
            else if (exp.NodeType == ExpressionType.MemberAccess)
            {
                var memberExp = (MemberExpression)exp;
                // Only direct members of the lambda parameter count, so `x.A.B` is not a field
                // read; property accesses also return null.
                if (memberExp.Expression != parameter) return null;
                var fieldInfo = memberExp.Member as FieldInfo;
                if (fieldInfo != null)
                {
                    var fieldName = FieldMap<T>.GetFieldName(fieldInfo);
                    return new KeyValuePair<string, Type>(fieldName, fieldInfo.FieldType);
                }
                else return null;
            }
            else return null;
        }

        /// <summary>
        /// Looked up by name, so these strings must match the public members of
        /// DeserializationResult and FieldValue used when building the updaters.
        /// </summary>
        static readonly FieldInfo __resetFields = typeof(DeserializationResult).GetField("ResetFields");
        static readonly FieldInfo __changedFields = typeof(DeserializationResult).GetField("ChangedFields");

        static readonly PropertyInfo __isReset = typeof(FieldValue).GetProperty("IsReset");
        static readonly PropertyInfo __isEmpty = typeof(FieldValue).GetProperty("IsEmpty");

        /// <summary>
        /// Non-public instance overload taking a string; the generic updater calls it after each
        /// changed member when the row type derives from LiveObjectBase.
        /// </summary>
        static readonly MethodInfo __onPropertyChanged = typeof(LiveObjectBase).GetMethod("OnPropertyChanged", BindingFlags.NonPublic | BindingFlags.Instance, Type.DefaultBinder, new[] { typeof(string) }, null);
        
        static class RowUpdaterCacheStorage<T>
        {
            public static readonly Dictionary<IEnumerable<KeyValuePair<MemberInfo, int>>, RowUpdaterType<T>> Cache = new Dictionary<IEnumerable<KeyValuePair<MemberInfo, int>>, RowUpdaterType<T>>(new CustomComparerImpl());

            class CustomComparerImpl
                : IEqualityComparer<IEnumerable<KeyValuePair<MemberInfo, int>>>
            {
                public bool Equals(IEnumerable<KeyValuePair<MemberInfo, int>> x, IEnumerable<KeyValuePair<MemberInfo, int>> y)
                {
                    if (x == null) return y == null;

                    return x.SequenceEqual(y);
                }

                public int GetHashCode(IEnumerable<KeyValuePair<MemberInfo, int>> obj)
                {
                    return HashCodeUtils.Combine(obj);
                }
            }
        }

        static class AssociativeCacheStorage<T>
        {
            /// <summary>
            /// Keyed by the lambda expression itself and compared with ExpressionComparer.Instance,
            /// so a freshly built tree equal to an earlier one reuses the earlier compiled delegate
            /// instead of compiling again.
            /// </summary>
            public static readonly AssociativeCache<Expression<RowDeserializerType<T>>, RowDeserializerType<T>> Cache = new AssociativeCache<Expression<RowDeserializerType<T>>, RowDeserializerType<T>>(50, ExpressionComparer.Instance);
        }

        public static RowDeserializerType<FieldValues> CreateRowDeserializer(IEnumerable<CustomField> customFields, Func<KeyType, KeyType> keyNormalizer)
        {
            // String fields are stored in the reference slots of FieldValues and all other types
            // in the value slots, so the two counts size the constructor call.
            var valueFieldCount = 0;
            var referenceFieldCount = 0;
            foreach (var fld in customFields)
            {
                if (fld.Type != CustomFieldType.String) ++valueFieldCount; else ++referenceFieldCount;
            }

            var fields = Expression.Parameter(typeof(FieldValue[]), "fields");
            var index = Expression.Parameter(typeof(int), "index");
            var hasMore = Expression.Parameter(typeof(bool).MakeByRefType(), "hasMore");

            var valueFieldIndex = 0;
            var referenceFieldIndex = 0;
            int serverIndex = 0;

            // Local function that reads fields[serverIndex], using the captured serverIndex as a
            // constant at the moment of the call. Callers therefore increment serverIndex after
            // each call. Indexed extractors also receive the delegate's index and the hasMore
            // parameter by reference.
            Expression GetFieldAccessor(CustomFieldType fieldType)
            {
                var rawType = fieldType.AsType();
                var accessor = Expression.ArrayAccess(fields, Expression.Constant(serverIndex));
                var extractor = HasIndexedAccess(rawType) ? (Expression)Expression.Call(accessor, GetIndexedExtractor(rawType), index, hasMore) : Expression.Call(accessor, GetFieldExtractor(rawType));
                return extractor;
            }

            var values = Expression.Variable(typeof(FieldValues), "values");

            // Position 0 of the array always holds the DateTime key, optionally passed through
            // keyNormalizer, and custom fields start at position 1.
            Expression constructionExpr = GetFieldAccessor(CustomFieldType.DateTime);
            if (keyNormalizer != null) constructionExpr = Expression.Invoke(Expression.Constant(keyNormalizer), constructionExpr);
            ++serverIndex;
            var assignments = new List<Expression>() { Expression.Assign(values, Expression.New(__customFieldConstructor, Expression.Constant(valueFieldCount), Expression.Constant(referenceFieldCount), constructionExpr)) };
            // Example: fields [non-string A, String B, non-string C] read array positions 1, 2 and
            // 3. They go to value slot 0, reference slot 0 and value slot 1, with counts of 2
            // value slots and 1 reference slot. The counters mutate inside the Select, which
            // AddRange enumerates once, in order.
            assignments.AddRange(customFields.Select(
                fld =>
                {
                    var fieldExpr = GetFieldAccessor(fld.Type);
                    var setter = __customFieldSetters[fld.Type];
                    var fieldIndex = fld.Type != CustomFieldType.String ? valueFieldIndex++ : referenceFieldIndex++;
                    ++serverIndex;
                    return Expression.Call(values, setter, Expression.Constant(fieldIndex), fieldExpr);
                }));

            // The last expression of the block is the block's value, so the delegate returns the
            // populated FieldValues.
            assignments.Add(values);
            var block = Expression.Block(new[] { values }, assignments);
            var lambda = Expression.Lambda<RowDeserializerType<FieldValues>>(block, fields, index, hasMore);
            RowDeserializerType<FieldValues> res;
            lock (AssociativeCacheStorage<FieldValues>.Cache)
            {
                // The tree is always built, but it is compiled only on a cache miss.
                if (!AssociativeCacheStorage<FieldValues>.Cache.TryGet(lambda, out res))
                {
                    res = lambda.Compile();
                    AssociativeCacheStorage<FieldValues>.Cache.Set(lambda, res);
                }
            }
            return res;
        }

        public static RowDeserializerType<R> CreateRowDeserializer<T, R>(Expression<Func<T, R>> expression, IEnumerable<string> fieldsToDeserialize)
        {
            var newSrc = Expression.Parameter(typeof(FieldValue[]), "fields");
            var index = Expression.Parameter(typeof(int), "index");
            var hasMore = Expression.Parameter(typeof(bool).MakeByRefType(), "hasMore");

            var originalSrc = expression.Parameters[0];

            // Each requested field name maps to its position in the incoming array. ToDictionary
            // throws if a name appears twice.
            var map = fieldsToDeserialize.Select((field, pos) => new KeyValuePair<string, int>(field, pos)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Every node that GetNodeFieldName recognises is replaced by a read from the array.
            // Nodes for fields not listed in fieldsToDeserialize are left as they were.
            var mutatedBody = ExpressionReplacementVisitor.Replace(expression.Body,
                exp =>
                {
                    var originalFieldRes = GetNodeFieldName<T>(exp, originalSrc);
                    if (originalFieldRes == null) return exp;
                    var originalField = originalFieldRes.Value.Key;
                    var originalFieldType = originalFieldRes.Value.Value;
                    var fieldType = GetRawFieldType(originalFieldType);

                    int fieldIdx;
                    if (!map.TryGetValue(originalField, out fieldIdx)) return exp;
                    var extractor = HasIndexedAccess(originalFieldType) ? Expression.Call(Expression.ArrayAccess(newSrc, Expression.Constant(fieldIdx)), GetIndexedExtractor(originalFieldType), index, hasMore) : Expression.Call(Expression.ArrayAccess(newSrc, Expression.Constant(fieldIdx)), GetFieldExtractor(originalFieldType));
                    var defaultVal = Expression.Default(GetRawFieldType(originalFieldType));
                    // The generated read is `fields.Length > idx ? (fields[idx].IsReset ? default
                    // : extract) : default`. A short array or a reset entry therefore yields
                    // default of the raw type, for example null for an int? slot.
                    var research = Expression.Condition(Expression.GreaterThan(Expression.PropertyOrField(newSrc, "Length"), Expression.Constant(fieldIdx)), Expression.Condition(Expression.IsTrue(Expression.Property(Expression.ArrayAccess(newSrc, Expression.Constant(fieldIdx)), __isReset)), defaultVal, extractor), defaultVal);
                    // The raw type of a nullable enum is int?, so the result is converted back to
                    // the enum type that the selector body expects.
                    if (QueryUtilities.IsNullableEnum(originalFieldType))
                    {
                        return Expression.Convert(research, originalFieldType);
                    }
                    return research;
                });
            var lambda = Expression.Lambda<RowDeserializerType<R>>(mutatedBody, newSrc, index, hasMore);
            RowDeserializerType<R> res;
            lock (AssociativeCacheStorage<R>.Cache)
            {
                if (!AssociativeCacheStorage<R>.Cache.TryGet(lambda, out res))
                {
                    res = lambda.Compile();
                    AssociativeCacheStorage<R>.Cache.Set(lambda, res);
                }
            }
            return res;
        }

        internal static RowUpdaterType<FieldValues> CreateRowUpdater(IEnumerable<CustomField> customFields)
        {
            lock (FieldsToUpdaterCacheStorage.Cache)
            {
                RowUpdaterType<FieldValues> res;
                // Dictionary lookup compares the field lists by sequence equality, so equal lists
                // built separately share one updater.
                if (FieldsToUpdaterCacheStorage.Cache.TryGetValue(customFields, out res)) return res;
                res = CreateRowUpdaterImpl(customFields);
                FieldsToUpdaterCacheStorage.Cache[customFields] = res;
                return res;
            }
        }

        internal static RowUpdaterType<T> CreateRowUpdater<T>(IEnumerable<KeyValuePair<MemberInfo, int>> fieldsToDeserialize)
        {
            lock (RowUpdaterCacheStorage<T>.Cache)
            {
                RowUpdaterType<T> res;
                if (RowUpdaterCacheStorage<T>.Cache.TryGetValue(fieldsToDeserialize, out res)) return res;
                res = CreateRowUpdaterImpl<T>(fieldsToDeserialize);
                RowUpdaterCacheStorage<T>.Cache[fieldsToDeserialize] = res;
                return res;
            }
        }

        internal static Dictionary<string, List<MemberInfo>> MapFieldsToProperties<T, R>(Expression<Func<T, R>> selector)
        {
            // The visitor walks the selector and collects, per field name, the members of R that
            // it fills.
            var visitor = new FieldToPropertyMapVisitor<T>(typeof(R));
            visitor.Visit(selector);
            return visitor.Results;
        }

        static MethodInfo GetFieldExtractor(Type t)
        {
            return FieldValueExtractor.GetDirectAccess(GetRawFieldType(t));
        }

        static MethodInfo GetIndexedExtractor(Type t)
        {
            return FieldValueExtractor.GetIndexedAccess(GetRawFieldType(t));
        }

        static bool HasIndexedAccess(Type t)
        {
            return FieldValueExtractor.HasIndexedAccess(GetRawFieldType(t));
        }

        static Expression ConvertIfNecessary(MemberInfo destination, Expression source)
        {
            var destType = GetFieldOrPropertyType(destination);

            // Only an int? source headed for a nullable enum other than PriceBaseCode? is
            // converted. That mirrors GetRawFieldType, which makes the extractor read such enums
            // as int?. Every other pairing is returned as is.
            if (QueryUtilities.IsNullableEnum(destType) && destType != typeof(Nullable<PriceBaseCode>) && source.Type == typeof(Nullable<int>))
            {
                return Expression.Convert(source, destType);
            }
            return source;
        }

        static Type GetRawFieldType(Type fieldType)
        {
            // Nullable enums are carried as int?, except PriceBaseCode?, which keeps its own type;
            // for example, SomeEnum? becomes int?.
            if (QueryUtilities.IsNullableEnum(fieldType) && fieldType != typeof(Nullable<PriceBaseCode>)) return typeof(Nullable<int>);
            return fieldType;
        }

        static RowUpdaterType<FieldValues> CreateRowUpdaterImpl(IEnumerable<CustomField> customFields)
        {
            var arr = Expression.Parameter(typeof(FieldValue[]), "arr");
            var rowObj = Expression.Parameter(typeof(FieldValues).MakeByRefType(), "rowObj");
            var body = new List<Expression>();
            var val = Expression.Variable(typeof(FieldValue), "val");
            int index = 0;
            foreach (var fld in customFields)
            {
                // Array entries are shifted by one because position 0 holds the key, matching the
                // layout produced by CreateRowDeserializer.
                var ci = Expression.Constant(index + 1);
                body.Add(Expression.Assign(val, Expression.ArrayIndex(arr, ci)));

                var rawType = fld.Type.AsType();

                var updater = __customFieldSetters[fld.Type];
                var locali = index++;
                // Empty entries leave the slot untouched, reset entries write default of the
                // field's type, and any other entry writes the extracted value.
                body.Add(
                    Expression.IfThen(Expression.Not(Expression.Property(val, __isEmpty)),
                        Expression.IfThenElse(Expression.Property(val, __isReset), Expression.Call(rowObj, updater, Expression.Constant(locali), Expression.Default(rawType)),
                            Expression.Call(rowObj, updater, Expression.Constant(locali), Expression.Call(val, GetFieldExtractor(rawType))))));
            }
            // This updater returns a DeserializationResult with no members set, so its changed and
            // reset masks stay at their initial values.
            body.Add(Expression.New(typeof(DeserializationResult)));

            var block = Expression.Block(new[] { val }, body);
            var lambda = Expression.Lambda<RowUpdaterType<FieldValues>>(block, arr, rowObj);
            var res = lambda.Compile();
            return res;
        }

        static RowUpdaterType<T> CreateRowUpdaterImpl<T>(IEnumerable<KeyValuePair<MemberInfo, int>> fieldsToDeserialize)
        {
            var arr = Expression.Parameter(typeof(FieldValue[]), "arr");
            // The row is passed by reference, so the assignments land on the caller's variable
            // even when T is a value type.
            var rowObj = Expression.Parameter(typeof(T).MakeByRefType(), "rowObj");

            var val = Expression.Variable(typeof(FieldValue), "val");

            var changedFields = Expression.Variable(typeof(UInt64), "changedFields");
            var resetFields = Expression.Variable(typeof(UInt64), "resetFields");

            var isLiveObjectBase = typeof(LiveObjectBase).IsAssignableFrom(typeof(T));
            // For each (member, position) pair, positions beyond the array length are skipped and
            // empty entries are ignored. A reset entry sets bit `position` in resetFields and
            // assigns default. Any other entry assigns the extracted and converted value. In both
            // cases bit `position` is set in changedFields and, for LiveObjectBase rows,
            // OnPropertyChanged(member name) is raised. Example: with positions 0 and 2, a value
            // at arr[0] and a reset at arr[2], changedFields is 5 and resetFields is 4.
            var assignments = fieldsToDeserialize.Select(fld =>
                Expression.Block(
                    Expression.IfThen(Expression.GreaterThan(Expression.PropertyOrField(arr, "Length"), Expression.Constant(fld.Value)), Expression.Block(
                                Expression.Assign(val, Expression.ArrayIndex(arr, Expression.Constant(fld.Value))),
                                Expression.IfThen(Expression.Not(Expression.Property(val, __isEmpty)),
                                    Optional(
                                    Expression.IfThenElse(Expression.Property(val, __isReset),
                                    Expression.Block(Expression.OrAssign(resetFields, Expression.Constant(1ul << fld.Value)), Expression.Assign(FieldOrPropertyAccess(rowObj, fld.Key), Expression.Default(GetFieldOrPropertyType(fld.Key)))),
                                    Expression.Assign(FieldOrPropertyAccess(rowObj, fld.Key), ConvertIfNecessary(fld.Key, Expression.Call(val, GetFieldExtractor(GetFieldOrPropertyType(fld.Key)))))),
                                    Expression.OrAssign(changedFields, Expression.Constant(1ul << fld.Value)), isLiveObjectBase ? Expression.Call(rowObj, __onPropertyChanged, Expression.Constant(fld.Key.Name)) : null))))));
            // Both masks start at zero on each call, and the final MemberInit copies them into the
            // returned DeserializationResult.
            var block = Expression.Block(new[] { val, changedFields, resetFields }, 
                Expression.Assign(changedFields, Expression.Constant(0ul)),
                Expression.Assign(resetFields, Expression.Constant(0ul)),
                Expression.Block(assignments), Expression.MemberInit(Expression.New(typeof(DeserializationResult)), Expression.Bind(__changedFields, changedFields), Expression.Bind(__resetFields, resetFields)));
            var lambda = Expression.Lambda<RowUpdaterType<T>>(block, arr, rowObj);
            var res = lambda.Compile();
            return res;
        }

        /// <summary>
        /// For each CustomFieldType, holds the FieldValues.Set(int, T) overload whose value
        /// parameter matches that type's AsType(); the deserializer and updater look it up by field
        /// type.
        /// </summary>
        static Dictionary<CustomFieldType, MethodInfo> __customFieldSetters = Enum.GetValues(typeof(CustomFieldType)).Cast<CustomFieldType>().ToDictionary(type => type, type => typeof(FieldValues).GetMethod("Set", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), type.AsType() }, null));
        
        /// <summary>
        /// Takes the number of value slots, the number of reference slots and the row key, in that
        /// order.
        /// </summary>
        static ConstructorInfo __customFieldConstructor = typeof(FieldValues).GetConstructor(new[] { typeof(int), typeof(int), typeof(KeyType) });

        static Expression FieldOrPropertyAccess(Expression objExpression, MemberInfo fieldOrProperty)
        {
            var fieldInfo = fieldOrProperty as FieldInfo;
            if (fieldInfo != null)
            {
                return Expression.Field(objExpression, fieldInfo);
            }
            var propInfo = fieldOrProperty as PropertyInfo;
            if (propInfo != null)
            {
                return Expression.Property(objExpression, propInfo);
            }
            // Only fields and properties can be read or assigned in a tree; methods, events and
            // other members throw here.
            throw new Exception("No way to simply access the following member info: " + fieldOrProperty.Name);
        }

        static Type GetFieldOrPropertyType(MemberInfo fieldOrProperty)
        {
            var fieldInfo = fieldOrProperty as FieldInfo;
            if (fieldInfo != null)
            {
                return fieldInfo.FieldType;
            }
            var propInfo = fieldOrProperty as PropertyInfo;
            if (propInfo != null)
            {
                return propInfo.PropertyType;
            }
            throw new Exception("GetFieldOrPropertyType failed for " + fieldOrProperty.Name);
        }

        static class FieldsToUpdaterCacheStorage
        {
            public static readonly Dictionary<IEnumerable<CustomField>, RowUpdaterType<FieldValues>> Cache = new Dictionary<IEnumerable<CustomField>, RowUpdaterType<FieldValues>>(new CustomComparerImpl());

            class CustomComparerImpl
                : IEqualityComparer<IEnumerable<CustomField>>
            {
                public bool Equals(IEnumerable<CustomField> x, IEnumerable<CustomField> y)
                {
                    if (x == null) return y == null;

                    return x.SequenceEqual(y);
                }

                public int GetHashCode(IEnumerable<CustomField> fields)
                {
                    return HashCodeUtils.Combine(fields);
                }
            }
        }

        static Expression Optional(Expression e1, Expression e2)
        {
            // Wraps the expressions in a block only when the second one is present.
            if (e2 == null) return e1; else return Expression.Block(e1, e2);
        }

        static Expression Optional(params Expression[] exprs)
        {
            // Null entries are dropped before the block is built. In the updater the first
            // argument is always a non-null IfThenElse, so when only one expression survives, it
            // is that one.
            var filtered = exprs.Where(e => e != null);
            if (filtered.Count() == 1) return exprs.First();
            return Expression.Block(filtered);
        }
        #endregion
    }
}
