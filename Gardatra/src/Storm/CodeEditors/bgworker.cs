/*
 * Runs a function on a BackgroundWorker for a DelegatingBgWorker<A, B> by adapting F# function
 * values (FastFunc) to .NET event delegates. StartWorker takes an optional argument and, when one
 * is present, subscribes a completion handler and a work handler through the event wrapper
 * classes, then starts the worker. On the worker thread, DoWorkHandler relays log messages from an
 * ILog argument, runs the work function, and stores the result together with the elapsed seconds.
 * LogPoster hands each log message to the owner's log function by posting it to the owner's
 * synchronization context. Every closure reaches the shared state (fields, functions, times)
 * through its @this reference.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Xml.Xsl;
using System.Xml.XPath;
using Storm.Types;
using Storm.UI;
using System.ComponentModel;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Storm.CodeEditors
{
    internal static partial class bgworker
    {
       
        
        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(SourceLevelConstruct.Closure)]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal sealed class DoWorkInvoker
        {
            // Methods
            public DoWorkInvoker(FastFunc<DoWorkEventArgs, Unit> d)
            {
                this.d = d;
            }

            /// <summary>
            /// The signature matches DoWorkEventHandler so the wrapped function can be attached to
            /// DoWork; the sender is dropped and only the event args reach the function.
            /// </summary>
            internal void Invoke(object sender, DoWorkEventArgs e)
            {
                this.d.Invoke(e);
            }

            // Fields
            public FastFunc<DoWorkEventArgs, Unit> d;
        }

        [Serializable()]
        internal class LogPoster<A, B> : FastFunc<LogMessage, Unit>
        {
            // Methods
            public override Unit Invoke(LogMessage msg)
            {
                // Post queues the callback on the owner's context and returns without waiting, so
                // the log function runs on that context's thread. The message travels inside
                // LogPostCallback, which is why the state argument is null.
                this.@this.syncContext.Post(new SendOrPostCallback(new bgworker.LogPostCallback<A, B>(this.@this, msg).Invoke), null);
                // Unit results are returned as null throughout these closures.
                return null;
            }

            // Fields
            public DelegatingBgWorker<A, B> @this;
        }

        
        [Serializable()]
        internal class StartWorker<A, B> : FastFunc<Option<A>, Unit>
        {
            // Methods
            public override Unit Invoke(Option<A> funcArgs)
            {
                Unit unit0 = null;

                // An F# None arrives as null, so a missing argument subscribes nothing, leaves the
                // worker idle and just returns unit.
                if (funcArgs != null)
                {
                    A arg = funcArgs._Some1;
                    System.ComponentModel.BackgroundWorker bworker = this.@this.backgroundWorker;

                    IEvent<RunWorkerCompletedEventArgs> iEvent0
                        = new Storm.CodeEditors.bgworker.RunWorkerCompletedEvent(bworker);

                    // The completion handler is attached before the worker starts, so it is
                    // already in place whenever the work finishes.
                    iEvent0.Add(new Storm.CodeEditors.bgworker.CompletedHandler<A, B>(this.@this));
                    bworker = this.@this.backgroundWorker;

                    IEvent<DoWorkEventArgs> iEvent1
                        = new Storm.CodeEditors.bgworker.DoWorkEvent(bworker);

                    iEvent1.Add(new bgworker.DoWorkHandler<A, B>(this.@this, arg));
                    // RunWorkerAsync raises DoWork on a thread-pool thread. It throws
                    // InvalidOperationException if the worker is still busy from an earlier run.
                    this.@this.backgroundWorker.RunWorkerAsync();
                }

                return unit0;
            }

            
            public DelegatingBgWorker<A, B> @this;
        }

        
        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(SourceLevelConstruct.Closure)]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal sealed class DoWorkEvent : IEvent<DoWorkEventArgs>, IDelegateEvent<DoWorkEventHandler, DoWorkEventArgs>
        {
            // Methods
            public DoWorkEvent(System.ComponentModel.BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            void IEvent<DoWorkEventArgs>.Add(FastFunc<DoWorkEventArgs, Unit> a)
            {
                // A new DoWorkInvoker delegate is created on each Add. RemoveHandler only detaches
                // a delegate equal to one that was added, so it cannot take off a handler attached
                // this way.
                this.eventTarget.DoWork += new Storm.CodeEditors.bgworker.DoWorkInvoker(a).Invoke;
            }

            public void AddHandler(DoWorkEventHandler a)
            {
                this.eventTarget.DoWork += a;
            }

            public void RemoveHandler(DoWorkEventHandler a)
            {
                this.eventTarget.DoWork -= a;
            }

            // Fields
            public System.ComponentModel.BackgroundWorker eventTarget;
        }

        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(SourceLevelConstruct.Closure)]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal sealed class RunWorkerCompletedEvent : IEvent<RunWorkerCompletedEventArgs>, IDelegateEvent<RunWorkerCompletedEventHandler, RunWorkerCompletedEventArgs>
        {
            // Methods
            public RunWorkerCompletedEvent(System.ComponentModel.BackgroundWorker eventTarget)
            {
                this.eventTarget = eventTarget;
            }

            void IEvent<RunWorkerCompletedEventArgs>.Add(FastFunc<RunWorkerCompletedEventArgs, Unit> a)
            {
                // This works the same way as DoWorkEvent.Add: the F# function is wrapped in a
                // fresh CompletedInvoker so it can be attached as a
                // RunWorkerCompletedEventHandler.
                this.eventTarget.RunWorkerCompleted += new Storm.CodeEditors.bgworker.CompletedInvoker(a).Invoke;
            }

            public void AddHandler(RunWorkerCompletedEventHandler a)
            {
                this.eventTarget.RunWorkerCompleted += a;
            }

            public void RemoveHandler(RunWorkerCompletedEventHandler a)
            {
                this.eventTarget.RunWorkerCompleted -= a;
            }

            // Fields
            public System.ComponentModel.BackgroundWorker eventTarget;
        }

        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(SourceLevelConstruct.Closure)]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal sealed class CompletedInvoker
        {
            // Methods
            public CompletedInvoker(FastFunc<RunWorkerCompletedEventArgs, Unit> d)
            {
                this.d = d;
            }

            /// <summary>
            /// Only the completion args are forwarded; the sender is ignored.
            /// </summary>
            internal void Invoke(object sender, RunWorkerCompletedEventArgs e)
            {
                this.d.Invoke(e);
            }

            // Fields
            public FastFunc<RunWorkerCompletedEventArgs, Unit> d;
        }

        
        [Serializable()]
        internal partial class CompletedHandler<A, B> : FastFunc<RunWorkerCompletedEventArgs, Unit>
        {
            // Methods
            public override Unit Invoke(RunWorkerCompletedEventArgs complArgs)
            {
                // The completion args go straight to the owner's onCompleted. When RunWorkerAsync
                // was called under a synchronization context, BackgroundWorker raises this on that
                // context.
                return this.@this.onCompleted.Invoke(complArgs);
            }

            // Fields
            public DelegatingBgWorker<A, B> @this;
        }

        
        [Serializable()]
        [Microsoft.FSharp.Core.CompilationMapping(SourceLevelConstruct.Closure)]
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        internal sealed partial class LogPostCallback<A, B>
        {
            // Methods
            internal void Invoke(object state)
            {
                // This runs when the posted callback is processed on the owner's context and
                // delivers the captured message to the owner's log function.
                this.@this.log.Invoke(this.msg);
            }

            // Fields
            public DelegatingBgWorker<A, B> @this;
            public LogMessage msg;
        }

       
        [Serializable]
        internal partial class LogRelay<A, B> : FastFunc<LogMessage, Unit>
        {
            // Methods
            public override Unit Invoke(LogMessage msg)
            {
                // Messages raised by the work argument during the run are forwarded to the owner's
                // postLog function.
                return this.@this.postLog.Invoke(msg);
            }

            // Fields
            public DelegatingBgWorker<A, B> @this;
        }

       
        [Serializable()]
        internal partial class DoWorkHandler<A, B> : FastFunc<DoWorkEventArgs, Unit>
        {
            // Methods            
            public override Unit Invoke(DoWorkEventArgs dArgs)
            {
                // Only arguments implementing ILog get their log events relayed; any other
                // argument runs without log forwarding.
                if (this.arg is ILog)
                {
                    Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> item
                        = ((ILog)this.arg).LogEvt;

                    // Item2 is the event half of LogEvt. The relay is subscribed before the work
                    // runs, so messages raised while it runs are forwarded.
                    item.Item2.Add(new Storm.CodeEditors.bgworker.LogRelay<A, B>(this.@this));
                }

                // The work runs on the background thread and its result is wrapped as Some. If it
                // throws, BackgroundWorker puts the exception in the completion args' Error, and
                // endTime and Result are left unset.
                this.@this.result = new Option<B>(this.@this.work.Invoke(arg));
                this.@this.endTime = DateTime.Now;
                // Result carries the optional result and the elapsed seconds since startTime,
                // which is set elsewhere. For example, a start and end 2.5 seconds apart give a
                // second item of 2.5.
                dArgs.Result = new Microsoft.FSharp.Core.Tuple<Option<B>, double>(
                    // Result on thread
                    this.@this.result,

                    // ET
                    (this.@this.endTime - this.@this.startTime).TotalSeconds);

                return null;
            }

            // Fields
            public DelegatingBgWorker<A, B> @this;
            /// <summary>
            /// This is the value unwrapped from StartWorker's Some argument; it is passed to the
            /// work function and checked for ILog.
            /// </summary>
            public A arg;
        }
    }
}
