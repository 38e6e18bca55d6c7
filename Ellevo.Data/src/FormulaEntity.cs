/*
 * Represents a formula expression, normalized so it always begins with the formula prefix,
 * together with parameters. Both public constructors and ReplaceExpression pass the text through
 * EnsureFormulaFormat. XDeserialize rebuilds an entity from the Expression attribute and the
 * parameter children that XSerialize writes.
 */
using System;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Functional;

namespace Ellevo.Data;

[Serializable, XSerializable("Formula")]
public class FormulaEntity : ParametrizedSymbolEntity, Subscribable
{
    public FormulaEntity(string formulaExpression)
    {
        // Null throws; any other text is trimmed and prefixed, so "  A+B " becomes "=A+B" and "=A"
        // stays "=A".
        this.Expression = EnsureFormulaFormat(formulaExpression ?? throw new ArgumentNullException(nameof(formulaExpression)));
    }

    public FormulaEntity(string formulaExpression, params Parameter[] parameters)
        : base(parameters)
    {
        this.Expression = EnsureFormulaFormat(formulaExpression ?? throw new ArgumentNullException(nameof(formulaExpression)));
    }

    public override string Expression { get; }

    public override SymbolEntity Clone() => new FormulaEntity(this.Expression, [.. this]);

    public override SymbolEntity ReplaceExpression(string expression) => new FormulaEntity(
        expression ?? throw new ArgumentNullException(nameof(expression)), [.. this]);

    protected internal override ParametrizedSymbolEntity StripParameters() => new FormulaEntity(this.Expression);

    #region Static

    /// <summary>
    /// Tests the raw text without trimming, so " =A" is not recognized as a formula.
    /// </summary>
    public static bool IsFormula(string expression) => !string.IsNullOrEmpty(expression) && expression.StartsWith(FormulaPrefix);

    private static string EnsureFormulaFormat(string formulaExpression)
    {
        // Empty or whitespace-only input yields the bare prefix "=" rather than an empty
        // expression.
        if (string.IsNullOrWhiteSpace(formulaExpression))
        {
            return FormulaPrefix;
        }

        var trimmedFormula = formulaExpression.Trim();
        return trimmedFormula.StartsWith(FormulaPrefix) ? trimmedFormula : $"{FormulaPrefix}{trimmedFormula}";
    }
        
    private void XSerialize(XElement element)
    {
        element.AddAttribute(ExpressionAttributeName, this.Expression);
        foreach (var parameter in this)
        {
            element.Add(ParameterHelpers.Serialize(parameter));
        }
    }

    public static FormulaEntity XDeserialize(XElement element)
    {
        var expression = element.GetAttributeAsString(ExpressionAttributeName);
        // A missing Expression attribute yields null rather than an exception.
        if (expression != null)
        {
            return new(expression, [.. ParameterHelpers.Deserialize(element)]);
        }

        return null;
    }

    #endregion
        
    #region Implementation of Subscribable

    /// <summary>
    /// Unlike a single symbol, the formula text is adjusted for the feed's quoting before it is
    /// subscribed.
    /// </summary>
    string Subscribable.Render() => SymbolEntityRendering.EnsureFeedCompatibleQuotes(this.Expression);

    #endregion

    #region Protected

    protected internal const string ExpressionAttributeName = "Expression";

    #endregion

    #region Public

    public const string FormulaPrefix = "=";

    #endregion
}
