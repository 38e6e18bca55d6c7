// Stand-in SOAP web service for the SOAP tool: the Calc service of Calc.wsdl over HTTP on 127.0.0.1, answers computed from each request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace StormTest.Calc
{
    public sealed class CalcServer : IDisposable
    {
        private const string Ns = "urn:stormtest:calc";
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly HttpListener listener = new HttpListener();

        public CalcServer(int port)
        {
            Url = "http://127.0.0.1:" + port + "/Calc.asmx";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        public static void Main(string[] args)
        {
            using (CalcServer server = new CalcServer(args.Length > 0 ? int.Parse(args[0]) : 8731))
            {
                Console.WriteLine(server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string body;
            if (context.Request.HttpMethod == "GET")
            {
                string wsdl = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calc.wsdl"));
                body = wsdl.Replace("http://127.0.0.1:8731/Calc.asmx", Url);
            }
            else
            {
                string request = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                try
                {
                    body = Envelope(Compute(request));
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    body = Envelope("<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + Escape(ex.Message) + "</faultstring></soap:Fault>");
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static string Compute(string request)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(request);
            XmlNamespaceManager names = new XmlNamespaceManager(doc.NameTable);
            names.AddNamespace("soap", SoapNs);
            names.AddNamespace("c", Ns);
            XmlElement call = doc.SelectSingleNode("/soap:Envelope/soap:Body/*", names) as XmlElement;
            if (call == null || call.NamespaceURI != Ns)
                throw new InvalidOperationException("No Calc operation in the request body");
            switch (call.LocalName)
            {
                case "Add":
                    int a = XmlConvert.ToInt32(call.SelectSingleNode("c:a", names).InnerText);
                    int b = XmlConvert.ToInt32(call.SelectSingleNode("c:b", names).InnerText);
                    return Result("Add", XmlConvert.ToString(a + b));
                case "Reverse":
                    XmlNode text = call.SelectSingleNode("c:text", names);
                    return text == null ? Result("Reverse", null) : Result("Reverse", Escape(new string(text.InnerText.Reverse().ToArray())));
                default:
                    throw new InvalidOperationException("Unknown operation " + call.LocalName);
            }
        }

        private static string Result(string operation, string value)
        {
            string result = value == null ? "" : "<" + operation + "Result>" + value + "</" + operation + "Result>";
            return "<" + operation + "Response xmlns=\"" + Ns + "\">" + result + "</" + operation + "Response>";
        }

        private static string Envelope(string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNs + "\"><soap:Body>" + content + "</soap:Body></soap:Envelope>";
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
