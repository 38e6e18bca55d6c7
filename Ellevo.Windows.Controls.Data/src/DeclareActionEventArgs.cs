using System;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>Arguments of <see cref="DeclareActionEventHandler"/>.</summary>
    public class DeclareActionEventArgs : EventArgs
    {
    }
}
