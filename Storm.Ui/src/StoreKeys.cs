using Ellevo.Windows.Controls;

namespace Storm.Ui
{
    /// <summary>
    /// The add-in's stored settings of its insert windows, one key of its <see cref="PersistentStore"/> each.
    /// </summary>
    internal static class StoreKeys
    {
        private static readonly PersistentStore __store = PersistentStore.ForAssembly(typeof(StoreKeys).Assembly);

        public static readonly PersistentStore.Key OptionChain = __store["OptionChain"];
        public static readonly PersistentStore.Key Matrix = __store["Matrix"];
        public static readonly PersistentStore.Key Moneyness = __store["Moneyness"];
        public static readonly PersistentStore.Key SymbolProperties = __store["SymbolProperties"];
        public static readonly PersistentStore.Key TableFields = __store["TableFields"];
    }
}
