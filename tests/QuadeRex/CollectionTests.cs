using System;
using System.Collections.Generic;
using System.Xml.Linq;
using QuadeRex;
using QuadeRex.Collections;
using QuadeRex.Diagnostics;
using Xunit;

namespace Storm.Tests.QuadeRex
{
    public class CollectionTests
    {
        [Fact]
        public void ReadOnlyArraysWithTheSameItemsAreEqual()
        {
            var array = new List<int> { 1, 2, 3 }.ToReadOnlyArray();

            Assert.Equal((ReadOnlyArray<int>)new[] { 1, 2, 3 }, array);
            Assert.True(array != new[] { 1, 2 }.ToReadOnlyArray());
            Assert.Equal(HashCodeUtils.Combine(new[] { 1, 2, 3 }), array.GetHashCode());
            Assert.Equal(2, array.IndexOf(3));
            Assert.True(default(ReadOnlyArray<int>).IsDefault);
            Assert.Null(default(ReadOnlyArray<int>).AsNullable);
            Assert.True(EmptyReadOnlyArray<int>.Instance.IsDefaultOrEmpty);
            Assert.NotEqual(default, EmptyReadOnlyArray<int>.Instance);
        }

        [Fact]
        public void ReadOnlyMapKeepsTheDictionaryComparer()
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "Open", 1 }, { "Close", 2 } }.ToReadOnlyMap();

            Assert.Equal(2, map["CLOSE"]);
            Assert.False(map.TryGetValue("High", out _));
            Assert.Equal(new ReadOnlyMap<string, int>(new[] { 2, 1 }, v => v == 1 ? "Open" : "Close"), map);
            Assert.NotEqual(EmptyReadOnlyMap<string, int>.Instance, map);
        }

        [Fact]
        public void SequenceHelpersHandleEmptyAndSingle()
        {
            Assert.True(new[] { 7 }.TakeIfSingle(out var single));
            Assert.Equal(7, single);
            Assert.False(new[] { 7, 8 }.TakeIfSingle(out _));
            Assert.False(new int[0].TakeIfSingle(out _));
            Assert.True(new int?[0].TakeIfSingle(out var none, false));
            Assert.Null(none);
            Assert.Equal(3, new[] { 1, 3, 5 }.FirstOrNull(x => x > 2));
            Assert.Null(new[] { 1 }.FirstOrNull(x => x > 2));
        }

        [Fact]
        public void SubSlicesStayInsideTheirSlice()
        {
            var array = new[] { 1, 2, 3, 4, 5, 6 };
            var readOnlySlice = array.ToReadOnlySlice(1, 3);
            var slice = array.ToSlice(1, 3);

            Assert.Equal(new[] { 3, 4 }, readOnlySlice.SubSlice(1, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => readOnlySlice.SubSlice(1, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => readOnlySlice.SubSlice(-1, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => slice.SubSlice(1, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => slice.SubSlice(-1));
            Assert.Equal(0, array.ToSlice(6).Span.Length);
            Assert.Equal(0, ((ArraySegment<int>)array.ToSlice(2, 0)).Count);
        }

        [Fact]
        public void SuidReadsAndWritesThroughXml()
        {
            var id = Suid.FromGuid(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"));

            var element = new XElement("Folder").AddAttribute("Id", id);

            Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", element.Attribute("Id").Value);
            Assert.Equal(id, element.GetAttributeAsSuid("Id"));
            Assert.Null(element.GetAttributeAsSuid("ParentId"));
            Assert.Equal(id, Suid.FromString("0F8FAD5B-D9CB-469F-A165-70867728950E"));
            Assert.False(Suid.TryParse("", out _));
            Assert.Throws<FormatException>(() => Suid.FromString(""));
        }

        [Fact]
        public void TraceTailListenerKeepsANullObjectAsAnEmptyTrace()
        {
            var listener = new TraceTailListener(4);

            listener.WriteLine((object)null);

            Assert.Equal("", listener[0].ToString());
        }
    }
}
