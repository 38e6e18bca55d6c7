/*
 * Wraps a native print dialog and keeps the chosen printer name, print ticket, print queue and
 * page range between calls, resolving each lazily. These depend on each other: the queue is looked
 * up from the name, or the local default queue supplies both, and the ticket comes from the
 * queue's user or default ticket when none is held. ShowDialog and ShowDocumentProperties seed a
 * NativePrintDialog from these fields and copy its choices back, clearing the cached queue so it
 * is looked up again for the new printer. GetPaperSize turns the current queue and ticket into a
 * page size. The queue is also re-resolved when read from a thread other than the one that last
 * resolved it.
 */
using System;
using System.Drawing.Printing;
using System.Printing;
using System.Security;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents.Serialization;
using System.Windows.Interop;
using System.Windows.Xps.Serialization;

namespace Ellevo.Windows.Controls
{
    public class PrintDialog
    {
        /// <summary>
        /// Page width and height last computed by UpdateArea, already swapped for landscape when
        /// taken from the ticket.
        /// </summary>
        private double mPrintableHeight;
        private double mPrintableWidth;
        private bool mPaperSizeUpdated;
        private string mPrinterName;
        private PrintQueue mPrintQueue;
        private PrintTicket mPrintTicket;
        private PageRangeSelection mPageRangeSelection;
        /// <summary>
        /// Holds 0 for both bounds until PageRange is set or a dialog returns a range.
        /// </summary>
        private PageRange mPageRange;
        private PrintQueue DefaultPrintQueue()
        {
            // The default-printing permission is asserted only for this lookup and reverted in
            // finally, so the assertion ends even when the lookup fails. Returns null when the
            // print system throws PrintSystemException.
            new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();
            PrintQueue result = null;
            try
            {
                using (var server = new LocalPrintServer())
                {
                    result = server.DefaultPrintQueue;
                }
            }
            catch (PrintSystemException)
            {
                result = null;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
            return result;
        }

        private PrintTicket DefaultPrintTicket(PrintQueue printQueue)
        {
            // Never returns null: prefers the queue's user ticket, then its default ticket, and
            // falls back to a new empty PrintTicket when the queue is null, both tickets are null
            // or the print system throws.
            new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();
            PrintTicket result = null;
            try
            {
                if (printQueue != null)
                {
                    result = printQueue.UserPrintTicket;
                    if (result == null)
                    {
                        result = printQueue.DefaultPrintTicket;
                    }
                }
            }
            catch (PrintSystemException)
            {
                result = null;
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
            if (result == null)
            {
                result = new PrintTicket();
            }
            return result;
        }

        private void UpdateArea()
        {
            var printQueue = PrintQueue;
            var printTicket = EnsurePrintTicket(printQueue);
            if (printTicket == null)
            {
                throw new NullReferenceException("Invalid PrintTicket.");
            }
            
            // Prefers the oriented page media size the queue reports for the current ticket; it
            // already reflects orientation, so the method returns without swapping.
            PrintCapabilities printCapabilities = (printQueue != null) ? printQueue.GetPrintCapabilities(printTicket) : null;
            if (printCapabilities != null)
            {
                if (printCapabilities.OrientedPageMediaWidth.HasValue && printCapabilities.OrientedPageMediaHeight.HasValue)
                {
                    mPrintableWidth = printCapabilities.OrientedPageMediaWidth.Value;
                    mPrintableHeight = printCapabilities.OrientedPageMediaHeight.Value;
                    return;
                }
            }
            // Otherwise starts from 816 by 1056, replaces that with the ticket's media size when
            // both dimensions are present, then swaps for landscape orientations: for example 816
            // by 1056 in Landscape becomes 1056 by 816.
            mPrintableWidth = 816.0;
            mPrintableHeight = 1056.0;
            if (printTicket.PageMediaSize != null && printTicket.PageMediaSize.Width.HasValue && printTicket.PageMediaSize.Height.HasValue)
            {
                mPrintableWidth = printTicket.PageMediaSize.Width.Value;
                mPrintableHeight = printTicket.PageMediaSize.Height.Value;
            }
            if (printTicket.PageOrientation.HasValue && (printTicket.PageOrientation.Value == PageOrientation.Landscape || printTicket.PageOrientation.Value == PageOrientation.ReverseLandscape))
            {
                double num = mPrintableWidth;
                mPrintableWidth = mPrintableHeight;
                mPrintableHeight = num;
            }
        }

        /// <summary>
        /// Thread that last resolved the print queue, initially the constructing thread; PrintQueue
        /// re-resolves the queue when read from any other thread.
        /// </summary>
        private int _threadId = Thread.CurrentThread.ManagedThreadId;

        public PrintDialog(string printerName, PrintTicket ticket)
        {
            // Setting PrinterName first lets the given ticket replace the one the setter derives
            // from that printer's defaults; a null ticket is rebuilt on the next read.
            PrinterName = printerName;
            PrintTicket = ticket;
        }

        public PrintDialog()
        {
        }
        
        public Size GetPaperSize()
        {
            // While mPaperSizeUpdated is false, UpdateArea recomputes the size, resolving the
            // print queue and ticket along the way.
            if (!mPaperSizeUpdated)
            {
                UpdateArea();
            }
            return new Size(mPrintableWidth, mPrintableHeight);
        }

        public bool ShowDialog(Window window)
        {
            // The window's native handle becomes the owner of the native dialog.
            var interopHelper = new WindowInteropHelper(window);
            return this.ShowDialog(interopHelper.Handle);
        }

        public bool ShowDialog(IntPtr handle)
        {
            // Pages are limited to 1 through 200 and the stored range is clamped into that span: a
            // stored 5 to 300 is passed as 5 to 200.
            var nativePrintDialog = new NativePrintDialog
                                        {
                                            PrintTicket = mPrintTicket,
                                            PrinterName = mPrinterName,
                                            MinPage = 1,
                                            MaxPage = 200,
                                            PageRangeEnabled = false,
                                            PageRange = new PageRange(Math.Max(1, mPageRange.PageFrom), Math.Min(200, mPageRange.PageTo)),
                                            PageRangeSelection = mPageRangeSelection
                                        };
            var Dialog =
                nativePrintDialog.ShowDialog(handle);
            // A result of 1 or 2 copies the printer, ticket and range back, and the queue is
            // cleared so the next PrintQueue read looks it up for the possibly changed printer
            // name. Only 1 makes the method return true.
            if (Dialog == 1 || Dialog == 2)
            {
                mPrinterName = nativePrintDialog.PrinterName;
                mPrintTicket = nativePrintDialog.PrintTicket;

                mPrintQueue = null;
                mPageRange = nativePrintDialog.PageRange;
                mPageRangeSelection = nativePrintDialog.PageRangeSelection;
            }
            return (Dialog == 1);
        }

        public bool ShowDocumentProperties(Window window)
        {
            var interopHelper = new WindowInteropHelper(window);
            return this.ShowDocumentProperties(interopHelper.Handle);
        }

        /// <summary>
        /// Same seeding and copy-back as ShowDialog, but opens the native document properties view
        /// instead of the print dialog.
        /// </summary>
        public bool ShowDocumentProperties(IntPtr handle)
        {
            var nativePrintDialog = new NativePrintDialog
                                        {
                                            PrintTicket = mPrintTicket,
                                            PrinterName = mPrinterName,
                                            MinPage = 1,
                                            MaxPage = 200,
                                            PageRangeEnabled = false,
                                            PageRange = new PageRange(Math.Max(1, mPageRange.PageFrom), Math.Min(200, mPageRange.PageTo)),
                                            PageRangeSelection = mPageRangeSelection
                                        };
            var Dialog =
                nativePrintDialog.ShowDocumentProperties(handle);
            if (Dialog == 1 || Dialog == 2)
            {
                mPrinterName = nativePrintDialog.PrinterName;
                mPrintTicket = nativePrintDialog.PrintTicket;

                mPrintQueue = null;
                mPageRange = nativePrintDialog.PageRange;
                mPageRangeSelection = nativePrintDialog.PageRangeSelection;
            }
            return (Dialog == 1);
        }

        private PrintQueue FindPrintQueue(string printerName)
        {
            // Enumerates local and connected queues on the local print server, loading only the
            // name and attribute properties. Returns the first queue whose FullName matches
            // printerName ignoring case, flagged InPartialTrust, or null when none matches.
            var qt = new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
            var filter = new[]
                                      {
                                          PrintQueueIndexedProperty.Name,
                                          PrintQueueIndexedProperty.QueueAttributes,
                                      };
            new PrintingPermission(PrintingPermissionLevel.DefaultPrinting).Assert();
            try
            {
                using (var localPrintServer = new LocalPrintServer())
                {
                    PrintQueueCollection printQueues = localPrintServer.GetPrintQueues(filter, qt);
                    foreach (PrintQueue pq in printQueues)
                    {
                        if (printerName.Equals(pq.FullName, StringComparison.OrdinalIgnoreCase))
                        {
                            pq.InPartialTrust = true;
                            return pq;
                        }
                    }
                    return null;
                }
            }
            finally
            {
                CodeAccessPermission.RevertAssert();
            }
        }
        
        /// <summary>
        /// True on the thread recorded in _threadId, which PrintQueue and the PrinterName setter
        /// update whenever they resolve a queue.
        /// </summary>
        public bool IsProperSource()
        {
            return (Thread.CurrentThread.ManagedThreadId == _threadId);
        }

        /// <summary>
        /// Builds a ticket from the given queue only when none is held, so a ticket set explicitly
        /// or returned by a dialog is kept.
        /// </summary>
        private PrintTicket EnsurePrintTicket(PrintQueue printQueue)
        {
            if (mPrintTicket == null)
            {
                mPrintTicket = DefaultPrintTicket(printQueue);
            }
            return mPrintTicket;
        }
        
        public PageRange PageRange
        {
            get
            {
                return mPageRange;
            }
            set
            {
                // Rejects ranges with a zero or negative bound.
                if (value.PageTo <= 0 || value.PageFrom <= 0)
                {
                    throw new ArgumentException("PageRange is not valid.", "PageRange");
                }
                mPageRange = value;
                // Reversed bounds are stored in ascending order: 7 to 3 is stored as 3 to 7.
                if (mPageRange.PageFrom > mPageRange.PageTo)
                {
                    int i = mPageRange.PageFrom;
                    mPageRange.PageFrom = mPageRange.PageTo;
                    mPageRange.PageTo = i;
                }
            }
        }

        public PageRangeSelection PageRangeSelection
        {
            get
            {
                return mPageRangeSelection;
            }
            set
            {
                mPageRangeSelection = value;
            }
        }

        public string PrinterName
        {
            get
            {
                // Falls back to the full name of the local default queue when no name is set;
                // stays null if there is no default queue.
                if (mPrinterName == null)
                {
                    var printQueue = DefaultPrintQueue();
                    if (printQueue != null)
                    {
                        mPrinterName = printQueue.FullName;
                    }
                }
                return mPrinterName;
            }
            set
            {
                // Looks up the named queue and starts from that queue's own user or default
                // ticket, but carries collation, copy count and orientation over from the previous
                // ticket so these choices survive a printer change. The thread is recorded because
                // the queue was just resolved here.
                mPrinterName = value;
                var printQueue = FindPrintQueue(mPrinterName);
                var printTicket = DefaultPrintTicket(printQueue);
                if (mPrintTicket != null)
                {
                    printTicket.Collation = mPrintTicket.Collation;
                    printTicket.CopyCount = mPrintTicket.CopyCount;
                    printTicket.PageOrientation = mPrintTicket.PageOrientation;
                }
                mPrintTicket = printTicket;
                mPrintQueue = printQueue;
                _threadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

        private PrintQueue PrintQueue
        {
            get
            {
                // Resolves the queue when none is cached or the caller is on another thread than
                // the one that resolved it: by name when a name is set, otherwise from the local
                // default queue, which also fills in the printer name.
                if (mPrintQueue == null || !IsProperSource())
                {
                    if (mPrinterName != null)
                    {
                        mPrintQueue = FindPrintQueue(PrinterName);
                    }
                    else
                    {
                        mPrintQueue = DefaultPrintQueue();
                        if (mPrintQueue != null)
                        {
                            mPrinterName = mPrintQueue.FullName;
                        }
                    }
                    _threadId = Thread.CurrentThread.ManagedThreadId;
                }
                return mPrintQueue;
            }
        }

        public PrintTicket PrintTicket
        {
            get
            {
                // Reading may resolve the print queue and build a default ticket from it; setting
                // null makes the next read rebuild one.
                return EnsurePrintTicket(PrintQueue);
            }
            set
            {
                mPrintTicket = value;
            }
        }

        /// <summary>
        /// Holds one ticket and supplies it to document-writer and XPS serializer ticket requests,
        /// only at the fixed document sequence level; requests at other levels keep their current
        /// ticket.
        /// </summary>
        private class TicketEventHandler
        {
            private PrintTicket mPrintTicket;
            public TicketEventHandler(PrintTicket printTicket)
            {
                mPrintTicket = printTicket;
            }

            public void SetPrintTicket(object sender, WritingPrintTicketRequiredEventArgs args)
            {
                if (args.CurrentPrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                {
                    args.CurrentPrintTicket = mPrintTicket;
                }
            }

            public void SetXpsPrintTicket(object sender, XpsSerializationPrintTicketRequiredEventArgs args)
            {
                if (args.PrintTicketLevel == PrintTicketLevel.FixedDocumentSequencePrintTicket)
                {
                    args.PrintTicket = mPrintTicket;
                }
            }
        }
    }

}
