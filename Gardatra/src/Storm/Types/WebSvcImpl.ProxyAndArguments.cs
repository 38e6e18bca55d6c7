using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Services.Protocols;
using System.Xml;
using FSoapBits.Types;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Storm.Types
{
    public partial class WebSvcImpl
    {
        internal static FastFunc<LogMessage, Unit> logTrigger;

        internal static readonly FastFunc<Assembly, List<System.Type>> typesInAssembly = new TypesInAssembly();

        public static IWebSvc createWebSvc(string url, Assembly proxyAssembly)
        {
            return new ReflectedWebSvc { url = url, proxyAssembly = proxyAssembly };
        }

        // The public methods that the proxy classes among the given types declare.
        internal static List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>> proxyClassMethods<A>(FastFunc<A, List<System.Type>> types, A source)
        {
            return List<Microsoft.FSharp.Core.Tuple<string, MethodInfo>>.OfSeq(
                from t in types.Invoke(source)
                where new IsProxyClass().Invoke(t)
                from m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                select new Microsoft.FSharp.Core.Tuple<string, MethodInfo>(m.Name, m));
        }

        [Serializable]
        internal sealed class TypesInAssembly : FastFunc<Assembly, List<System.Type>>
        {
            public override List<System.Type> Invoke(Assembly assembly)
            {
                return List<System.Type>.OfSeq(assembly.GetTypes());
            }
        }

        // A web method is one that the proxy calls over SOAP.
        [Serializable]
        internal sealed class IsWebMethod : FastFunc<Microsoft.FSharp.Core.Tuple<string, MethodInfo>, bool>
        {
            public override bool Invoke(Microsoft.FSharp.Core.Tuple<string, MethodInfo> method)
            {
                return method.Item2.IsDefined(typeof(SoapDocumentMethodAttribute), false)
                    || method.Item2.IsDefined(typeof(SoapRpcMethodAttribute), false);
            }
        }

        // A proxy class is a concrete HTTP web-client protocol.
        [Serializable]
        internal sealed class IsProxyClass : FastFunc<System.Type, bool>
        {
            public override bool Invoke(System.Type t)
            {
                return typeof(HttpWebClientProtocol).IsAssignableFrom(t) && !t.IsAbstract;
            }
        }

        // Calls the named web method through the function given, timing the call and keeping what went over the wire.
        [Serializable]
        internal sealed class TimedWebMethodCall : FastFunc<FastFunc<MethodInfo, string>, WebMethodInvoke>
        {
            private readonly IWebSvc webSvc;
            private readonly WebMethodInvoke wmInvoke;

            public TimedWebMethodCall(IWebSvc webSvc, WebMethodInvoke wmInvoke)
            {
                this.webSvc = webSvc;
                this.wmInvoke = wmInvoke;
            }

            public override WebMethodInvoke Invoke(FastFunc<MethodInfo, string> call)
            {
                MethodInfo method = this.webSvc.ReflectedWebMethods.First(m => m.Item1 == this.wmInvoke.Name).Item2;
                DateTime reqDate = DateTime.Now;
                Stopwatch watch = Stopwatch.StartNew();
                string result = call.Invoke(method);
                watch.Stop();
                return new WebMethodInvoke(this.wmInvoke.Name, WebHttp.LastRequest, WebHttp.LastResponse ?? result, reqDate, watch.Elapsed);
            }
        }

        // The call of a web method on the service's configured proxy with the given argument values; answers the result as text.
        public static FastFunc<MethodInfo, string> callProxy(IWebSvc webSvc, WsConfigItems config, InstanceTypes[] arguments)
        {
            return new CallProxy(webSvc, config, arguments);
        }

        [Serializable]
        internal sealed class CallProxy : FastFunc<MethodInfo, string>
        {
            private readonly IWebSvc webSvc;
            private readonly WsConfigItems config;
            private readonly InstanceTypes[] arguments;

            public CallProxy(IWebSvc webSvc, WsConfigItems config, InstanceTypes[] arguments)
            {
                this.webSvc = webSvc;
                this.config = config;
                this.arguments = arguments;
            }

            public override string Invoke(MethodInfo method)
            {
                HttpWebClientProtocol proxy = this.webSvc.ConfiguredClientProxy;
                proxy.Url = this.config.Url;
                proxy.Timeout = this.config.TimeoutMs;
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    values[i] = argumentValue(this.arguments[i]);
                }
                try
                {
                    object result = method.Invoke(proxy, values);
                    return result == null ? "" : argumentText(argumentOf(result));
                }
                catch (TargetInvocationException ex)
                {
                    throw ex.InnerException;
                }
            }
        }

        // The argument value that a parameter of this type starts with.
        public static InstanceTypes defaultArgument(System.Type t)
        {
            if (t == typeof(string) || t == typeof(XmlElement) || t == typeof(XmlAttribute))
            {
                return parseArgument(t, "");
            }
            if (t.IsArray)
            {
                return InstanceTypes.MyArray(Array.CreateInstance(t.GetElementType(), 0));
            }
            return InstanceTypes.MyObjectHandle(t.IsValueType ? Activator.CreateInstance(t) : null);
        }

        // Reads an argument value of the parameter type from its text: arrays one element a line, XML as markup, attributes as name=value.
        public static InstanceTypes parseArgument(System.Type t, string text)
        {
            if (t == typeof(string))
            {
                return InstanceTypes.MyString(text);
            }
            if (t == typeof(Guid))
            {
                return InstanceTypes.MyGuid(Guid.Parse(text));
            }
            if (t == typeof(XmlElement))
            {
                if (text.Length == 0)
                {
                    return InstanceTypes.MyXmlElement(null);
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(text);
                return InstanceTypes.MyXmlElement(doc.DocumentElement);
            }
            if (t == typeof(XmlAttribute))
            {
                int eq = text.IndexOf('=');
                if (eq < 0)
                {
                    return InstanceTypes.MyXmlAttribute(null);
                }
                XmlAttribute attribute = new XmlDocument().CreateAttribute(text.Substring(0, eq).Trim());
                attribute.Value = text.Substring(eq + 1).Trim();
                return InstanceTypes.MyXmlAttribute(attribute);
            }
            if (t.IsArray)
            {
                string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Array items = Array.CreateInstance(t.GetElementType(), lines.Length);
                for (int i = 0; i < lines.Length; i++)
                {
                    items.SetValue(argumentValue(parseArgument(t.GetElementType(), lines[i])), i);
                }
                return InstanceTypes.MyArray(items);
            }
            return InstanceTypes.MyObjectHandle(TypeDescriptor.GetConverter(t).ConvertFromInvariantString(text));
        }

        public static object argumentValue(InstanceTypes argument)
        {
            switch (argument.Tag)
            {
                case InstanceTypes.tag_MyString: return argument.MyString1;
                case InstanceTypes.tag_MyGuid: return argument.MyGuid1;
                case InstanceTypes.tag_MyXmlElement: return argument.MyXmlElement1;
                case InstanceTypes.tag_MyXmlAttribute: return argument.MyXmlAttribute1;
                case InstanceTypes.tag_MyObjectHandle: return argument.MyObjectHandle1;
                default: return argument.MyArray1;
            }
        }

        // The text of an argument value, as parseArgument reads it.
        public static string argumentText(InstanceTypes argument)
        {
            switch (argument.Tag)
            {
                case InstanceTypes.tag_MyString: return argument.MyString1;
                case InstanceTypes.tag_MyGuid: return argument.MyGuid1.ToString();
                case InstanceTypes.tag_MyXmlElement: return argument.MyXmlElement1 == null ? "" : argument.MyXmlElement1.OuterXml;
                case InstanceTypes.tag_MyXmlAttribute: return argument.MyXmlAttribute1 == null ? "" : argument.MyXmlAttribute1.Name + "=" + argument.MyXmlAttribute1.Value;
                case InstanceTypes.tag_MyObjectHandle: return Convert.ToString(argument.MyObjectHandle1, CultureInfo.InvariantCulture);
                default: return string.Join(Environment.NewLine, argument.MyArray1.Cast<object>().Select(item => argumentText(argumentOf(item))));
            }
        }

        internal static InstanceTypes argumentOf(object value)
        {
            if (value is string) return InstanceTypes.MyString((string)value);
            if (value is Guid) return InstanceTypes.MyGuid((Guid)value);
            if (value is XmlElement) return InstanceTypes.MyXmlElement((XmlElement)value);
            if (value is XmlAttribute) return InstanceTypes.MyXmlAttribute((XmlAttribute)value);
            if (value is Array) return InstanceTypes.MyArray((Array)value);
            return InstanceTypes.MyObjectHandle(value);
        }
    }
}
