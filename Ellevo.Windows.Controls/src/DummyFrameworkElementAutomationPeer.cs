using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// An automation peer that gives its owner a fixed name and hides the elements under it,
    /// so that automation clients do not walk the whole visual tree of a window.
    /// </summary>
    public class DummyFrameworkElementAutomationPeer : FrameworkElementAutomationPeer
    {
        private readonly string _name;

        public DummyFrameworkElementAutomationPeer(FrameworkElement owner, string name)
            : base(owner)
        {
            _name = name;
        }

        protected override string GetNameCore() => _name;

        protected override List<AutomationPeer> GetChildrenCore() => null;
    }
}
