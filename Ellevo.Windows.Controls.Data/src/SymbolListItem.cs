/*
 * Base for list items, each naming its kind through ItemType.
 */
using QuadeRex;

namespace Ellevo.Windows.Controls.Data
{
    public abstract class SymbolListItem : OnDemandPropertyChangeListener
    {
        public abstract string ItemType { get; }
    }
}
