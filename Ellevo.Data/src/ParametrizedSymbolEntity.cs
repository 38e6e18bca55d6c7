/*
 * Base for symbol entities that carry a set of named parameters, at most one per name, stored in a
 * dictionary keyed by the name from ParameterHelpers. Derived types supply the expression. This
 * class adds parameter editing, enumeration, order-independent parameter equality, hashing, and
 * display text that appends each parameter after the expression. Subclasses copy themselves by
 * passing the enumerated parameters back into the array constructor, and StripParameters returns a
 * copy with the same expression and no parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data;

[Serializable]
public abstract class ParametrizedSymbolEntity : SymbolEntity, IEnumerable<Parameter>
{
    public ParametrizedSymbolEntity()
    {
        this._parameters = new(2);
    }

    public ParametrizedSymbolEntity(Parameter[] parameters)
    {
        // Parameters whose name cannot be found are dropped, and a later parameter with the same
        // name replaces an earlier one.
        this._parameters = new(parameters.Length * 2);
        foreach (var parameter in parameters)
        {
            var name = ParameterHelpers.TryGetName(parameter);
            if (!string.IsNullOrEmpty(name))
            {
                this._parameters[name] = parameter;
            }
        }
    }

    public int Count => this._parameters.Count;

    #region Operations
    public void Set<TParameter>(TParameter parameter) where TParameter : class, Parameter
    {
        // A null argument removes whatever is stored under the type's name instead of storing
        // null.
        if (parameter is null)
        {
            var parameterName = ParameterHelpers.GetName<TParameter>();
            this._parameters.Remove(parameterName);
        }
        else
        {
            var parameterName = ParameterHelpers.GetName<TParameter>(parameter); // To support abstract parameters
            // If an equal parameter is already stored, it is left in place and the call returns
            // early.
            if (this._parameters.TryGetValue(parameterName, out var existing) &&
                parameter.Equals(existing))
            {
                return;
            }

            this._parameters[parameterName] = parameter;
        }
    }

    public void Set(Parameter parameter)
    {
        // Unlike Set<TParameter>, null throws here, and an equal existing value is simply
        // overwritten.
        if (parameter == null)
        {
            throw new ArgumentNullException(nameof(parameter));
        }

        var parameterName = ParameterHelpers.GetName(parameter);
        this._parameters[parameterName] = parameter;
    }

    public bool Remove<TParameter>() where TParameter : class, Parameter
    {
        var parameterName = ParameterHelpers.GetName<TParameter>();
        return this._parameters.Remove(parameterName);
    }

    public bool Remove(Parameter parameter)
    {
        if (parameter != null)
        {
            var parameterName = ParameterHelpers.GetName(parameter);
            // Removes only when the stored value equals the argument; a different parameter under
            // the same name stays, and false is returned.
            if (parameterName != null &&
                this._parameters.TryGetValue(parameterName, out var existing) &&
                parameter.Equals(existing))
            {
                return this._parameters.Remove(parameterName);
            }
        }

        return false;
    }

    public bool TryGet<TParameter>(out TParameter parameter) where TParameter : class, Parameter
    {
        parameter = null;

        var parameterName = ParameterHelpers.GetName<TParameter>();
        if (this._parameters.TryGetValue(parameterName, out var existing))
        {
            // The cast throws InvalidCastException if the value stored under this name is not a
            // TParameter.
            parameter = (TParameter)existing;
            return true;
        }

        return false;
    }

    public bool Contains<TParameter>() where TParameter : class, Parameter
    {
        var parameterName = ParameterHelpers.GetName<TParameter>();
        return this._parameters.ContainsKey(parameterName);
    }
    #endregion

    #region Implementation of IEquatable<SymbolEntity>
    public override bool Equals(SymbolEntity other) => 
        other is ParametrizedSymbolEntity instance && 
        base.Equals(instance) && 
        this.EqualsParameters(this._parameters.ToArray(), instance._parameters.ToArray());

    private bool EqualsParameters(KeyValuePair<string, Parameter>[] first, KeyValuePair<string, Parameter>[] second)
    {
        // Names are unique within each dictionary, so equal counts plus every name of first found
        // in second with an equal value means the two sets match regardless of order.
        if (first.Length != second.Length)
        {
            return false;
        }

        for (var index = 0; index < first.Length; ++index)
        {
            var item = first[index];
            var secondIndex = EnumerableExtensions.IndexOfKey(second, item.Key);
            if (secondIndex < 0)
            {
                return false;
            }

            var secondItem = second[secondIndex];
            if (!item.Value.Equals(secondItem.Value))
            {
                return false;
            }
        }

        return true;
    }

    #endregion

    #region Parameter cleanup
    public void StripInsignificantParameters()
    {
        // Keys are copied to an array first because removing from a dictionary while enumerating
        // it throws.
        var insignificantParameterKeys = this._parameters.Where(x => !x.Value.IsSignificant())
            .Select(x => x.Key).ToArray();

        insignificantParameterKeys.Iter(x => this._parameters.Remove(x));
    }

    #endregion

    #region Overrides of SymbolEntity
    public override int GetHashCode() =>
        HashCodeUtils.Combine(this.Expression?.GetHashCode() ?? 0, HashCodeUtils.Combine((IEnumerable)this));

    /// <summary>
    /// Example: expression "AAPL" with one parameter renders "AAPL", then a space, then that
    /// parameter's own text.
    /// </summary>
    public override string ToString() => this.ToParametrizedString(this.Expression);
    #endregion

    #region Internals

    protected internal abstract ParametrizedSymbolEntity StripParameters();

    #endregion
    public string ToParametrizedString(string expression)
    {
        
        return AppendParameters(new StringBuilder(expression));
    }
    #region Protected

    protected virtual string AppendParameters(StringBuilder stringBuilder)
    {
        foreach (var parameter in this)
        {
            parameter.RenderToString(stringBuilder.Append(' '));
        }

        return stringBuilder.ToString();
    }
    #endregion

    #region Implementation of IEnumerable
    /// <summary>
    /// Enumerates the stored values, which is what collection expressions such as [.. this] copy
    /// into new entities.
    /// </summary>
    public IEnumerator<Parameter> GetEnumerator() => this._parameters.Values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this._parameters.Values.GetEnumerator();
    #endregion

    #region Private

    private readonly Dictionary<string, Parameter> _parameters;

    #endregion
}
