using System.Windows;
using QuadeRex.Diagnostics;

namespace Ellevo.Windows.Controls
{
    /// <summary>Stores data about the feedback that should be displayed during
    /// a drag and drop operation.</summary>
    public class DragFeedbackData
    {
        /// <summary>Create a new instance of the <see cref="DragFeedbackData"/>.</summary>
        /// <param name="data">The data for the feedback.</param>
        /// <param name="template">The template to use to render the data.</param>
        /// <param name="useDefaultCursors">True if default cursors should be used.</param>
        /// <param name="offset">Optional offset, relative to how the feedback is calculated.</param>
        public DragFeedbackData(object data,
                                System.Windows.DataTemplate template,
                                bool useDefaultCursors = false,
                                Vector? offset = null)
        {
            ExceptionHelpers.ThrowIfNull(data, nameof(data));
            ExceptionHelpers.ThrowIfNull(template, nameof(template));
            Data              = data;
            Template          = template;
            UseDefaultCursors = useDefaultCursors;
            Offset            = offset;
        }

         /// <summary>
        /// The data to be displayed in the feedback element.
        /// </summary>
        public readonly object Data;

        /// <summary>The feedback element template.</summary>
        public readonly DataTemplate Template;

        /// <summary>True if default cursors should be used on mouse-down, false otherwise.</summary>
        public readonly bool UseDefaultCursors;

        /// <summary>Optional offset, relative to how the feedback position is calculated</summary>
        public readonly Vector? Offset;
    }
}
