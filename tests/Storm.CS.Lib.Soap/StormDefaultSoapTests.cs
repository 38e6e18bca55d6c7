using System;
using Storm.CS.Lib.Soap;
using Xunit;

namespace Storm.Tests.StormCSLibSoap
{
    public class StormDefaultSoapTests
    {
        [Fact]
        public void HelpPageSampleIsSplitIntoContentTypeActionAndMessage()
        {
            string sample = "POST /svc.asmx HTTP/1.1\r\nContent-Type: text/xml; charset=utf-8\r\nSOAPAction: \"urn:calc/Add\"\r\n\r\n"
                + "<?xml version=\"1.0\"?><soap:Envelope/>";

            StormDefaultSoap soap = new StormDefaultSoap("Add", sample);

            Assert.Equal("text/xml; charset=utf-8", soap.ContentType);
            Assert.Equal("\"urn:calc/Add\"", soap.SoapAction);
            Assert.Equal("<?xml version=\"1.0\"?><soap:Envelope/>", soap.SoapMsg);
        }

        [Fact]
        public void SampleWithoutHeaderOrEmptyIsRejected()
        {
            Assert.Throws<Exception>(() => new StormDefaultSoap("Add", "<?xml version=\"1.0\"?><a/>"));
            Assert.Throws<ArgumentNullException>(() => new StormDefaultSoap("Add", ""));
        }
    }
}
