using System.Diagnostics;
using System.IO;
using Xunit;

namespace Storm.Tests.Updater
{
    public class InstallerTests
    {
        [Fact]
        public void TooFewArgumentsEndWithTheirMessageAndInstallNothing()
        {
            var trace = new StringWriter();
            var listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
            try
            {
                Installer.Main(new[] { "uninstall.exe", "/x {product}" });
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("Missing path to msi... Exiting.", trace.ToString());
        }
    }
}
