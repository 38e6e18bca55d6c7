using System;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>A link clicked in a <see cref="MarkdownTextBox"/>.</summary>
    public class LinkClickedEventArgs : EventArgs
    {
        public LinkClickedEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
