using System.Xml;
using Storm.Types.Extensions;
using Xunit;

namespace Storm.Tests.StormTypesExtensions
{
    public class XmlNodeExtTests
    {
        [Fact]
        public void SelectsTheNodeOrNone()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<config><service url=\"http://127.0.0.1/ws\"/></config>");

            Assert.Equal("http://127.0.0.1/ws", XmlNodeExt.f(doc, "/config/service/@url").Value.Value);
            Assert.Null(XmlNodeExt.f(doc, "/config/missing"));
            Assert.Null(XmlNodeExt.f(doc, "/config/[bad"));
        }
    }
}
