using Microsoft.Office.Interop.Excel;

namespace Storm.Ui
{
    /// <summary>
    /// Options for inserting cells in Excel.
    /// </summary>
    public class InsertOptions
    {
        /// <summary>
        /// Constructto initiate the class.
        /// </summary>
        /// <param name="insertShiftDirection"> Insert shift direction down or right. </param>
        /// <param name="insertFormatOrigin"> Format origin above or below. </param>
        public InsertOptions(XlInsertShiftDirection insertShiftDirection, XlInsertFormatOrigin insertFormatOrigin)
        {
            InsertShiftDirection = insertShiftDirection;
            InsertFormatOrigin = insertFormatOrigin;
        }

        /// <summary>
        /// Gets the insert shift direction.
        /// </summary>
        public XlInsertShiftDirection InsertShiftDirection { get; private set; }

        /// <summary>
        /// Gets the insert format origin.
        /// </summary>
        public XlInsertFormatOrigin InsertFormatOrigin { get; private set; }
    }
}
