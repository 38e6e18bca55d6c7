/*
 * Represents a symbol as the underlier of a futures or options chain, extending a single symbol
 * with a chain type and a trading session. Both extra fields take part in equality, hashing,
 * display text and XML, so two entities with the same symbol and parameters but a different
 * session compare unequal. XSerialize writes the symbol attribute, then the two enum attributes,
 * then parameter children. XDeserialize first rebuilds the plain single-symbol part and only then
 * reads the enums.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Text;

namespace Ellevo.Data;

[Serializable, XSerializable("ChainUnderlier")]
public sealed class ChainUnderlierEntity : SingleSymbolEntity
{
    /// <summary>
    /// Delegates with TradingSession.None, so an entity built this way shows no session suffix in
    /// its text.
    /// </summary>
    public ChainUnderlierEntity(string symbolName, ChainUnderlierType underlierType, params Parameter[] parameters) 
        : this(symbolName, underlierType, TradingSession.None, parameters) { }

    public ChainUnderlierEntity(string symbolName, ChainUnderlierType underlierType, TradingSession session, 
        params Parameter[] parameters) 
        : base(symbolName, parameters)
    {
        this._underlierType = underlierType;
        this._session = session;
    }

    public ChainUnderlierType UnderlierType => this._underlierType;

    public TradingSession TradeSession => this._session;

    /// <summary>
    /// Drops the chain type and session, keeping the expression and a copy of the parameter list.
    /// </summary>
    public SingleSymbolEntity AsSingleSymbol() => new(this.Expression, [.. this]);

    public override SymbolEntity Clone() => new ChainUnderlierEntity(this.Expression, this._underlierType, this._session, [.. this]);

    protected internal override ParametrizedSymbolEntity StripParameters() => new ChainUnderlierEntity(this.Expression, this._underlierType, this._session, []);

    public override int GetHashCode() => HashCodeUtils.Combine(base.GetHashCode(), (int)this._underlierType, (int)this._session);

    public override string ToString()
    {
        var stringBuilder = new StringBuilder(this.Expression);
        // The space is skipped for an empty expression so the text does not start with a blank.
        stringBuilder.AppendIf(stringBuilder.Length > 0, ' ');
        // Every type other than Root renders as an options chain; for example "ES" with Root and
        // Day gives "ES futures chain (day)" followed by any parameters.
        stringBuilder.Append(this.UnderlierType == ChainUnderlierType.Root ? "futures chain" : "options chain");
        if (this.TradeSession == TradingSession.Day)
        {
            stringBuilder.Append(" (day)");
        }
        else if (this.TradeSession == TradingSession.Night)
        {
            stringBuilder.Append(" (Globex)");
        }

        return this.AppendParameters(stringBuilder);
    }

    public override bool Equals(SymbolEntity other) => other is ChainUnderlierEntity entity && base.Equals(entity) && this._session == entity._session && this._underlierType == entity._underlierType;

    protected override void XSerialize(XElement element)
    {
        this.AddExpression(element);
        element.AddAttribute(UnderlierTypeAttributeName, this._underlierType);
        element.AddAttribute(TradingSessionAttributeName, this._session);
        this.AddParameters(element);
    }

    private static ChainUnderlierEntity XDeserialize(XElement element)
    {
        var baseEntity = SingleSymbolEntity.XDeserialize(element);
        if (baseEntity != null)
        {
            // A missing or unparsable session falls back to the enum's default value instead of
            // failing, while a missing chain type makes the whole result null.
            var session = element.GetAttributeAsEnum<TradingSession>(TradingSessionAttributeName, ignoreCase: true).GetValueOrDefault();
            var underlier = element.GetAttributeAsEnum<ChainUnderlierType>(UnderlierTypeAttributeName, ignoreCase: true);
            if (underlier != null)
            {
                return new(baseEntity.Expression, underlier.Value, session, [.. baseEntity]);
            }
        }

        return null;
    }

    private const string UnderlierTypeAttributeName = "UnderlierType";
    private const string TradingSessionAttributeName = "TradingSession";
    private readonly TradingSession _session;
    private readonly ChainUnderlierType _underlierType;
}
