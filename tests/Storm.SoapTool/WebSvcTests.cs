using System;
using System.Linq;
using System.Threading;
using FSoapBits.Types;
using Microsoft.FSharp.Core;
using Storm.Types;
using StormTest.Calc;
using Xunit;

namespace Storm.Tests.SoapTool
{
    [Collection("Calc")]
    public class WebSvcTests
    {
        private readonly CalcServiceFixture calc;

        public WebSvcTests(CalcServiceFixture calc)
        {
            this.calc = calc;
        }

        private sealed class Collect<T> : FastFunc<T, Unit>
        {
            public readonly System.Collections.Generic.List<T> Items = new System.Collections.Generic.List<T>();

            public override Unit Invoke(T arg)
            {
                lock (Items) Items.Add(arg);
                return null;
            }
        }

        [Fact]
        public void WebMethodsAreTheProxysSoapCallsOnly()
        {
            IWebSvc webSvc = WebSvcImpl.createWebSvc(calc.Server.Url, typeof(Calc).Assembly);

            Assert.Equal(new[] { "Add", "Reverse" }, webSvc.ReflectedWebMethods.Select(m => m.Item1).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void AssemblyThatCannotBeReadIsLoggedAsError()
        {
            IWebSvc webSvc = WebSvcImpl.createWebSvc(calc.Server.Url, null);
            Collect<LogMessage> log = new Collect<LogMessage>();
            ((ILog)webSvc).LogEvt.Item2.Add(log);

            Assert.False(webSvc.ReadAssembly());
            Assert.Equal(LogTypeEnum.Error, log.Items.Single().LogType);
        }

        [Fact]
        public void ArgumentValuesAreReadFromTextByParameterType()
        {
            Assert.Equal(42, WebSvcImpl.argumentValue(WebSvcImpl.parseArgument(typeof(int), "42")));
            Assert.Equal(new[] { 1, 2 }, (int[])WebSvcImpl.argumentValue(WebSvcImpl.parseArgument(typeof(int[]), "1\n2\n")));
            InstanceTypes attribute = WebSvcImpl.parseArgument(typeof(System.Xml.XmlAttribute), "id = 7");
            Assert.Equal("id=7", WebSvcImpl.argumentText(attribute));
            Assert.True(WebSvcImpl.parseArgument(typeof(Guid), Guid.Empty.ToString()).IsMyGuid());
            Assert.Equal(0, WebSvcImpl.argumentValue(WebSvcImpl.defaultArgument(typeof(int))));
            Assert.Throws<FormatException>(() => WebSvcImpl.parseArgument(typeof(Guid), "not a guid"));
        }

        [Fact]
        public void InvokeRecordsRequestResponseAndTime()
        {
            IWebSvc webSvc = WebSvcImpl.createWebSvc(calc.Server.Url, typeof(Calc).Assembly);
            InstanceTypes[] arguments = { WebSvcImpl.parseArgument(typeof(int), "5"), WebSvcImpl.parseArgument(typeof(int), "7") };
            DateTime before = DateTime.Now;

            WebMethodInvoke call = webSvc.InvokeWebMethod(new WebMethodInvoke("Add", null, null, before, TimeSpan.Zero))
                .Invoke(WebSvcImpl.callProxy(webSvc, new WsConfigItems(calc.Server.Url, 5000), arguments));

            Assert.Equal("Add", call.Name);
            Assert.Contains("<a>5</a>", call.SoapRequest);
            Assert.Contains("<AddResult>12</AddResult>", call.SoapResponse);
            Assert.True(call.ReqDate >= before && call.Elapsed > TimeSpan.Zero);
        }

        private sealed class Done : FastFunc<Microsoft.FSharp.Core.Tuple<Option<string>, double>, Unit>
        {
            public Microsoft.FSharp.Core.Tuple<Option<string>, double> Result;
            public readonly ManualResetEvent Finished = new ManualResetEvent(false);

            public override Unit Invoke(Microsoft.FSharp.Core.Tuple<Option<string>, double> result)
            {
                Result = result;
                Finished.Set();
                return null;
            }
        }

        private sealed class Reverse : FastFunc<IWebSvc, string>
        {
            public override string Invoke(IWebSvc webSvc)
            {
                return new string(webSvc.url.Reverse().ToArray());
            }
        }

        private sealed class Fail : FastFunc<IWebSvc, string>
        {
            public override string Invoke(IWebSvc webSvc)
            {
                throw new InvalidOperationException("no answer");
            }
        }

        [Fact]
        public void BackgroundWorkAnswersResultAndSecondsOrLogsItsError()
        {
            IWebSvc webSvc = WebSvcImpl.createWebSvc("abc", null);
            Collect<LogMessage> log = new Collect<LogMessage>();
            Done done = new Done();
            new DelegatingBgWorker<IWebSvc, string>(new Reverse(), done, log).Run(webSvc);
            Assert.True(done.Finished.WaitOne(5000));
            Assert.Equal("cba", done.Result.Item1.Value);
            Assert.True(done.Result.Item2 >= 0);

            Done failed = new Done();
            new DelegatingBgWorker<IWebSvc, string>(new Fail(), failed, log).Run(webSvc);
            Assert.True(failed.Finished.WaitOne(5000));
            Assert.Null(failed.Result.Item1);
            Assert.Contains("no answer", log.Items.Single().Text);
        }
    }
}
