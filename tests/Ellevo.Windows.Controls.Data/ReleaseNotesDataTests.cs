using System;
using System.Linq;
using System.Xml.Linq;
using Ellevo.Windows.Controls.Data;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class ReleaseNotesDataTests
    {
        private const string Notes =
            "<notes display-version=\"5.3\">" +
            "<groups><group name=\"Welcome\"><slides><bullets><headline>Hello</headline><bullet>First steps</bullet></bullets></slides></group></groups>" +
            "<groups base-version=\"5.1\"><group name=\"Tables\"><slides /></group></groups>" +
            "<groups base-version=\"5.2\"><group name=\"Curves\"><slides /></group></groups>" +
            "<groups base-version=\"4.0\"><group name=\"Old\"><slides /></group></groups>" +
            "</notes>";

        [Fact]
        public void NotesShowTheDefaultGroupsFirstThenWhatCameSinceTheLastDismissedVersion()
        {
            var version = new Version(5, 3, 0, 0);

            var first = ReleaseNotesData.FromXml(XElement.Parse(Notes), version, (Version)null);
            Assert.Equal("5.3", first.DisplayVersionString);
            var slide = Assert.IsType<BulletSlide>(Assert.Single(Assert.Single(first.Groups).Slides));
            Assert.Equal("Hello", slide.Headline);
            Assert.Equal("First steps", ((Bullet)Assert.Single(slide.Bullets)).Text);

            var sinceDismissed = ReleaseNotesData.FromXml(XElement.Parse(Notes), version, new Version(5, 1, 0, 0));
            Assert.Equal(new[] { "Tables", "Curves" }, sinceDismissed.Groups.Select(group => group.Name));

            Assert.Null(ReleaseNotesData.FromXml(XElement.Parse(Notes), version, new Version(6, 0, 0, 0)));
        }

        [Fact]
        public void DataSetsWithoutReleaseNotesShowTheGivenVersion()
        {
            var combined = new ReleaseNotesData(new ReleaseNotesData[0], new Version(5, 3, 0, 0));
            Assert.Equal("5.3", combined.VersionString);
            Assert.Equal("5.3", combined.DisplayVersionString);
            Assert.Equal("Product Updates", Assert.Single(combined.Groups).Name);
        }
    }
}
