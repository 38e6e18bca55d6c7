using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Services.Protocols;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;

public class Main
{
    public class FSoapBits
    {
        public static Unit start
        {
            get { return b.Main.runMainForm; }
        }
    }
}

namespace b.Type
{
    internal class httpresp
    {
        [Serializable]
        internal class StreamCopyFunc : FastFunc<Unit, Unit>
        {
            public Stream temp;
            public FSoapBits.Types.WebHttp.OpenMemStream opStream;
            public byte[] buffer;

            public StreamCopyFunc(Stream temp, FSoapBits.Types.WebHttp.OpenMemStream opStream, byte[] buffer)
            {
                this.temp = temp;
                this.opStream = opStream;
                this.buffer = buffer;
            }

            public override Unit Invoke(Unit _unit)
            {
                int s;
                while ((s = temp.Read(buffer, 0, buffer.Length)) > 0)
                {
                    opStream.Write(buffer, 0, s);
                }
                return null;
            }
        }
    }
}

namespace FSoapBits.Types
{
    [Serializable]
    public sealed class WebMethodInvoke
    : IStructuralHash, IComparable
    {
        internal string _Name;
        public string _SoapRequest, _SoapResponse;
        internal DateTime _ReqDate;
        public TimeSpan _Elapsed;

        public int CompareTo(Object obj)
        { return this.CompareTo((FSoapBits.Types.WebMethodInvoke)obj); }

        public WebMethodInvoke(string _Name, string _SoapRequest, string _SoapResponse, DateTime _ReqDate, TimeSpan _Elapsed)
        {
            this._Name = _Name;
		    this._SoapRequest = _SoapRequest;
		    this._SoapResponse = _SoapResponse;
		    this._ReqDate = _ReqDate;
		    this._Elapsed = _Elapsed;
        }
        public string Name { get{return this._Name;} }
        public string SoapRequest {
            get { return this._SoapRequest; }
            set {
                {
                    this._SoapRequest = value;
                }
            }
        }
        public string SoapResponse {
            get { return this._SoapResponse; }
            set {
                {
                    this._SoapResponse = value;
                }
            }
        }
        public DateTime ReqDate { get{return this._ReqDate;} }
        public TimeSpan Elapsed {
            get { return this._Elapsed; }
            set {
                {
                    this._Elapsed = value;
                }
            }
        }

        public int CompareTo(FSoapBits.Types.WebMethodInvoke obj)
        {
            if ((object)this == (object)obj)
            {
                return 0;
            }

            int result = String.CompareOrdinal(Name, obj.Name);
            if (result != 0)
            {
                return result;
            }

            result = String.CompareOrdinal(SoapRequest, obj.SoapRequest);
            if (result != 0)
            {
                return result;
            }

            result = String.CompareOrdinal(SoapResponse, obj.SoapResponse);
            if (result != 0)
            {
                return result;
            }

            result = LanguagePrimitives.HashCompare.StructuralComparisonGeneric<DateTime>(ReqDate, obj.ReqDate);
            if (result != 0)
            {
                return result;
            }

            return LanguagePrimitives.HashCompare.StructuralComparisonGeneric<TimeSpan>(Elapsed, obj.Elapsed);
        }

        public int GetStructuralHashCode(ref int nRemainingNodes)
        {
            int res = 0;
            nRemainingNodes = nRemainingNodes - 1;
            if (nRemainingNodes == 0)
            {
                return res;
            }

            res = LanguagePrimitives.HashCompare.StructuralHashParamGeneric<TimeSpan>(Elapsed, ref nRemainingNodes) + (res << 1);
            if (nRemainingNodes == 0)
            {
                return res;
            }

            res = LanguagePrimitives.HashCompare.StructuralHashParamGeneric<DateTime>(ReqDate, ref nRemainingNodes) + (res << 1);
            if (nRemainingNodes == 0)
            {
                return res;
            }

            string text = SoapResponse;
            int textHash = 0;
            if (text != null)
            {
                nRemainingNodes = nRemainingNodes - 1;
                textHash = text.GetHashCode();
            }
            res = textHash + (res << 1);
            if (nRemainingNodes == 0)
            {
                return res;
            }

            text = SoapRequest;
            textHash = 0;
            if (text != null)
            {
                nRemainingNodes = nRemainingNodes - 1;
                textHash = text.GetHashCode();
            }
            res = textHash + (res << 1);
            if (nRemainingNodes == 0)
            {
                return res;
            }

            text = Name;
            textHash = 0;
            if (text != null)
            {
                nRemainingNodes = nRemainingNodes - 1;
                textHash = text.GetHashCode();
            }
            res = textHash + (res << 1);
            return res;
        }
    }
}

// Older build of Storm.CodeEditors.bgworker, Storm.Types.LogManagerImpl and Storm.Types.WebSvcImpl.ReflectedWebSvc: kept out of the build (README).
#if FSOAPBITS_OLDER_BUILD
namespace b.Type
{
    internal partial class bgworker
    {
        [Serializable]
        internal class PostLogMessageFunc<A, B> : FastFunc<FSoapBits.Types.LogMessage, Unit>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;
            public override Unit Invoke(FSoapBits.Types.LogMessage msg)
            {
                @this.py.Post(new System.Threading.SendOrPostCallback(new PostLogCallback<A, B>(@this, msg).Invoke), null);
                return null;
            }
        }

        [Serializable]
        internal sealed partial class DoWorkEvent<A, B>
        : IEvent<DoWorkEventArgs>, IDelegateEvent<DoWorkEventHandler, DoWorkEventArgs>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;

            void IEvent<DoWorkEventArgs>.Add(FastFunc<DoWorkEventArgs, Unit> callback)
            {
                @this.pz.DoWork += new DoWorkEventHandler(new DoWorkAdapter(callback).Invoke);
            }
            public void AddHandler(DoWorkEventHandler handler)
            {
                @this.pz.DoWork += handler;
            }
            public void RemoveHandler(DoWorkEventHandler handler)
            {
                @this.pz.DoWork -= handler;
            }
        }

        [Serializable]
        internal class StartWorkerFunc<A, B> : FastFunc<Option<A>, Unit>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;
            public override Unit Invoke(Option<A> funcArgs)
            {
                var _unit = funcArgs;
                if (_unit != null)
                {
                    var actArg = _unit.Value;

                    ((IEvent<RunWorkerCompletedEventArgs>)new RunWorkerCompletedEvent<A, B>(@this)).Add(new WorkerCompletedFunc<A, B>(@this));
                    ((IEvent<DoWorkEventArgs>)new DoWorkEvent<A, B>(@this)).Add(new cu<A, B>(@this, actArg));

                    @this.pz.RunWorkerAsync();

                    return null;
                }
                return null;
            }
        }

        [Serializable]
        internal sealed partial class RunWorkerCompletedEvent<A, B>
        : IEvent<RunWorkerCompletedEventArgs>, IDelegateEvent<RunWorkerCompletedEventHandler, RunWorkerCompletedEventArgs>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;

            void IEvent<RunWorkerCompletedEventArgs>.Add(FastFunc<RunWorkerCompletedEventArgs, Unit> callback)
            {
                @this.pz.RunWorkerCompleted += new RunWorkerCompletedEventHandler(new RunWorkerCompletedAdapter(callback).Invoke);
            }
            public void AddHandler(RunWorkerCompletedEventHandler handler)
            {
                @this.pz.RunWorkerCompleted += handler;
            }
            public void RemoveHandler(RunWorkerCompletedEventHandler handler)
            {
                @this.pz.RunWorkerCompleted -= handler;
            }
        }

        [Serializable]
        internal sealed partial class PostLogCallback<A, B>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;
            public FSoapBits.Types.LogMessage msg;

            internal void Invoke(object state)
            {
                @this.qe.Invoke(msg);
            }
        }

        [Serializable]
        internal sealed class DoWorkAdapter
        {
            public FastFunc<DoWorkEventArgs, Unit> callback;

            public DoWorkAdapter(FastFunc<DoWorkEventArgs, Unit> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, DoWorkEventArgs e)
            {
                callback.Invoke(e);
            }
        }

        [Serializable]
        internal partial class WorkerCompletedFunc<A, B> : FastFunc<RunWorkerCompletedEventArgs, Unit>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;
            public override Unit Invoke(RunWorkerCompletedEventArgs complArgs)
            {
                return @this.qc.Invoke(complArgs);
            }
        }

        [Serializable]
        internal sealed class RunWorkerCompletedAdapter
        {
            public FastFunc<RunWorkerCompletedEventArgs, Unit> callback;

            public RunWorkerCompletedAdapter(FastFunc<RunWorkerCompletedEventArgs, Unit> callback)
            {
                this.callback = callback;
            }

            internal void Invoke(object sender, RunWorkerCompletedEventArgs e)
            {
                callback.Invoke(e);
            }
        }

        [Serializable]
        internal class ForwardLogFunc<A, B> : FastFunc<FSoapBits.Types.LogMessage, Unit>
        {
            public FSoapBits.Types.DelegatingBgWorker<A, B> @this;
            public override Unit Invoke(FSoapBits.Types.LogMessage msg)
            {
                return @this.pw.Invoke(msg);
            }
        }
    }
}

namespace FSoapBits.Types
{
    public class LogManagerImpl
    {
        [Serializable]
        internal sealed class RichTextLogManager<T>
        : LogManager
        where T : RichTextBox
        {
            public override string Header { get {
                    return "Started on : ";
            } }
            public override string Footer { get {
                    return "Elapsed (sec) : ";
            } }
        }
    }

    public partial class WebSvcImpl
    {
        [Serializable]
        internal sealed class ReflectingWebSvc
        : IWebSvc
        {
            public override
                FastFunc<FastFunc<MethodInfo, string>, WebMethodInvoke> InvokeWebMethod(WebMethodInvoke wmInvoke)
            {
                return new WebSvcImpl.TimedWebMethodCall(this, wmInvoke);
            }

            public override bool ReadAssembly()
            {
                try
                {
                    var patternInput = ((ILog)(object)this).LogEvt;
                    logTrigger = patternInput.Item1;
                    var readFunc = (FastFunc<System.Reflection.Assembly, List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>>)readAssembly.Specialize<System.Reflection.Assembly>();
                    Operators.op_ColonEquals(reflectedInfo, readFunc.Invoke(Assembly));
                    return true;
                }
                catch (Exception e)
                {
                    logTrigger.Invoke(FSoapBits.Utilities.LogHelper.logErr.Invoke(e.ToString()));
                    return false;
                }
            }

            public override List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> ReflectedWebMethods
            {
                get
                {
                    List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> _mthVar4 = ListModule.filter<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>(new WebSvcImpl.dm(), Operators.op_Dereference(reflectedInfo));
                    int _nInfo = ListModule.length(_mthVar4);
                    if (!(_nInfo < 1)) { return _mthVar4; }
                    Operators.ignore(ReadAssembly());
                    return ReflectedWebMethods;
                }
            }

            public override HttpWebClientProtocol ConfiguredClientProxy {
                get
                {
                    var patternInput = ((ILog)(object)this).LogEvt;
                    logTrigger = patternInput.Item1;
                    var typet = ListModule.find<System.Type>(new WebSvcImpl.IsProxyClass(), typesInAssembly);
                    HttpWebClientProtocol cli = FSoapBits.Utilities.GenHelper.cast<object, HttpWebClientProtocol>(Activator.CreateInstance(typet));
                    cli.AllowAutoRedirect = true;
                    cli.CookieContainer = new CookieContainer();
                    return cli;
                }
            }
        }
    }
}
#endif
