namespace Storm.Ui
{
    /// <summary>
    /// Where a selected symbol is edited: one symbol of a history or quote table, or the shared settings of several.
    /// </summary>
    public enum SymbolSelectionContext
    {
        History,
        Quote,
        Shared,
        HistoryShared,
        QuoteShared
    }
}
