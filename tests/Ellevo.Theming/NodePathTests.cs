using System.Collections.Generic;
using System.Linq;
using Ellevo.Theming;
using Xunit;

namespace Storm.Tests.EllevoTheming
{
    public class NodePathTests
    {
        [Fact]
        public void ThemePathsParseIntoCategoryAndName()
        {
            var path = NodePath.TryParse(" PriceGrid.Light.UpTickBackground ").Value;

            Assert.Equal("UpTickBackground", path.NodeName);
            Assert.Equal(new[] { "PriceGrid", "Light", "UpTickBackground" }, path.ToArray());
            Assert.True(path.IsParentPath(new NodePath("PriceGrid").Append("Light")));
            Assert.False(path.IsParentPath(new NodePath("PriceGrid")));
            Assert.True(new NodePath("ActiveElement").GetParentPath().IsEmpty);
            Assert.True(NodePath.TryParse("pricegrid.light.uptickbackground").Value.Equals(path));
        }

        [Theory]
        [InlineData("")]
        [InlineData("Menu..Border")]
        [InlineData(".Menu")]
        [InlineData("Menu.")]
        public void EmptyNamesAreNoPath(string text)
        {
            Assert.Null(NodePath.TryParse(text));
        }

        [Fact]
        public void SortingKeepsTheValuesOfACategoryTogether()
        {
            var sorted = new SortedSet<NodePath>(new[] { "PriceGrid.Light.UpTick", "PriceGrid.UpTick", "Menu.Border", "ActiveElement", "PriceGrid.DownTick", "Menu.Background" }
                .Select(text => NodePath.TryParse(text).Value));

            Assert.Equal(new[] { "ActiveElement", "Menu.Background", "Menu.Border", "PriceGrid.DownTick", "PriceGrid.UpTick", "PriceGrid.Light.UpTick" },
                sorted.Select(path => path.ToString()));
        }
    }
}
