/*
 * Holds a source id with an optional disposable and two settable counters; the class enforces no
 * rules on them.
 */
using System;

namespace Storm.NewRtd
{
    internal class DisposableResource
    {
        public DisposableResource(int sourceId)
        {
            this.SourceId = sourceId;
        }

        public int SourceId { get; }

        public IDisposable? Resource { get; set; }

        public int WaitingCount { get; set; }

        public int UsingCount { get; set; }
    }
}
