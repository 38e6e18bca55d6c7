namespace Storm.Ui.VeldeliaConversion
{
    /// <summary>
    /// Represents a mapping issue within a worksheet when converting from Veldelia to Hc uris. 
    /// </summary>
    public record MissingMapping(CellPointer Cell, string UriModel);
}
