using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class SymbolPropertiesTests
    {
        [Fact]
        public void TheSymbolsCommentIsTheDescriptionWhenNoLabelIsGiven()
        {
            var symbol = new SingleSymbolEntity("@CL", new UserComment("Crude front month"));

            Assert.Equal("Crude front month", new SymbolProperties(symbol).Description);
            Assert.Equal("My label", new SymbolProperties(symbol, "My label").Description);
        }
    }
}
