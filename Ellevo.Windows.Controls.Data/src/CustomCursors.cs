/*
 * Exposes five cursors loaded from .cur resources packed into this assembly. Each falls back to a
 * stock WPF cursor when its resource cannot be read. Each cursor has its own private nested class
 * whose static constructor does the loading. A file is therefore read only when its property is
 * first accessed, and a failure for one cursor leaves the others unaffected.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Ellevo.Windows.Controls.Data
{
    public static class CustomCursors
    {
        /// <summary>
        /// When loading failed, Value is null and the stock hand cursor is returned instead; the
        /// fallback is re-evaluated on each read, but the resource is never read again.
        /// </summary>
        public static Cursor OpenHandCursor => OpenHandCursorClass.Value ?? Cursors.Hand;

        public static Cursor ClosedHandCursor => ClosedHandCursorClass.Value ?? Cursors.Hand;

        public static Cursor SelectArrowCursor => SelectArrowCursorClass.Value ?? Cursors.Arrow;

        public static Cursor PanScrollCursor => PanScrollCursorClass.Value ?? Cursors.ScrollAll;

        public static Cursor PanScrollClickedCursor => PanScrollClickedCursorClass.Value ?? Cursors.ScrollAll;

        /// <summary>
        /// A nested class is used so that its static constructor, and with it the resource read,
        /// runs only on the first access to OpenHandCursor.
        /// </summary>
        private class OpenHandCursorClass
        {
            public static readonly Cursor Value;

            static OpenHandCursorClass()
            {
                // Only IOException is caught, leaving Value null so the property falls back; any
                // other exception escapes the static constructor as a type initialization failure.
                try
                {
                    // The pack URI names a file inside this assembly; the stream is disposed once
                    // the Cursor constructor has read it.
                    using (var memoryStream = Application.GetResourceStream(new Uri("pack://application:,,,/Ellevo.Windows.Controls.Data;component/Cursors/grab_small.cur")).Stream)
                        Value = new Cursor(memoryStream);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Same lazy pattern for the closed hand, with the stock hand cursor as the fallback.
        /// </summary>
        private class ClosedHandCursorClass
        {
            public static readonly Cursor Value;

            static ClosedHandCursorClass()
            {
                try
                {
                    using (var memoryStream = Application.GetResourceStream(new Uri("pack://application:,,,/Ellevo.Windows.Controls.Data;component/Cursors/hold_small.cur")).Stream)
                        Value = new Cursor(memoryStream);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern for the selection arrow, with the standard arrow as the fallback.
        /// </summary>
        private class SelectArrowCursorClass
        {
            public static readonly Cursor Value;

            static SelectArrowCursorClass()
            {
                try
                {
                    using (var memoryStream = Application.GetResourceStream(new Uri("pack://application:,,,/Ellevo.Windows.Controls.Data;component/Cursors/select_arrow_small.cur")).Stream)
                        Value = new Cursor(memoryStream);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern for panning, with the four-way scroll cursor as the fallback.
        /// </summary>
        private class PanScrollCursorClass
        {
            public static readonly Cursor Value;

            static PanScrollCursorClass()
            {
                try
                {
                    using (var memoryStream = Application.GetResourceStream(new Uri("pack://application:,,,/Ellevo.Windows.Controls.Data;component/Cursors/scroll.cur")).Stream)
                        Value = new Cursor(memoryStream);
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Same pattern for the clicked panning state, sharing that fallback.
        /// </summary>
        private class PanScrollClickedCursorClass
        {
            public static readonly Cursor Value;

            static PanScrollClickedCursorClass()
            {
                try
                {
                    using (var memoryStream = Application.GetResourceStream(new Uri("pack://application:,,,/Ellevo.Windows.Controls.Data;component/Cursors/scroll_clicked.cur")).Stream)
                        Value = new Cursor(memoryStream);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
