/*
 * LogBuffer keeps the most recent lines in a fixed-size ring and exposes each position, counted
 * from the newest line, as a subscribable slot. Every Log call shifts all positions by one, so the
 * current text of every subscribed slot is pushed through NewUpdate. Construction also registers
 * the buffer with DebugProbe under a numbered probe name, and Probe lists the stored lines from
 * newest to oldest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuadeRex;

namespace Storm
{
    /// <summary>
    /// Trace as a generic way to debug C# code without depending on RDTCom or OutputDebugger.
    /// </summary>
    public interface ILogger
    {
        void Log(string line);
    }

    /// <summary>
    /// Used for tracing during execution of our c# code,
    /// for tracing our dll's operations and subscription state.
    /// </summary>
    public class LogBuffer : ILogger, ICanBeProbed
    {
        CircBuffer _lines;
        private LogLine[] _triggers;
        private string _name;

        /// <summary>
        /// Maps each subscribed request to the slot it watches, so Unsubscribe can find the LogLine
        /// to detach without scanning every slot.
        /// </summary>
        Dictionary<RequestID, int> _subscriptions = new Dictionary<RequestID, int>();
        static int logBufferID = 0;
        private int _id;

        public LogBuffer(int capacity, string name = "anon")
        {
            _lines = new CircBuffer(capacity);
            _triggers = new LogLine[capacity];
            _name = name;
            for (int i = 0; i < capacity; i++) {
                _triggers[i] = new LogLine(this, i);
            }

            Register();
        }

        /// <summary>
        /// A line at or past the capacity is ignored without error. The ID must not already be
        /// subscribed, because Dictionary.Add throws on a duplicate key. The current text is sent
        /// at once, so the subscriber has a value before the next Log.
        /// </summary>
        public void Subscribe(RequestID uniqueID, int line)
        {
            if (line < _triggers.Length) {
                _triggers[line].AddSubscription(uniqueID);
                _subscriptions.Add(uniqueID, line);
                NewUpdate?.Invoke(uniqueID, new UpdateValue(_triggers[line].Value));
            }
        }

        public bool Unsubscribe(RequestID uniqueID)
        {
            int line = -1;
            if (_subscriptions.TryGetValue(uniqueID, out line)) {
                _subscriptions.Remove(uniqueID);
                _triggers[line].RemoveSubscription(uniqueID);
                return true;
            }

            return false;
        }

        public void Log(string line)
        {
            _lines.Add(line);
            var u = NewUpdate;
            if (u != null) {
                // Positions are relative to the newest entry, so each Log changes what every slot
                // shows and every subscribed slot is refreshed, not just slot 0.
                foreach (var t in _triggers) {
                    if (t.HasSubscribers) {
                        foreach (var id in t.Subscribers) {
                            u(id, new UpdateValue(t.Value));
                        }
                    }
                }
            }
        }

        public event RequestUpdateHandler NewUpdate;

        /// <summary>
        /// A slot that reads its text from the parent ring each time Value is read, so it always
        /// reflects the latest state.
        /// </summary>
        private class LogLine : SubscriberHost
        {
            LogBuffer _parent;
            int _index;
            public LogLine(LogBuffer parent, int index)
            {
                _parent = parent;
                _index = index;
            }

            public object Value {
                get {
                    return _parent._lines[_index];
                }
            }
        }

        public class CircBuffer
        {
            string[] _lines;
            int _index;
            int _capacity;
            public int Capacity { get { return _capacity; } }

            public CircBuffer(int capacity)
            {
                _lines = new string[capacity];
                _capacity = capacity;
            }

            /// <summary>
            /// Index 0 is the newest line. With capacity 3, after adding A then B, _index is 2, so
            /// [0] gives B from slot 2, [1] gives A from slot 1, and [2] wraps to slot 0, which is
            /// still empty and returns "-". Any index at or past the capacity returns "...".
            /// </summary>
            public string this[int index] { get
                {
                    if (index >= _lines.Length)
                        return "...";
                    int i = _index - index;
                    if (i < 0)
                        i = _lines.Length + i;
                    if (_lines[i] != null)
                        return _lines[i];
                    return "-";
                } }

            public void Add(string line)
            {
                // The write position advances before the store, so the first line goes into slot 1
                // and slot 0 is filled only after the ring wraps.
                _index++;
                if (_index >= _lines.Length)
                    _index = 0;
                _lines[_index] = $"[{DateTime.Now.ToString(@"HH:mm:ss")}] {line}";
            }
        }


        public void Register()
        {
            // The static counter gives each buffer its own number, so two buffers with the same
            // name still get different probe names, such as "logbuffer-anon-1" and
            // "logbuffer-anon-2".
            _id = ++logBufferID;
            DebugProbe.Instance.Register(ProbeName, this);
        }

        public IEnumerable<string> Probe(string param)
        {
            yield return ProbeName;
            // Slots that were never written read as "-" and are skipped, so a partly filled ring
            // lists only real lines.
            for (int i = 0; i < _lines.Capacity; i++)
                if(_lines[i] !=  "-")
                    yield return _lines[i];            
        }

        public string ProbeName
        {
            get
            {
                return "logbuffer-" + _name + "-" + _id.ToString();
            }
        }
    }

}
