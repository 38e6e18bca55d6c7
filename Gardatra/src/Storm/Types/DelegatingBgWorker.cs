using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.FSharp.Core;
using Storm.CodeEditors;

namespace Storm.Types
{
    // Runs A -> B once on a background worker, hands the argument's log messages to the UI thread and
    // answers the result with the seconds it took.
    public class DelegatingBgWorker<A, B>
    {
        internal readonly SynchronizationContext syncContext;
        internal readonly BackgroundWorker backgroundWorker = new BackgroundWorker();
        internal DateTime endTime;
        internal DateTime startTime;
        internal Option<B> result;
        internal readonly FastFunc<A, B> work;
        internal readonly FastFunc<RunWorkerCompletedEventArgs, Unit> onCompleted;
        internal readonly FastFunc<LogMessage, Unit> log;
        internal readonly FastFunc<LogMessage, Unit> postLog;

        public DelegatingBgWorker(FastFunc<A, B> work, FastFunc<Microsoft.FSharp.Core.Tuple<Option<B>, double>, Unit> completed, FastFunc<LogMessage, Unit> log)
        {
            this.syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
            this.work = work;
            this.log = log;
            this.postLog = new bgworker.LogPoster<A, B> { @this = this };
            this.onCompleted = new Completed(this, completed);
        }

        public void Run(A arg)
        {
            this.startTime = DateTime.Now;
            new bgworker.StartWorker<A, B> { @this = this }.Invoke(new Option<A>(arg));
        }

        [Serializable]
        private sealed class Completed : FastFunc<RunWorkerCompletedEventArgs, Unit>
        {
            private readonly DelegatingBgWorker<A, B> worker;
            private readonly FastFunc<Microsoft.FSharp.Core.Tuple<Option<B>, double>, Unit> completed;

            public Completed(DelegatingBgWorker<A, B> worker, FastFunc<Microsoft.FSharp.Core.Tuple<Option<B>, double>, Unit> completed)
            {
                this.worker = worker;
                this.completed = completed;
            }

            public override Unit Invoke(RunWorkerCompletedEventArgs complArgs)
            {
                if (complArgs.Error == null)
                {
                    return this.completed.Invoke((Microsoft.FSharp.Core.Tuple<Option<B>, double>)complArgs.Result);
                }
                this.worker.log.Invoke(new LogMessage(LogTypeEnum.Error, complArgs.Error.ToString()));
                return this.completed.Invoke(new Microsoft.FSharp.Core.Tuple<Option<B>, double>(null, (DateTime.Now - this.worker.startTime).TotalSeconds));
            }
        }
    }
}
