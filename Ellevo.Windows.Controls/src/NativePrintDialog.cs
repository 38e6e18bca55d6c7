using System;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace Ellevo.Windows.Controls
{
    /// <summary>
    /// The Windows print dialog (PrintDlgEx, comdlg32.dll) and printer properties dialog
    /// (DocumentProperties, winspool.drv) for an owner given by its window handle; the printer
    /// settings go in and out as a <see cref="PrintTicket"/>.
    /// </summary>
    internal sealed class NativePrintDialog
    {
        private const uint PD_SELECTION = 0x00000001;
        private const uint PD_PAGENUMS = 0x00000002;
        private const uint PD_NOSELECTION = 0x00000004;
        private const uint PD_NOPAGENUMS = 0x00000008;
        private const uint PD_USEDEVMODECOPIESANDCOLLATE = 0x00040000;
        private const uint PD_CURRENTPAGE = 0x00400000;
        private const uint PD_NOCURRENTPAGE = 0x00800000;
        private const uint START_PAGE_GENERAL = 0xFFFFFFFF;
        private const int PD_RESULT_CANCEL = 0;
        private const int PD_RESULT_PRINT = 1;
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_PROMPT = 4;
        private const int DM_IN_BUFFER = 8;
        private const int IDOK = 1;
        private const uint GHND = 0x0042;

        public PrintTicket PrintTicket { get; set; }

        public string PrinterName { get; set; }

        public uint MinPage { get; set; }

        public uint MaxPage { get; set; }

        public bool PageRangeEnabled { get; set; }

        public PageRange PageRange { get; set; }

        public PageRangeSelection PageRangeSelection { get; set; }

        /// <returns>0 cancelled, 1 print, 2 apply (the settings were taken without printing).</returns>
        public int ShowDialog(IntPtr owner)
        {
            var pageRange = new PRINTPAGERANGE { nFromPage = (uint)PageRange.PageFrom, nToPage = (uint)PageRange.PageTo };
            var dialog = new PRINTDLGEX
            {
                lStructSize = Marshal.SizeOf(typeof(PRINTDLGEX)),
                hwndOwner = owner,
                Flags = PD_USEDEVMODECOPIESANDCOLLATE | PD_NOSELECTION | PD_NOCURRENTPAGE,
                nMinPage = MinPage,
                nMaxPage = MaxPage,
                nCopies = 1,
                nStartPage = START_PAGE_GENERAL,
                nMaxPageRanges = 1,
                nPageRanges = 1,
            };
            if (!PageRangeEnabled)
                dialog.Flags |= PD_NOPAGENUMS;
            else if (PageRangeSelection == PageRangeSelection.UserPages)
                dialog.Flags |= PD_PAGENUMS;

            dialog.lpPageRanges = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PRINTPAGERANGE)));
            try
            {
                Marshal.StructureToPtr(pageRange, dialog.lpPageRanges, false);
                if (PrinterName != null && PrintTicket != null)
                    dialog.hDevMode = ToGlobal(new PrintTicketConverter(PrinterName, PrintTicketConverter.MaxPrintSchemaVersion)
                        .ConvertPrintTicketToDevMode(PrintTicket, BaseDevModeType.UserDefault));

                int hr = PrintDlgEx(ref dialog);
                if (hr != 0 || dialog.dwResultAction == PD_RESULT_CANCEL)
                    return PD_RESULT_CANCEL;

                PrinterName = ReadDeviceName(dialog.hDevNames);
                if (dialog.hDevMode != IntPtr.Zero && PrinterName != null)
                    PrintTicket = new PrintTicketConverter(PrinterName, PrintTicketConverter.MaxPrintSchemaVersion)
                        .ConvertDevModeToPrintTicket(FromGlobal(dialog.hDevMode));

                if ((dialog.Flags & PD_PAGENUMS) != 0)
                {
                    pageRange = (PRINTPAGERANGE)Marshal.PtrToStructure(dialog.lpPageRanges, typeof(PRINTPAGERANGE));
                    PageRange = new PageRange((int)pageRange.nFromPage, (int)pageRange.nToPage);
                    PageRangeSelection = PageRangeSelection.UserPages;
                }
                else if ((dialog.Flags & PD_SELECTION) != 0)
                    PageRangeSelection = PageRangeSelection.SelectedPages;
                else if ((dialog.Flags & PD_CURRENTPAGE) != 0)
                    PageRangeSelection = PageRangeSelection.CurrentPage;
                else
                    PageRangeSelection = PageRangeSelection.AllPages;

                return (int)dialog.dwResultAction;
            }
            finally
            {
                Marshal.FreeHGlobal(dialog.lpPageRanges);
                if (dialog.hDevMode != IntPtr.Zero) GlobalFree(dialog.hDevMode);
                if (dialog.hDevNames != IntPtr.Zero) GlobalFree(dialog.hDevNames);
            }
        }

        /// <returns>0 cancelled, 1 the printer settings were changed.</returns>
        public int ShowDocumentProperties(IntPtr owner)
        {
            if (PrinterName == null || !OpenPrinter(PrinterName, out IntPtr printer, IntPtr.Zero))
                return PD_RESULT_CANCEL;
            try
            {
                var converter = new PrintTicketConverter(PrinterName, PrintTicketConverter.MaxPrintSchemaVersion);
                byte[] devModeIn = PrintTicket != null
                    ? converter.ConvertPrintTicketToDevMode(PrintTicket, BaseDevModeType.UserDefault)
                    : null;
                int size = DocumentProperties(owner, printer, PrinterName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0)
                    return PD_RESULT_CANCEL;

                IntPtr input = devModeIn != null ? Marshal.AllocHGlobal(devModeIn.Length) : IntPtr.Zero;
                IntPtr output = Marshal.AllocHGlobal(size);
                try
                {
                    if (devModeIn != null)
                        Marshal.Copy(devModeIn, 0, input, devModeIn.Length);
                    int mode = DM_OUT_BUFFER | DM_IN_PROMPT | (devModeIn != null ? DM_IN_BUFFER : 0);
                    if (DocumentProperties(owner, printer, PrinterName, output, input, mode) != IDOK)
                        return PD_RESULT_CANCEL;

                    var devModeOut = new byte[size];
                    Marshal.Copy(output, devModeOut, 0, size);
                    PrintTicket = converter.ConvertDevModeToPrintTicket(devModeOut);
                    return PD_RESULT_PRINT;
                }
                finally
                {
                    if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
                    Marshal.FreeHGlobal(output);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        private static IntPtr ToGlobal(byte[] data)
        {
            IntPtr handle = GlobalAlloc(GHND, (UIntPtr)data.Length);
            Marshal.Copy(data, 0, GlobalLock(handle), data.Length);
            GlobalUnlock(handle);
            return handle;
        }

        private static byte[] FromGlobal(IntPtr handle)
        {
            var data = new byte[(int)GlobalSize(handle)];
            Marshal.Copy(GlobalLock(handle), data, 0, data.Length);
            GlobalUnlock(handle);
            return data;
        }

        /// <summary>The device name of a DEVNAMES block: its offset, in characters, is the second WORD.</summary>
        private static string ReadDeviceName(IntPtr hDevNames)
        {
            if (hDevNames == IntPtr.Zero)
                return null;
            IntPtr devNames = GlobalLock(hDevNames);
            try
            {
                int deviceOffset = Marshal.ReadInt16(devNames, 2);
                return Marshal.PtrToStringUni(devNames + deviceOffset * 2);
            }
            finally
            {
                GlobalUnlock(hDevNames);
            }
        }

        #region P/Invoke

        /// <summary>PRINTDLGEX: every field is pointer or DWORD sized, so one layout fits 32 and 64 bits.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTDLGEX
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hDevMode;
            public IntPtr hDevNames;
            public IntPtr hDC;
            public uint Flags;
            public uint Flags2;
            public uint ExclusionFlags;
            public uint nPageRanges;
            public uint nMaxPageRanges;
            public IntPtr lpPageRanges;
            public uint nMinPage;
            public uint nMaxPage;
            public uint nCopies;
            public IntPtr hInstance;
            public IntPtr lpPrintTemplateName;
            public IntPtr lpCallback;
            public uint nPropertyPages;
            public IntPtr lphPropertyPages;
            public uint nStartPage;
            public uint dwResultAction;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTPAGERANGE
        {
            public uint nFromPage;
            public uint nToPage;
        }

        [DllImport("comdlg32.dll", EntryPoint = "PrintDlgExW")]
        private static extern int PrintDlgEx(ref PRINTDLGEX pdex);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv")]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode)]
        private static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName,
            IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        #endregion
    }
}
