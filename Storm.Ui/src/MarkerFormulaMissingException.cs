/*
 * Defines an exception for an Excel range that lacks a GvMarkerTable formula, naming the range by
 * its A1 address.
 */
using Microsoft.Office.Interop.Excel;
using Storm.Layout;
using Storm.Ui.Properties;
using System;
using System.Collections.Concurrent;
using System.Windows;

namespace Storm.Ui
{
    public class MarkerFormulaMissingException : Exception
    {
        public MarkerFormulaMissingException() : base()
        {
        }

        /// <summary>
        /// Type.Missing keeps Excel's default absolute row and column, and xlA1 forces A1 style
        /// whatever the workbook's reference setting.
        /// </summary>
        public MarkerFormulaMissingException(Range range) : base(
            range.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] +
            " does not contain a GvMarkerTable formula "
            )
        {
        }
    }
}
