using System;
using System.Net;
using System.Net.Sockets;
using StormTest.Calc;
using Xunit;

namespace Storm.Tests.SoapTool
{
    [CollectionDefinition("Calc")]
    public sealed class CalcCollection : ICollectionFixture<CalcServiceFixture>
    {
    }

    // The tool started as the program starts it, then the stand-in Calc service on a free loopback port.
    // Under Mono the first SOAP call hides the appSettings from ConfigurationManager: the tool reads them at start.
    public sealed class CalcServiceFixture : IDisposable
    {
        public CalcServiceFixture()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ad.Ui.formmain).TypeHandle);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = new CalcServer(port);
        }

        public CalcServer Server { get; }

        public string ProxyAssemblyPath
        {
            get { return typeof(Calc).Assembly.Location; }
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
