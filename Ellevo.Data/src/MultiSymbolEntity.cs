/*
 * Represents a group of symbols as one comma-joined expression. Constituents are reduced to their
 * expression strings at construction, so their own types and parameters are not kept. Symbols and
 * ReplaceExpression rebuild entities from those strings, choosing a formula or a single symbol for
 * each item. Parameters belong to the group, and Symbols hands a copy of them to every rebuilt
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;

namespace Ellevo.Data;

[Serializable, XSerializable("MultiSymbol")]
public class MultiSymbolEntity : ParametrizedSymbolEntity
{
    private readonly ReadOnlyArray<string> _symbols;
    public MultiSymbolEntity(IEnumerable<SymbolEntity> symbols)
    {
        // GetSymbols is lazy, so an unsupported constituent throws only once ToReadOnlyArray
        // enumerates it here.
        this._symbols = GetSymbols(symbols ?? throw new ArgumentNullException(nameof(symbols))).ToReadOnlyArray();
    }

    public MultiSymbolEntity(IEnumerable<SymbolEntity> symbols, Parameter[] parameters) : base(parameters)
    {
        this._symbols = GetSymbols(symbols ?? throw new ArgumentNullException(nameof(symbols))).ToReadOnlyArray();
    }

    /// <summary>
    /// The private constructors reuse an existing read-only string array, which Clone and
    /// StripParameters pass along instead of rebuilding.
    /// </summary>
    private MultiSymbolEntity(ReadOnlyArray<string> symbols)
    {
        this._symbols = symbols;
    }

    private MultiSymbolEntity(ReadOnlyArray<string> symbols, Parameter[] parameters) : base(parameters)
    {
        this._symbols = symbols;
    }

    private static IEnumerable<string> GetSymbols(IEnumerable<SymbolEntity> symbols)
    {
        foreach (var entity in symbols)
        {
            // Subclasses of SingleSymbolEntity, such as chain or continuation entities, are
            // accepted, but only their expression survives; a nested MultiSymbolEntity throws
            // NotSupportedException.
            yield return entity switch
            {
                FormulaEntity formulaEntity => formulaEntity.Expression,
                SingleSymbolEntity singleSymbolEntity => singleSymbolEntity.Expression,
                _ => throw new NotSupportedException($"{nameof(MultiSymbolEntity)} supports only {nameof(SingleSymbolEntity)} and {nameof(FormulaEntity)} constituents.")
            };
        }
    }

    /// <summary>
    /// Example: constituents "A" and "=B+C" give "A,=B+C".
    /// </summary>
    public override string Expression => string.Join(",", this._symbols);

    public override SymbolEntity Clone() => new MultiSymbolEntity(this._symbols, [.. this]);

    public override SymbolEntity ReplaceExpression(string expression)
    {
        // Empty pieces are dropped, so "A,,B" yields two constituents; the new constituents carry
        // no parameters, because only the group keeps them.
        var expressions = (expression ?? throw new ArgumentNullException(nameof(expression))).Split(
            separator: [','], StringSplitOptions.RemoveEmptyEntries);

        List<SymbolEntity> entities = new(expressions.Length);
        foreach (var singleExpression in expressions)
        {
            var entity = GetEntity(singleExpression);
            entities.Add(entity);
        }

        return new MultiSymbolEntity(entities, [.. this]);
    }

    protected internal override ParametrizedSymbolEntity StripParameters() => new MultiSymbolEntity(this._symbols);

    public IEnumerable<SymbolEntity> Symbols
    {
        // Builds new entities on every enumeration, each with its own copy of the group's
        // parameter array.
        get { return this._symbols.Select(expression => GetEntity(expression, [.. this])); }
    }

    private static SymbolEntity GetEntity(string expression, Parameter[] parameters = null)
    {
        if (FormulaUtilities.IsInlineFormula(expression))
        {
            return parameters == null
                ? new FormulaEntity(expression)
                : new(expression, parameters);
        }

        return parameters == null
            ? new SingleSymbolEntity(expression)
            : new SingleSymbolEntity(expression, parameters);
    }

    #region Private

    #region Methods

    private void AddParameters(XElement element)
    {
        foreach (var parameter in this)
        {
            element.Add(ParameterHelpers.Serialize(parameter));
        }
    }

    #endregion

    #endregion

    #region Public

    #region Methods

    public static MultiSymbolEntity XDeserialize(XElement element)
    {
        // This is a lazy query: child elements that deserialize to null are skipped, and the
        // constructor materializes the result.
        var symbols = element.Elements().Select(entityElement => new
                {
                    entityElement,
                    entity = XSerialization<SymbolEntity>.DeserializeFromXElement(entityElement)
                })
            .Where(a => a.entity != null)
            .Select(a => a.entity);

        var parameters = ParameterHelpers.Deserialize(element).ToArray();
        // Both branches keep the same symbols; the parameterless constructor is used when no
        // parameter elements were found.
        return parameters.Length > 0 ? new(symbols, parameters) : new MultiSymbolEntity(symbols);
    }

    #endregion

    #endregion

    protected internal const string SymbolAttributeName = "MultiSymbol";
}
