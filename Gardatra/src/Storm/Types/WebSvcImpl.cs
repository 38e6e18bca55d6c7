/*
 * Reflects a proxy assembly's methods into shared state and exposes the web methods among them,
 * reading the assembly on demand when none are cached yet.
 */
using System;
using System.Reflection;
using System.Web.Services;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Storm.UI;

namespace Storm.Types
{
    public partial class WebSvcImpl
    {
        [Serializable]
        internal sealed class ReflectedWebSvc : IWebSvc
        {
            public override bool ReadAssembly()
            {
                bool result;
                try
                {
                    // Set before the work so the catch block reports through this instance's log
                    // event.
                    WebSvcImpl.logTrigger = ((ILog)this).LogEvt.Item1;
                    // Contents are replaced only if reflection succeeds; on an exception the
                    // earlier list stays.
                    reflectedInfo.contents = WebSvcImpl.proxyClassMethods<Assembly>(typesInAssembly, proxyAssembly);
                    result = true;
                }
                catch (Exception ex)
                {
                    WebSvcImpl.logTrigger.Invoke(new LogMessage(LogTypeEnum.Error, ex.ToString()));
                    result = false;
                }
                return result;
            }

            public override List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> ReflectedWebMethods
            {
                get
                {
                    List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> result = reflectedInfo.contents.Filter(new WebSvcImpl.IsWebMethod());
                    // An empty result triggers one reread and refilter; if the assembly still
                    // yields no web methods, the empty list is returned.
                    if (result.Length < 1)
                    {
                        ReadAssembly();
                        result = reflectedInfo.contents.Filter(new WebSvcImpl.IsWebMethod());
                    }
                    return result;
                }
            }
        }
    }
}
