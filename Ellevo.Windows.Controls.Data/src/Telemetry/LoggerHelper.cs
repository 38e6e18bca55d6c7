/*
 * Pulls the data context, the name and a readable content string out of the WPF element that
 * raised a logged event. ContentFromContext follows an element's content inward until it reaches
 * text, and passes types it doesn't handle to ExternalHelper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace Ellevo.Windows.Controls.Data.Telemetry
{
    public class LoggerHelper : ILoggerHelper
    {
        /// <summary>
        /// Consulted only as the last step of ContentFromContext; when null, any unhandled type
        /// yields null.
        /// </summary>
        public ILoggerHelper ExternalHelper { get; set; }

        public object DataContext(object context)
        {
            return (context as FrameworkContentElement)?.DataContext ??
                   (context as FrameworkElement)?.DataContext;
        }


        public string NameFromContext(object context)
        {
            return (context as FrameworkContentElement)?.Name ??
                   (context as FrameworkElement)?.Name;
        }

        /// <summary>
        /// Checks run in order, so DataGridCell is tested before the ContentControl branch it would
        /// otherwise match. A Button with content "OK" returns "OK". A Button holding a TextBlock
        /// recurses on the TextBlock, which no branch matches, so the result comes from
        /// ExternalHelper. Content that is not a DependencyObject is turned into text with
        /// ToString.
        /// </summary>
        public string ContentFromContext(object context)
        {
            if ((context as BindableQuoteProxy) != null)
                return (context as BindableQuoteProxy).DebuggerDisplay;

            if ((context as DataGridCell) != null)
                return ContentFromContext((context as DataGridCell).DataContext);

            if ((context as MenuItem) != null)
                return ContentFromContext((context as MenuItem).Header);

            if ((context as ContentControl) != null)
            {
                var content = (context as ContentControl).Content;
                return content is DependencyObject ? ContentFromContext(content) : content?.ToString();
            }

            if ((context as TextBox) != null)
            {
                return (context as TextBox).Text;
            }

            if ((context as Calendar) != null)
            {
                return (context as Calendar).DisplayDate.ToString();
            }

            if ((context as Hyperlink) != null)
            {
                return (context as Hyperlink).NavigateUri?.ToString(); ;
            }

            if ((context as Selector) != null)
            {
                return ContentFromContext((context as Selector).SelectedItem);
            }

            // Panels give null without consulting ExternalHelper.
            if (context is Panel)
                return null;

            if((context as string) != null)
                return (context as string);

            return ExternalHelper?.ContentFromContext(context) ?? null;
        }
    }
}
