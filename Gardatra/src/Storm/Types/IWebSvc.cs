using System;
using System.Net;
using System.Reflection;
using System.Web.Services.Protocols;
using FSoapBits.Types;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Storm.Types
{
    // A web service read from its proxy assembly.
    [Serializable]
    public abstract class IWebSvc : ILog
    {
        private readonly Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> logEvt = IEventModule.create<LogMessage>();

        public string url;

        public Assembly proxyAssembly;

        internal readonly Ref<List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>> reflectedInfo =
            new Ref<List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>>(List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>.Empty);

        Microsoft.FSharp.Core.Tuple<FastFunc<LogMessage, Unit>, IEvent<LogMessage>> ILog.LogEvt
        {
            get { return this.logEvt; }
        }

        public abstract bool ReadAssembly();

        public abstract List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> ReflectedWebMethods { get; }

        public virtual FastFunc<FastFunc<MethodInfo, string>, WebMethodInvoke> InvokeWebMethod(WebMethodInvoke wmInvoke)
        {
            return new WebSvcImpl.TimedWebMethodCall(this, wmInvoke);
        }

        public virtual HttpWebClientProtocol ConfiguredClientProxy
        {
            get
            {
                System.Type proxyType = Array.Find(this.proxyAssembly.GetTypes(), new WebSvcImpl.IsProxyClass().Invoke);
                HttpWebClientProtocol cli = (HttpWebClientProtocol)Activator.CreateInstance(proxyType);
                cli.Url = this.url;
                cli.AllowAutoRedirect = true;
                cli.CookieContainer = new CookieContainer();
                return cli;
            }
        }
    }
}
