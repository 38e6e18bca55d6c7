using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Ellevo.Windows.Controls.Data
{
    /// <summary>
    /// Read-only text of the <see cref="ServerBroadcastMessage"/> in the data context, one paragraph a line;
    /// markdown links, [text](url), become hyperlinks that raise <see cref="LinkClicked"/>.
    /// </summary>
    public class MarkdownTextBox : RichTextBox
    {
        private static readonly Regex __link = new Regex(@"\[([^\]]*)\]\(([^)\s]*)\)");

        public MarkdownTextBox()
        {
            IsReadOnly = true;
            IsDocumentEnabled = true;
            DataContextChanged += (s, e) => Render((e.NewValue as ServerBroadcastMessage)?.Message);
        }

        public event EventHandler<LinkClickedEventArgs> LinkClicked;

        private void Render(string markdown)
        {
            var document = new FlowDocument();
            foreach (var line in (markdown ?? string.Empty).Split('\n'))
            {
                var paragraph = new Paragraph();
                int start = 0;
                foreach (Match match in __link.Matches(line))
                {
                    paragraph.Inlines.Add(new Run(line.Substring(start, match.Index - start)));
                    var url = match.Groups[2].Value;
                    var link = new Hyperlink(new Run(match.Groups[1].Value));
                    link.Click += (s, e) => LinkClicked?.Invoke(this, new LinkClickedEventArgs(url));
                    paragraph.Inlines.Add(link);
                    start = match.Index + match.Length;
                }
                paragraph.Inlines.Add(new Run(line.Substring(start).TrimEnd('\r')));
                document.Blocks.Add(paragraph);
            }
            Document = document;
        }
    }
}
