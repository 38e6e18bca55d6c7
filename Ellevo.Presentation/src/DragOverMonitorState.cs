namespace Ellevo.Presentation
{
    public enum DragOverMonitorState
    {
        /// <summary>The dragged data has rested over the element for the hover delay.</summary>
        Hover,
        /// <summary>The name under which the tab bar reads <see cref="Hover"/>.</summary>
        Stationary = Hover
    }
}
