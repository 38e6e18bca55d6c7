using System;

namespace Ellevo.Connectivity.AvalancheClient.Dto
{
    /// <summary>
    /// A symbol's price on a date, to be uploaded.
    /// </summary>
    public class SymbolPrice
    {
        public string Symbol { get; set; }

        public DateTime Date { get; set; }

        public double Price { get; set; }
    }
}
