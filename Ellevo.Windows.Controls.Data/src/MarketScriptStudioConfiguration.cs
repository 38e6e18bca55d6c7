using System.Collections.Generic;
using System.Windows;
using Ellevo.Data;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>Window bounds, state and open formula tabs of <see cref="MarketScriptStudio"/>, kept between openings.</summary>
    public sealed class MarketScriptStudioConfiguration
    {
        public MarketScriptStudioConfiguration(Rect rect, IList<SymbolEntity> formulaTabs, WindowState state)
        {
            Rect = rect;
            FormulaTabs = formulaTabs;
            State = state;
        }

        public Rect Rect { get; }

        public IList<SymbolEntity> FormulaTabs { get; }

        public WindowState State { get; }
    }
}
