/*
 * Keeps a lock-guarded registry from parameter class name to parser function and uses it to turn
 * XML attributes back into parameters; Serialize writes the reverse, one attribute named after the
 * parameter's runtime class holding its Serialize() text. Built-in parsers are added in the static
 * constructor, and Register can add or replace entries later. The other helpers compare entities
 * on significant parameters, fetch or remove typed parameters, and strip or replace an entity's
 * parameter set.
 */
namespace Ellevo.Data
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    using QuadeRex.Collections;

    public static class ParameterHelpers
    {
        /// <summary>
        /// Keys are Type.Name without namespace, e.g. "TargetUnit", and must match the attribute
        /// names Serialize writes.
        /// </summary>
        private static readonly Dictionary<string, ParameterParserFunc> __registeredParameters;

        public static bool EqualsSignificantParameters(this ParametrizedSymbolEntity first, ParametrizedSymbolEntity second)
        {
            // Stripping is applied to clones rather than to the arguments themselves.
            var first1 = first?.Clone();
            var second1 = second?.Clone();

            ((ParametrizedSymbolEntity)first1)?.StripInsignificantParameters();
            ((ParametrizedSymbolEntity)second1)?.StripInsignificantParameters();

            return SymbolEntity.Equals(first1, second1);
        }

        public static bool IsNonEmpty(this ParametrizedSymbolEntity parametrizedEntity)
           => parametrizedEntity != null && parametrizedEntity.Count > 0;

        public static string GetName<TParameter>() where TParameter : class, Parameter
            => typeof(TParameter).Name;

        public static string GetName<TParameter>(this TParameter parameter) where TParameter : class, Parameter
            => parameter.GetType().Name;

        public static string TryGetName(Parameter parameter)
        {
            if (parameter != null)
                return parameter.GetType().Name;
            return null;
        }

        /// <summary>
        /// This path parses with the invariant number format, so stored text reads the same under
        /// any current culture.
        /// </summary>
        public static Parameter? TryDeserialize(string parameterName, string text)
            => DoParse(parameterName, text, CultureInfo.InvariantCulture.NumberFormat);

        public static IEnumerable<Parameter> Deserialize(XElement entityElement)
        {
            foreach (var node in entityElement.Attributes())
            {
                // Names are decoded with XmlConvert to undo EncodeName in Serialize; attributes
                // whose name has no registered parser produce null and are skipped.
                var parameter = TryDeserialize(XmlConvert.DecodeName(node.Name.LocalName), node.Value);
                if (parameter != null)
                {
                    yield return parameter;
                }
            }
        }

        public static string GetRenderedString(this Parameter parameter)
        {
            StringBuilder sb = new StringBuilder();
            // A null parameter gives an empty string.
            if (parameter != null)
            {
                parameter.RenderToString(sb);
            }
            return sb.ToString();
        }

        static ParameterHelpers()
        {
            __registeredParameters = new Dictionary<string, ParameterParserFunc>();
            lock (__registeredParameters)
            {
                __registeredParameters[ParameterHelpers.GetName<TargetUnit>()] = TargetUnit.Parse;
                __registeredParameters[ParameterHelpers.GetName<TargetCurrency>()] = TargetCurrency.Parse;
                __registeredParameters[ParameterHelpers.GetName<TargetDataFilling>()] = TargetDataFilling.Parse;
                __registeredParameters[ParameterHelpers.GetName<TargetLeadLag>()] = TargetLeadLag.Parse;
                __registeredParameters[ParameterHelpers.GetName<TargetRollover>()] = TargetRollover.Parse;
                __registeredParameters[ParameterHelpers.GetName<TargetIsoOptions>()] = TargetIsoOptions.Parse;
                __registeredParameters[ParameterHelpers.GetName<UserComment>()] = UserComment.Parse;
                __registeredParameters[ParameterHelpers.GetName<FormulaVisibility>()] = FormulaVisibility.Parse;
            }
        }

        /// <summary>
        /// GetName infers TParameter as Parameter here yet reads the runtime type, so the attribute
        /// name is the concrete class name that DoParse looks up.
        /// </summary>
        public static XObject Serialize(Parameter parameter)
            => new XAttribute(XmlConvert.EncodeName(GetName(parameter)), parameter.Serialize());

        private static Parameter? DoParse(string parameterName, string text, IFormatProvider formatProvider)
        {
            lock (__registeredParameters)
            {
                // Unknown names fall through to null instead of throwing.
                if (__registeredParameters.TryGetValue(parameterName, out var parserFunc))
                {
                    return parserFunc(text, formatProvider);
                }
            }
            return null;
        }

        /// <summary>
        /// Any parameter not implementing NonSignificantParameter counts as significant;
        /// IsResolved, for example, does not.
        /// </summary>
        public static bool IsSignificant(this Parameter parameter) => !(parameter is NonSignificantParameter);

        public static TEntity StripParameters<TEntity>(this TEntity symbolEntity) where TEntity : SymbolEntity
        {
            // The result goes through an as cast, so it is null when the stripped entity is not a
            // TEntity. Non-parametrized entities come back as a Clone; null input gives null.
            if (symbolEntity is ParametrizedSymbolEntity parametrizedSymbolEntity)
                return parametrizedSymbolEntity.StripParameters() as TEntity;

            if (symbolEntity is not null)
                return symbolEntity.Clone() as TEntity;

            return null;
        }

        public static TEntity ReplaceParameters<TEntity>(
            this TEntity symbolEntity, IEnumerable<Parameter> parameters) where TEntity : SymbolEntity
        {
            // Only parametrized entities can carry parameters; any other entity, or null, yields
            // null. Old parameters are dropped first, then each new one is set on the stripped
            // result.
            if (symbolEntity is ParametrizedSymbolEntity parametrizedSymbolEntity)
            {
                var noParams = parametrizedSymbolEntity.StripParameters();
                foreach (var parameter in parameters.Safe())
                    noParams.Set(parameter);
                return noParams as TEntity;
            }
            return null;
        }

        public static TParameter Get<TParameter>(this ParametrizedSymbolEntity parametrizedSymbolEntity)
                                 where TParameter : class, Parameter
        {
            if (parametrizedSymbolEntity.TryGet<TParameter>(out var p))
                return p;
            return null;
        }

        public static TParameter GetAndRemove<TParameter>(this ParametrizedSymbolEntity parametrizedSymbolEntity)
                                where TParameter : class, Parameter
        {
            // Removal acts on the entity passed in, so it is changed in place when the parameter
            // is found.
            if (parametrizedSymbolEntity.TryGet<TParameter>(out var p))
            {
                parametrizedSymbolEntity.Remove<TParameter>();
                return p;
            }
            return null;
        }

        //
        // ==================> Registration <===================
        //

        public static void Register<TParameter>(ParameterParserFunc parserFunc) where TParameter : class, Parameter
        {
            // A later registration under the same class name replaces the earlier parser, built-in
            // ones included; the lock keeps this consistent with concurrent DoParse lookups.
            var name = GetName<TParameter>();
            lock (__registeredParameters)
            {
                __registeredParameters[name] = parserFunc;
            }
        }
    }
}
