/*
 * Represents a continuation chart: a symbol optionally tied to a curve entity and a curve date,
 * plus the usual parameters. The curve and date feed equality, hashing, display text and XML.
 * Copies made by Clone, ReplaceExpression and StripParameters clone the curve but reuse the date
 * object. Display text comes from the inherited ToString, which calls the overridden
 * AppendParameters to add the curve and a date label after the parameters. Deserialization reads
 * the symbol attribute, an optional curve child element and an optional date attribute.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using QuadeRex;

namespace Ellevo.Data;

[Serializable, XSerializable("ContinuationChart")]
public sealed class ContinuationChartEntity : SingleSymbolEntity, IEquatable<ContinuationChartEntity>
{
    public ContinuationChartEntity(string symbol)
        : base(symbol)
    { }

    public ContinuationChartEntity(string symbol, params Parameter[] parameters)
        : base(symbol, parameters)
    { }

    public ContinuationChartEntity(SymbolEntity curve, CurveDate date, string symbol, 
        params Parameter[] parameters)
        : base(symbol, parameters)
    {
        this.Curve = curve;
        this.Date = date;
    }

    public SymbolEntity Curve { get; }

    public CurveDate Date { get; }

    /// <summary>
    /// base.Expression reads the value stored by SingleSymbolEntity without a virtual call, so
    /// Expression returning Symbol does not recurse.
    /// </summary>
    public string Symbol => base.Expression;

    public override string Expression => this.Symbol;

    public override SymbolEntity Clone() => this.ReplaceExpression(this.Symbol);

    public override bool Equals(object obj) => this.Equals(obj as ContinuationChartEntity);

    public override bool Equals(SymbolEntity other) => this.Equals(other as ContinuationChartEntity);

    /// <summary>
    /// base.Equals already checks the runtime type, the expression and the parameter set; curve and
    /// date are then compared null-safely on top.
    /// </summary>
    public bool Equals(ContinuationChartEntity other) =>
        other != null &&
        base.Equals(other) &&
        SymbolEntity.Equals(this.Curve, other.Curve) &&
        Equals(this.Date, other.Date);

    public override int GetHashCode() => HashCodeUtils.Combine(this.Symbol, this.Curve, this.Date, HashCodeUtils.Combine((IEnumerable)this));

    protected override string AppendParameters(System.Text.StringBuilder sb)
    {
        foreach (var parameter in this)
        {
            parameter.RenderToString(sb.Append(' '));
        }

        // Example: symbol "CL" with curve expression "X" and no date renders "CL - X (Latest)".
        if (this.Curve != null)
        {
            sb.Append(" - ");
            sb.Append(this.Curve.Expression);
        }

        if (this.Date != null)
        {
            // A relative date of zero days is shown as Today; a null date means the latest data
            // and is shown as Latest.
            if (this.Date.Equals(new RelativeCurveDate(0, RelativeCurveDateType.Days)))
            {
                sb.Append(" (");
                sb.Append("Today");
                sb.Append(')');
            }
            else
            {
                sb.Append(" (");
                sb.Append(this.Date.ToString());
                sb.Append(')');
            }
        }
        else
        {
            sb.Append(" (");
            sb.Append("Latest");
            sb.Append(')');
        }

        return sb.ToString();
    }

    public override SymbolEntity ReplaceExpression(string expression) => new ContinuationChartEntity(this.Curve?.Clone(), this.Date, expression, [.. this]);

    protected internal override ParametrizedSymbolEntity StripParameters() => new ContinuationChartEntity(this.Curve?.Clone(), this.Date, this.Symbol);

    protected override void XSerialize(XElement element)
    {
        // Writes the symbol attribute and parameter children before the curve and date are added.
        base.XSerialize(element);

        if (this.Curve != null)
        {
            element.Add(XSerialization<SymbolEntity>.SerializeToXElement(this.Curve, new XElement(CurveElementName)));
        }

        if (this.Date != null)
        {
            // Written with the invariant culture so XDeserialize can parse it regardless of the
            // machine's culture.
            element.AddAttribute(DateAttributeName, this.Date.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static ContinuationChartEntity XDeserialize(XElement element)
    {
        var symbol = element.GetAttributeAsString(SymbolAttributeName);
        if (symbol == null)
        {
            return null;
        }

        var curve = element.Element(CurveElementName);
        var dateText = element.GetAttributeAsString(DateAttributeName);

        CurveDate date = null;
        // The exact form is tried first; text that parses as neither leaves the date null, which
        // later renders as Latest.
        if (dateText != null && ExactCurveDate.TryParse(dateText, CultureInfo.InvariantCulture, out var exactDate))
        {
            date = exactDate;
        }
        else if (dateText != null && RelativeCurveDate.TryParse(dateText, CultureInfo.InvariantCulture, out var relativeDate))
        {
            date = relativeDate;
        }

        return new ContinuationChartEntity((SymbolEntity)(curve != null ? SingleSymbolEntity.XDeserialize(curve) : null), 
            date, symbol, [.. ParameterHelpers.Deserialize(element)]);
    }

    public static bool IsSupported(AggregationType aggregation)
    {
        return aggregation switch
        {
            AggregationType.Price => true,
            AggregationType.Volume => true,
            AggregationType.OpenInterest => true,
            AggregationType.Bar => true,
            AggregationType.Bar + 1 => true,
            _ => false
        };
    }

    private const string CurveElementName = "ContinuationCurve";

    private const string DateAttributeName = "ContinuationDate";
}
