/*
 * Carries what a send-transaction request needs through a WPF routed event: the worker that
 * performs the send, an optional panel type and an optional cancel-button delay in milliseconds.
 * All values are fixed at construction and exposed read-only.
 * SendTransactionWindow.HandleSendTransactionRequest reads them, passing PanelType on as the
 * dialog state and using CancelTimeout only when the caller gives no timeout of its own.
 */
using Ellevo.Presentation.Telemetry;
using System;
using System.Windows;

namespace Ellevo.Windows.Controls
{
   public class SendTransactionRequestEventArgs : RoutedEventArgs
   {
      public SendTransactionRequestEventArgs(RoutedEvent routedEvent,
                                             object source,
                                             SendServiceWorker worker,
                                             string panelType = null,
                                             int? cancelTimeout = null)
         : base(routedEvent, source)
      {
         // The worker is required, and a null worker throws before any field is set, so
         // ServiceWorker is never null on a constructed instance.
         if (worker == null)
            throw new ArgumentNullException(nameof(worker));

         _worker = worker;
         _panelType = panelType;
         _cancelTimeout = cancelTimeout;
      }

      /// <summary>
      /// Binds the args to SendTransactionWindow.SendTransactionRequestEvent, so code raising a
      /// request supplies only the source and the payload.
      /// </summary>
      public SendTransactionRequestEventArgs(object source,
                                             SendServiceWorker worker,
                                             string panelType = null,
                                             int? cancelTimeout = null)
         : this(SendTransactionWindow.SendTransactionRequestEvent, source, worker, panelType, cancelTimeout)
      {
      }

      private SendTransactionRequestEventArgs(SendServiceWorker worker,
                                              string panelType = null,
                                              int? cancelTimeout = null)
         : base(SendTransactionWindow.SendTransactionRequestEvent)
      {
         if (worker == null)
            throw new ArgumentNullException(nameof(worker));

         _worker = worker;
         _panelType = panelType;
         _cancelTimeout = cancelTimeout;
      }
     


      [Telemetric(false)] 
      public SendServiceWorker ServiceWorker => _worker;

      public string PanelType => _panelType;

      /// <summary>
      /// Null lets the handler choose the delay: with no explicit timeout and a null value here,
      /// SendTransactionWindow falls back to its 5000 ms default.
      /// </summary>
      public int? CancelTimeout => _cancelTimeout;

      private readonly string _panelType;
      private readonly int? _cancelTimeout;
      private readonly SendServiceWorker _worker;
   }
}
