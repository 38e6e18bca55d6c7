using System;
using System.IO;
using System.Text;
using System.Web.Services.Protocols;

namespace FSoapBits.Types
{
    // Keeps the SOAP request and response that a proxy call sends and receives (a SOAP extension named in the tool's config).
    public static class WebHttp
    {
        [ThreadStatic]
        private static string lastRequest;

        [ThreadStatic]
        private static string lastResponse;

        public static string LastRequest
        {
            get { return lastRequest; }
        }

        public static string LastResponse
        {
            get { return lastResponse; }
        }

        // A memory stream that stays readable after a reader or writer closes it.
        public sealed class OpenMemStream : MemoryStream
        {
            protected override void Dispose(bool disposing)
            {
            }

            internal string ReadAll()
            {
                this.Position = 0;
                string text = new StreamReader(this, Encoding.UTF8).ReadToEnd();
                this.Position = 0;
                return text;
            }
        }

        public sealed class SoapLog : SoapExtension
        {
            private Stream wire;
            private OpenMemStream copy;

            public override Stream ChainStream(Stream stream)
            {
                this.wire = stream;
                this.copy = new OpenMemStream();
                return this.copy;
            }

            public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
            {
                return null;
            }

            public override object GetInitializer(System.Type serviceType)
            {
                return null;
            }

            public override void Initialize(object initializer)
            {
            }

            public override void ProcessMessage(SoapMessage message)
            {
                switch (message.Stage)
                {
                    case SoapMessageStage.BeforeSerialize:
                        lastRequest = null;
                        lastResponse = null;
                        break;
                    case SoapMessageStage.AfterSerialize:
                        lastRequest = this.copy.ReadAll();
                        this.copy.WriteTo(this.wire);
                        break;
                    case SoapMessageStage.BeforeDeserialize:
                        new b.Type.httpresp.StreamCopyFunc(this.wire, this.copy, new byte[4096]).Invoke(null);
                        lastResponse = this.copy.ReadAll();
                        break;
                }
            }
        }
    }
}
