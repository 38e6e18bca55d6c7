/*
 * Converts symbol entities into SymbolData by reading typed parameters off parametrized entities,
 * builds display strings, and renders entities through a per-type cache of compiled Render calls.
 * Absent parameters map to null, Conversions.Empty or Private visibility. SymbolEntityRendering
 * fills its cache at type load by scanning the assembly of SymbolEntity, then adds entries lazily
 * in TryRender or through Register, each entry being a dynamic method that calls the type's
 * parameterless Render.
 */
namespace Ellevo.Data
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Text;

    using QuadeRex.Text;

    public static class SymbolEntityExtensions
    {
        /// <summary>
        /// Each part comes from its own helper, so a non-parametrized entity yields only its
        /// expression, with empty conversions and null rollover, ISO options and calendar.
        /// </summary>
        public static SymbolData ToSymbolData(this SymbolEntity entity)
        {
            return new SymbolData(new SymbolDataBuilder
            {
                Symbol = entity.Expression,
                Conversions = GetConversions(entity),
                Rollover = GetRollover(entity),
                IsoParams = GetIsoParams(entity),
                Calendar = GetCalendar(entity)
            });
        }

        private static Conversions GetConversions(SymbolEntity entity)
        {
            if (entity is ParametrizedSymbolEntity parametrizedEntity)
            {
                // The builder is created only on first access to Value, so IsValueCreated tells
                // whether any conversion parameter was found; with neither unit nor currency the
                // shared Conversions.Empty is returned.
                var builder = new Lazy<ConversionsBuilder>(() => new ConversionsBuilder());

                if (parametrizedEntity.TryGet<TargetUnit>(out var unit))
                {
                    builder.Value.Unit = unit.Value;
                    builder.Value.UnitConversionFactor = unit.ConversionFactor;
                }

                if (parametrizedEntity.TryGet<TargetCurrency>(out var currency))
                {
                    builder.Value.Currency = currency.Value;
                    builder.Value.CurrencySource = currency.Source;
                }

                if (builder.IsValueCreated)
                    return new Conversions(builder.Value);
            }

            return Conversions.Empty;
        }

        private static ISOParams GetIsoParams(SymbolEntity entity)
        {
            if (entity is ParametrizedSymbolEntity parametrizedEntity &&
                parametrizedEntity.TryGet<TargetIsoOptions>(out var isoParams))
            {
                // A Range type is built from its From and To bounds; every other type needs only
                // the type itself.
                if (isoParams.Type != ISOType.Range)
                    return ISOParams.Make(isoParams.Type);
                else
                    return ISOParams.Make(isoParams.From, isoParams.To);
            }

            return null;
        }

        private static RolloverOptions GetRollover(SymbolEntity entity)
        {
            if (entity is ParametrizedSymbolEntity parametrizedEntity &&
               parametrizedEntity.TryGet<TargetRollover>(out var rollover))
            {
                // A day count takes precedence; RolloverSymbol is used only when NumberOfDays has
                // no value.
                if (rollover.NumberOfDays.HasValue)
                    return new RolloverOptions(rollover.NumberOfDays.Value);
                return new RolloverOptions(rollover.RolloverSymbol);
            }

            return null;
        }

        private static string GetCalendar(SymbolEntity entity)
        {
            if (entity is ParametrizedSymbolEntity parametrizedEntity &&
               parametrizedEntity.TryGet<TargetCalendar>(out var calendar))
            {
                return calendar.Value;
            }

            return null;
        }

        public static UserDefinedFormulaVisibility GetFormulaVisibility(SymbolEntity entity)
        {
            if (entity is ParametrizedSymbolEntity parametrizedEntity &&
                parametrizedEntity.TryGet<FormulaVisibility>(out var visibilityParam))
            {
                // The stored string is the enum member name written by the FormulaVisibility enum
                // constructor; this Enum.Parse overload is case-sensitive and throws
                // ArgumentException for a name no member has.
                return (UserDefinedFormulaVisibility)Enum.Parse(typeof(UserDefinedFormulaVisibility), visibilityParam.Value);
            }

            // Entities without the parameter, including non-parametrized ones, count as Private.
            return UserDefinedFormulaVisibility.Private;
        }

        public static string GetDisplayString(this SymbolEntity symbol, MarketSymbolInfo metadata = null)
        {
            // A non-null metadata's description replaces the raw expression. For expression "X"
            // with two parameters whose ToString gives "A" and "B", the result is "X [A, B]"; with
            // no parameters it is just "X".
            var name = metadata is { } md ? md.Description : symbol.Expression;
            var list = string.Empty;
            if (symbol is ParametrizedSymbolEntity e && e.Count > 0)
                list = string.Join(", ", (IEnumerable<Parameter>)e);
            if (!string.IsNullOrEmpty(list))
                return string.Format("{0} [{1}]", name, list);
            return name;
        }

        public static bool IsFuturesChainRoot(SymbolEntity entity)
           => entity is ChainUnderlierEntity chainEntity && chainEntity.UnderlierType == ChainUnderlierType.Root;

        public static bool IsOptionChainUnderlier(SymbolEntity entity)
          => entity is ChainUnderlierEntity chainEntity && chainEntity.UnderlierType == ChainUnderlierType.Underlier;

        public static string TryGetTypeName(this SymbolEntity entity, string nullValue = null)
        {
            // A null entity yields nullValue, or "<null>" when that is also null.
            if (entity == null)
                return nullValue ?? "<null>";
            return entity.GetType().Name;
        }
    }

    public static class SymbolEntityRendering
    {
        /// <summary>
        /// Maps a concrete entity type to its compiled render delegate; a null value records that
        /// the type has no Render method, so TryRender skips reflection on later calls.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<SymbolEntity, string>> _typeMap;
        private static readonly Type RenderDelegateType = typeof(Func<SymbolEntity, string>);
        private static readonly Type SymbolEntityType = typeof(SymbolEntity);

        static SymbolEntityRendering()
        {
            _typeMap = new ConcurrentDictionary<Type, Func<SymbolEntity, string>>();
            // Pre-registers every concrete SymbolEntity subclass in the same assembly that exposes
            // a parameterless Render; types without one are left out here and handled lazily by
            // TryRender.
            foreach (var pair in typeof(SymbolEntity).Assembly
                                        .GetTypes()
                                        .Where(type => type.IsSubclassOf(SymbolEntityType) && !type.IsAbstract)
                                        .Select(type => new { type, renderMethodInfo = TryGetRenderMethod(type) })
                                        .Where(a => a.renderMethodInfo != null)
                                        .Select(a => MakeRenderDelegatePair(a.type, a.renderMethodInfo)))
            {
                _typeMap[pair.Key] = pair.Value;
            }
        }

        public static void Register<TSymbolEntity>() where TSymbolEntity : SymbolEntity
        {
            Type entityType = typeof(TSymbolEntity);
            // Types already in the map are left as they are, so a second registration does
            // nothing.
            if (_typeMap.ContainsKey(entityType))
            {
                return;
            }

            var renderMethodInfo = TryGetRenderMethod(entityType);
            if (renderMethodInfo == null)
            {
                throw new InvalidOperationException(
                    "Unable to register " + entityType.FullName + " for rendering. " +
                    "Missing Render() method.");
            }

            var pair = MakeRenderDelegatePair(entityType, renderMethodInfo);
            _typeMap[pair.Key] = pair.Value;
        }

        public static string TryRender<TSymbolEntity>(this TSymbolEntity entity, string valueIfFailed = null)
            where TSymbolEntity : SymbolEntity
        {
            if (entity is null)
                return valueIfFailed;

            // Lookup uses the runtime type, not TSymbolEntity, because each delegate was compiled
            // against one concrete type.
            var entityType = entity.GetType();
            if (_typeMap.TryGetValue(entityType, out var renderDelegate))
            {
                if (renderDelegate is not null)
                    return renderDelegate(entity);

                return valueIfFailed;
            }

            var renderMethodInfo = TryGetRenderMethod(entityType);
            if (renderMethodInfo is null)
            {
                // Caches the miss as a null delegate so the next call for this type returns
                // valueIfFailed straight from the map.
                _typeMap[entityType] = renderDelegate = null;
                return valueIfFailed;
            }

            var pair = MakeRenderDelegatePair(entityType, renderMethodInfo);
            _typeMap[pair.Key] = renderDelegate = pair.Value;
            return renderDelegate(entity);
        }

        public static string EnsureFeedCompatibleQuotes(string expression)
        {
            var sb = new StringBuilder(expression.Length);
            // A null expression throws at expression.Length.
            for (int i = 0; i < expression.Length; i++)
            {
                var c = expression[i];
                // single-quote strings are not recognized in feeds
                sb.AppendIf(c != '\'', c, (char?)'"' /* double-quote*/);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Explicit interface implementations are private methods named with the full interface
        /// name, so the lookup finds Subscribable.Render first and falls back to a method named
        /// Render; Type.EmptyTypes restricts both to parameterless overloads.
        /// </summary>
        private static MethodInfo TryGetRenderMethod(Type type)
        {
            const BindingFlags RenderMethodBindingFlags =
                      BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
            // Prefer an explicit interface impl:
            return (type.GetMethod("Ellevo.Data.Subscribable.Render", RenderMethodBindingFlags,
                               Type.DefaultBinder, Type.EmptyTypes, modifiers: null)
                ?? type.GetMethod("Render", RenderMethodBindingFlags,
                               Type.DefaultBinder, Type.EmptyTypes, modifiers: null));
        }

        private static KeyValuePair<Type, Func<SymbolEntity, string>> MakeRenderDelegatePair(
                                         Type type, MethodInfo methodInfo)
        {
            // skipVisibility lets the dynamic method call private or explicit-interface Render
            // methods. The IL loads the SymbolEntity argument and calls Render on it with no cast,
            // so the delegate may only receive instances of type, which the exact runtime-type
            // lookup in TryRender ensures.
            var method = new DynamicMethod(
                name: "<Render>",
                returnType: typeof(string),
                parameterTypes: new[] { SymbolEntityType },
                m: type.Module,
                skipVisibility: true);
            var ilgen = method.GetILGenerator();
            ilgen.Emit(OpCodes.Ldarg_0);
            ilgen.EmitCall(OpCodes.Callvirt, methodInfo, null);
            ilgen.Emit(OpCodes.Ret);
            return new KeyValuePair<Type, Func<SymbolEntity, string>>(
                type, method.CreateDelegate(RenderDelegateType) as Func<SymbolEntity, string>);
        }
    }
}
