/*
 * Queues outgoing requests and routes incoming responses for one server connection. Send and
 * SendUnadvise register a per-stream callback in _listeners and append a numbered message to
 * _outbox. A background thread started by the constructor drains the outbox in batches of up to
 * 100 and writes each uncancelled message to the underlying connection; when a 20-second wait ends
 * with nothing queued, it sends a heartbeat instead. Dispatch is called for each received message,
 * looks up the stream's listener and posts the callback to that listener's SynchronizationContext.
 * Two separate locks guard the listener table and the outbox, and Dispose stops the send thread
 * and disposes the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Strings;

namespace Ellevo.Connectivity.IpcClient
{
    public sealed class AsyncServerConnectionInstance : IDisposable
    {
        internal AsyncServerConnectionInstance(ISingleServerConnection connection, ConnectionDetails connectionDetails)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            ConnectionDetails = connectionDetails ?? throw new ArgumentNullException(nameof(connectionDetails));

            // The thread starts before the constructor returns, so the outbox can be drained as
            // soon as Send is called. Because it is a background thread, it does not keep the
            // process alive.
            var sendThread = new Thread(SendThreadWorker)
            {
                IsBackground = true,
                Name = "AsyncServerConnectionInstance_SendThread"
            };

            sendThread.Start();
        }

        public ConnectionDetails ConnectionDetails { get; }
        public bool PasswordExpired => _connection.PasswordExpired;

        internal string Host => _connection.Host;
        internal int Port => _connection.Port;

        internal void Dispatch(in ResponseMessage msg)
        {
            TraceReceivedMessage(in msg);
            PerformanceCounterActions.IncrementReceivedMessages();

            DispatchMessage(in msg);
        }

        private void DispatchMessage(in ResponseMessage msg)
        {
            // Runs on the listener's context and performs the single ordinary delivery of the
            // message.
            static void DispatchInContext(ListenerInfo listenerInfo, ResponseMessage message)
            {
                if (TraceSwitches.Traffic.TraceVerbose)
                {
                    Trace.TraceInformation($"{DateTime.Now:HH:mm:ss.ff} Dispatching message ID={message.StreamId}");
                }

                PerformanceCounterActions.IncrementDispatchedMessages();

                listenerInfo.Processor(in message);
            }

            // Diagnostic helper that delivers the same message multiply − 1 more times. With a
            // factor of 3 the loop runs for i = 1 and 2, so together with DispatchInContext the
            // callback sees the message three times.
            static void MultiplyMessage(ListenerInfo listenerInfo, ResponseMessage message, int multiply)
            {
                for (var i = 1; i < multiply; ++i)
                {
                    PerformanceCounterActions.IncrementDispatchedMessages();

                    listenerInfo.Processor(in message);
                }
            }

            // A message is dropped here when its stream has no listener, or when SendUnadvise or
            // an earlier termination code removed the listener.
            if (TryGetListenerForMessage(in msg, out var listenerInfo))
            {
                SynchronizationHelpers.SafePost<ListenerInfo, ResponseMessage>(listenerInfo.Context, DispatchInContext, listenerInfo, msg);

                // The first message on a stream is never multiplied; later ones get extra copies
                // only when the diagnostic factor is set above 1.
                if (!listenerInfo.IsFirstMessage && DiagnosticSwitches.MultiplyMessagesFactor is int multiply && multiply > 1)
                {
                    SynchronizationHelpers.SafePost<ListenerInfo, ResponseMessage, int>(listenerInfo.Context, MultiplyMessage, listenerInfo, msg, multiply);
                }

                listenerInfo.IsFirstMessage = false;
            }
        }

        /// <summary>
        /// Registers the callback for streamId, queues the request and returns its message number,
        /// which SendUnadvise can later use to cancel the request while it is still queued.
        /// Validation throws before anything is registered or counted.
        /// </summary>
        public int Send(int streamId, string serviceName, string requestName, string fields, string conditions,
            ResponseMessageCallback responseMessageCallback, SynchronizationContext? context = null)
        {
            ValidateRequestParameters(serviceName, requestName, fields, conditions);

            PerformanceCounterActions.IncrementOutboxMessages();

            // The listener is registered before the message is queued, so the send thread cannot
            // put the request on the wire before a callback exists for its responses.
            AddListener(streamId, requestName, responseMessageCallback, context);

            lock (_outboxLock)
            {
                return AddToOutboxNonLocked(streamId, serviceName, requestName, fields, conditions);
            }
        }

        /// <summary>
        /// Same as the overload above, except that dataBlock travels with the request to the
        /// connection.
        /// </summary>
        public int Send(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock,
            ResponseMessageCallback responseMessageCallback, SynchronizationContext? context = null)
        {
            ValidateRequestParameters(serviceName, requestName, fields, conditions);

            PerformanceCounterActions.IncrementOutboxMessages();

            AddListener(streamId, requestName, responseMessageCallback, context);

            lock (_outboxLock)
            {
                return AddToOutboxNonLocked(streamId, serviceName, requestName, fields, conditions, dataBlock);
            }
        }

        /// <summary>
        /// Stops delivery for streamId. It then either cancels the queued request numbered
        /// messageIdBeingCancelled and returns null, or queues an unadvise request and returns that
        /// request's number. If the send thread has already taken the message out of the outbox,
        /// the search misses and the unadvise request is queued instead.
        /// </summary>
        public int? SendUnadvise(int streamId, string serviceName, string requestName, string fields, string conditions, int? messageIdBeingCancelled = default)
        {
            lock (_listenersLock)
            {
                _listeners.Remove(streamId); // выключаем обработку сообщений по этому подписному списку немедленно
            }

            lock (_outboxLock)
            {
                if (messageIdBeingCancelled != null)
                {
                    // Binary search works here because message numbers are handed out in
                    // increasing order under _outboxLock, so the outbox stays sorted by
                    // MessageNumber.
                    var i = _outbox.BinarySearch(queuedMessage => queuedMessage.MessageNumber.CompareTo(messageIdBeingCancelled.Value));

                    if (i >= 0)
                    {
                        // The message stays in the queue and the send thread skips it when it is
                        // dequeued. The decrement balances the increment made when the message was
                        // queued.
                        _outbox[i].IsCancelled = true;
                        PerformanceCounterActions.DecrementOutboxMessages();

                        return null;
                    }
                }

                // The arguments are validated only on this path, so a successful cancellation
                // never checks them.
                ValidateRequestParameters(serviceName, requestName, fields, conditions);

                PerformanceCounterActions.IncrementOutboxMessages();

                return AddToOutboxNonLocked(streamId, serviceName, requestName, fields, conditions);
            }
        }

        /// <summary>
        /// Replaces any existing listener for the same streamId. Without an explicit context, it
        /// captures the caller's current SynchronizationContext, which may be null.
        /// </summary>
        private void AddListener(int streamId, string requestName, ResponseMessageCallback responseMessageCallback, SynchronizationContext? context)
        {
            lock (_listenersLock)
            {
                // A request name that starts with ADVISE_, in any letter case, marks the listener
                // as an advise subscription.
                var isAdvise = requestName.StartsWith("ADVISE_", StringComparison.OrdinalIgnoreCase);

                var listener = new ListenerInfo(responseMessageCallback, context ?? SynchronizationContext.Current, isAdvise);
                _listeners[streamId] = listener;
            }
        }

        /// <summary>
        /// The caller must hold _outboxLock, because the counter increment and the enqueue have no
        /// other synchronization and Monitor.Pulse throws when the lock is not held. The pulse
        /// wakes the send thread if it is waiting on an empty outbox.
        /// </summary>
        private int AddToOutboxNonLocked(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte>? dataBlock = null)
        {
            var n = _nextMessageNumber++;

            _outbox.Enque(new QueuedOutMessage(streamId, serviceName, requestName, fields, conditions, dataBlock ?? default, n));

            Monitor.Pulse(_outboxLock);

            return n;
        }

        /// <summary>
        /// The checks run in this order. Service and request names must be non-null and 1 to 255
        /// characters long. Fields and conditions must be non-null and at most 32767 characters.
        /// The total header, 8 plus all four lengths, must also stay within 32767. For example,
        /// service 10, request 20, fields 30000 and conditions 3000 each pass their own check, but
        /// they total 33038 and are rejected.
        /// </summary>
        private static void ValidateRequestParameters(string serviceName, string requestName, string fields, string conditions)
        {
            if ((serviceName ?? throw new ArgumentNullException(nameof(serviceName))).Length <= 0)
            {
                throw new ArgumentException("Service name cannot be empty.", nameof(serviceName));
            }

            if (serviceName.Length > 255)
            {
                throw new ArgumentException("Service name can only be up to 255 characters in length.");
            }

            if ((requestName ?? throw new ArgumentNullException(nameof(requestName))).Length <= 0)
            {
                throw new ArgumentException("Request name cannot be empty.", nameof(requestName));
            }

            if (requestName.Length > 255)
            {
                throw new ArgumentException("Request name can only be up to 255 characters in length.");
            }

            if (fields == null)
            {
                throw new ArgumentNullException(nameof(fields));
            }

            if (fields.Length > 32767)
            {
                throw new ArgumentException("Fields string can only be up to 32767 characters in length.");
            }

            if (conditions == null)
            {
                throw new ArgumentNullException(nameof(conditions));
            }

            if (conditions.Length > 32767)
            {
                throw new ArgumentException("Conditions string can only be up to 32767 characters in length.");
            }

            var requestHeaderLength = 8 + serviceName!.Length + requestName!.Length + fields.Length + conditions.Length;

            if (requestHeaderLength > 32767)
            {
                throw new ArgumentException("Request header exceeds maximum allowed size (32767).");
            }
        }

        /// <summary>
        /// Runs until disposal. Each pass takes up to 100 queued messages under the lock and sends
        /// them outside it, so Send callers are not blocked while messages are written.
        /// </summary>
        private void SendThreadWorker()
        {
            try
            {
                var toSend = new List<QueuedOutMessage>();

                while (true)
                {
                    lock (_outboxLock)
                    {
                        // Waits at most 20000 ms, and Send and Dispose pulse the lock to wake it
                        // early. If the wait ends with nothing queued, toSend stays empty, which
                        // leads to a heartbeat below.
                        if (_outbox.Count == 0 && !_isDisposed)
                        {
                            Monitor.Wait(_outboxLock, 20000);
                        }

                        // Checked after the wait, so Dispose ends the loop even while messages are
                        // still queued; those messages are not sent.
                        if (_isDisposed)
                        {
                            return;
                        }

                        toSend.Clear();

                        for (var n = Math.Min(_outbox.Count, 100); n > 0; --n)
                        {
                            toSend.Add(_outbox.Dequeue());
                        }
                    }

                    if (toSend.Count > 0)
                    {
                        foreach (var queuedMessage in toSend)
                        {
                            if (!queuedMessage.IsCancelled)
                            {
                                TraceSentMessage(in queuedMessage);

                                PerformanceCounterActions.IncrementSentMessages();

                                _connection.Send(queuedMessage.StreamId, queuedMessage.ServiceName, queuedMessage.RequestName, queuedMessage.Fields, queuedMessage.Conditions, queuedMessage.DataBlock);
                            }
                        }

                        toSend.Clear();
                    }
                    else
                    {
                        // An empty batch means the wait ended with no work, so a heartbeat
                        // carrying a freshly generated id is sent instead.
                        _connection.SendHeartbeat(IdGenerator.Generate());
                    }
                }
            }
            catch (Exception ex)
            {
                // Перехватываем все ошибки, чтобы процесс не упал.
                Trace.TraceError($"{DateTime.Now:HH:mm:ss.ff} Send thread stopped: {ex}");
                // Any failure ends the thread and disposes the instance, so messages queued after
                // that point are never sent.
                Dispose();
            }
        }

        /// <summary>
        /// Runs under _outboxLock, so only the first call disposes the connection and repeated
        /// calls do nothing. The pulse wakes a waiting send thread, which then sees _isDisposed and
        /// exits.
        /// </summary>
        public void Dispose()
        {
            lock (_outboxLock)
            {
                if (!_isDisposed)
                {
                    _isDisposed = true;
                    _connection.Dispose();
                    Monitor.Pulse(_outboxLock);
                }
            }
        }

        /// <summary>
        /// Calls are compiled away where TRACE is not defined. At verbose level every received
        /// message is logged; at info level only the first message seen for each stream id is
        /// logged, tracked in _tracedStreamIds.
        /// </summary>
        [Conditional("TRACE")]
        internal void TraceReceivedMessage(in ResponseMessage msg)
        {
            if (TraceSwitches.Traffic.TraceVerbose)
            {
                Trace.TraceInformation($"{DateTime.Now:HH:mm:ss.ff} Received ID={msg.StreamId}");
            }
            else
            {
                if (TraceSwitches.Traffic.TraceInfo && !_tracedStreamIds.Contains(msg.StreamId))
                {
                    Trace.TraceInformation($"{DateTime.Now:HH:mm:ss.ff} Received ID={msg.StreamId}");
                    _tracedStreamIds.Add(msg.StreamId);
                }
            }
        }

        /// <summary>
        /// Logs the whole request, including fields and conditions, at info level or above.
        /// </summary>
        [Conditional("TRACE")]
        private void TraceSentMessage(in QueuedOutMessage msg)
        {
            if (TraceSwitches.Traffic.TraceInfo)
            {
                Trace.TraceInformation($"{DateTime.Now:HH:mm:ss.ff} Sending ID={msg.StreamId} {msg.ServiceName}/{msg.RequestName}, Fields = {msg.Fields}, Conditions = {msg.Conditions}");
            }
        }

        /// <summary>
        /// Looks up the listener under _listenersLock and removes it when the response code ends
        /// the stream. The final message is still delivered, but nothing after it.
        /// </summary>
        private bool TryGetListenerForMessage(in ResponseMessage message, out ListenerInfo listenerInfo)
        {
            lock (_listenersLock)
            {
                if (_listeners.TryGetValue(message.StreamId, out listenerInfo))
                {
                    if (message.ResponseCode.IsStreamTermination)
                    {
                        _listeners.Remove(message.StreamId);
                    }

                    return true;
                }
            }

            listenerInfo = null;

            return false;
        }

        /// <summary>
        /// Delivery target for one stream; IsFirstMessage starts true and is cleared after the
        /// first dispatch.
        /// </summary>
        private sealed class ListenerInfo
        {
            public readonly ResponseMessageCallback Processor;
            public readonly SynchronizationContext? Context;
            public readonly bool IsAdvise;

            public bool IsFirstMessage;

            public ListenerInfo(ResponseMessageCallback processor, SynchronizationContext? context, bool isAdvise)
            {
                Processor = processor;
                Context = context;
                IsAdvise = isAdvise;
                IsFirstMessage = true;
            }
        }

        /// <summary>
        /// An outgoing request together with its sequence number, ordered by MessageNumber to match
        /// queue order. IsCancelled is its only mutable field and is set by SendUnadvise.
        /// </summary>
        private sealed class QueuedOutMessage : IComparable<QueuedOutMessage>
        {
            public readonly int StreamId;
            public readonly string ServiceName;
            public readonly string RequestName;
            public readonly string Fields;
            public readonly string Conditions;
            public readonly ArraySegment<byte> DataBlock;
            public readonly int MessageNumber;

            public bool IsCancelled;

            public QueuedOutMessage(int streamId, string serviceName, string requestName, string fields, string conditions, ArraySegment<byte> dataBlock, int messageNumber)
            {
                StreamId = streamId;
                ServiceName = serviceName.GetCached();
                RequestName = requestName.GetCached();
                Fields = fields; // mt-сложности: каждая рассылка - это разные поля, т.е. они используются слишком редко
                Conditions = conditions; // mt-сложности: каждая рассылка - это разные условия, т.е. они используются слишком редко
                DataBlock = dataBlock;
                MessageNumber = messageNumber;
                IsCancelled = false;
            }

            public int CompareTo(QueuedOutMessage other) => MessageNumber.CompareTo(other.MessageNumber);
        }

        private readonly ISingleServerConnection _connection;
        /// <summary>
        /// Guarded by _outboxLock; the first message number handed out is 0.
        /// </summary>
        private int _nextMessageNumber;
        /// <summary>
        /// Read and written only under _outboxLock.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Used only by TraceReceivedMessage at info level.
        /// </summary>
        private readonly HashSet<int> _tracedStreamIds = new HashSet<int>();
        /// <summary>
        /// Guards _listeners; this class never holds it together with _outboxLock.
        /// </summary>
        private readonly object _listenersLock = new object();
        private readonly Dictionary<int, ListenerInfo> _listeners = new Dictionary<int, ListenerInfo>();
        private readonly object _outboxLock = new object();
        /// <summary>
        /// Guarded by _outboxLock; holds messages in send order until the send thread dequeues
        /// them.
        /// </summary>
        private readonly CircularQueue<QueuedOutMessage> _outbox = new CircularQueue<QueuedOutMessage>();
    }
}
