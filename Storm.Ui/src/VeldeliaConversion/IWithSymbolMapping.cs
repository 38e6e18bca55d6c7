namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// A converted reference (model or curve) that the server maps to a symbol.
    /// </summary>
    public interface IWithSymbolMapping
    {
        string Uri { get; }

        string Profile { get; }

        SymbolMapping SymbolMapping { get; set; }
    }
}
