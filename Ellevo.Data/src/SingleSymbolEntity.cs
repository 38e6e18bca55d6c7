/*
 * Represents one plain symbol with parameters and serves as the base for chain and continuation
 * entities. XSerialize writes the symbol attribute followed by one child element per parameter.
 * Subclasses reuse AddExpression and AddParameters to control that order. XDeserialize reverses
 * it, and those subclasses also call it to rebuild the shared part.
 */
using System;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data;

[Serializable, XSerializable("SingleSymbol")]
public class SingleSymbolEntity : ParametrizedSymbolEntity, Subscribable
{
    public SingleSymbolEntity(string symbolName)
    {
        // The symbol is stored as given, without trimming; only null is rejected.
        this.Expression = symbolName ?? throw new ArgumentNullException(nameof(symbolName));
    }

    public SingleSymbolEntity(string symbolName, params Parameter[] parameters)
        : base(parameters)
    {
        this.Expression = symbolName ?? throw new ArgumentNullException(nameof(symbolName));
    }

    public override string Expression { get; }

    public override SymbolEntity Clone() => new SingleSymbolEntity(this.Expression, [..this]);

    public override SymbolEntity ReplaceExpression(string expression) => new SingleSymbolEntity(
        expression ?? throw new ArgumentNullException(nameof(expression)), [.. this]);

    protected internal override ParametrizedSymbolEntity StripParameters() => new SingleSymbolEntity(this.Expression);

    #region Protected

    #region Methods

    protected void AddExpression(XElement element)
    {
        element.AddAttribute(SymbolAttributeName, this.Expression);
    }

    protected void AddParameters(XElement element)
    {
        foreach (var parameter in this)
        {
            element.Add(ParameterHelpers.Serialize(parameter));
        }
    }

    protected virtual void XSerialize(XElement element)
    {
        this.AddExpression(element);
        this.AddParameters(element);
    }

    #endregion

    #endregion

    #region Public

    #region Fields

    /// <summary>
    /// Element name taken from this type's XSerializable attribute.
    /// </summary>
    public static readonly string SerializationTag = XSerializableAttribute.TryGetElementName(typeof(SingleSymbolEntity));

    #endregion

    #region Methods

    public static SingleSymbolEntity XDeserialize(XElement element)
    {
        var expression = element.GetAttributeAsString(SymbolAttributeName);
        // A missing symbol attribute yields null, and the chain underlier reader then returns null
        // as well.
        if (expression != null)
        {
            return new(expression, [.. ParameterHelpers.Deserialize(element)]);
        }

        return null;
    }

    #endregion
        
    #region Implementation of Subscribable

    /// <summary>
    /// The expression is handed to subscriptions unchanged.
    /// </summary>
    string Subscribable.Render() => this.Expression;

    #endregion

    #endregion

    protected internal const string SymbolAttributeName = "Symbol";
}
