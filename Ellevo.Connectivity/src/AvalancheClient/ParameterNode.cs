/*
 * Defines the node kinds produced while translating a predicate: a field name with its placement
 * type, a formatted value, a name/value pair, and a list of pairs. Each kind's Match calls exactly
 * one of four callbacks, the one for its own kind, which lets callers branch on the node kind
 * without type tests. ExpressionToParameters uses this to require, for example, a name on the left
 * of `==` and a pair or list at the top level.
 */
using System.Linq;
using Ellevo.Connectivity.IpcClient;

namespace Ellevo.Connectivity.AvalancheClient
{
    internal interface ParameterNode
    {
        /// <summary>
        /// Implementations must call only the callback for their own kind and return its result.
        /// </summary>
        T Match<T>(System.Func<ParameterName, T> name, System.Func<ParameterValue, T> value, System.Func<Parameter, T> parameter, System.Func<Parameters, T> parameters);
    }

    internal class ParameterName : ParameterNode
    {
        public string Name { get; private set; }
        public ParameterType Type { get; private set; }

        public ParameterName(string name, ParameterType type)
        {
            this.Name = name;
            this.Type = type;
        }

        public T Match<T>(System.Func<ParameterName, T> name, System.Func<ParameterValue, T> value, System.Func<Parameter, T> parameter, System.Func<Parameters, T> parameters)
        {
            return name(this);
        }
    }

    internal class ParameterValue : ParameterNode
    {
        /// <summary>
        /// Null means the value was a null literal or a null runtime value.
        /// </summary>
        public string Value { get; private set; }

        public ParameterValue(string value)
        {
            this.Value = value;
        }

        public T Match<T>(System.Func<ParameterName, T> name, System.Func<ParameterValue, T> value, System.Func<Parameter, T> parameter, System.Func<Parameters, T> parameters)
        {
            return value(this);
        }
    }

    internal class Parameter : ParameterNode
    {
        public ParameterName Name { get; private set; }
        public ParameterValue Value { get; private set; }

        public Parameter(ParameterName name, ParameterValue value)
        {
            this.Name = name;
            this.Value = value;
        }

        public T Match<T>(System.Func<ParameterName, T> name, System.Func<ParameterValue, T> value, System.Func<Parameter, T> parameter, System.Func<Parameters, T> parameters)
        {
            return parameter(this);
        }
    }

    internal class Parameters : ParameterNode
    {
        public System.Collections.Generic.IEnumerable<Parameter> Items { get; private set; }

        public Parameters(params Parameter[] parameters)
        {
            // The sequence is copied into a list, so a lazy source such as a Concat chain is
            // enumerated once, here, and later reads see a fixed snapshot.
            this.Items = parameters.ToList();
        }

        public Parameters(System.Collections.Generic.IEnumerable<Parameter> parameters)
        {
            this.Items = parameters.ToList();
        }

        public T Match<T>(System.Func<ParameterName, T> name, System.Func<ParameterValue, T> value, System.Func<Parameter, T> parameter, System.Func<Parameters, T> parameters)
        {
            return parameters(this);
        }
    }
}
