using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Ellevo.Data;
using QuadeRex.Collections;
using Xunit;

namespace Storm.Tests.Storm
{
    public class FieldAliasTests
    {
        private sealed class TestFieldSetId : FieldSetId
        {
            protected override FieldSetKey ToFieldSetKey() => throw new NotSupportedException();
            public override bool Equals(FieldSetId other) => ReferenceEquals(this, other);
            public override int GetHashCode() => 11;
        }

        private sealed class TestFieldSet : FieldSet
        {
            public TestFieldSet(params FieldSpec[] fields) => Fields = new ReadOnlyArray<FieldSpec>(fields);
            public FieldSetId Id { get; } = new TestFieldSetId();
            public ReadOnlyArray<FieldSpec> Fields { get; }
            public SynchronizationStatus Status => SynchronizationStatus.Ready;
            public string ErrorMessage => null;
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public event FieldsLoadedEventHandler FieldsLoaded { add { } remove { } }
            public void Dispose() { }
        }

        private static FieldSpec Field(string key, string name) =>
            new FieldSpec(key, name, name, FieldValueType.Double, null, FieldAggregationMethod.Average, FieldRole.None, null, null,
                FieldQueryTypeSupport.Quote, FieldPrimaryStatus.None);

        [Fact]
        public async Task AliasesAndFieldKeysInAFieldListBecomeTheFieldNames()
        {
            // A field whose key is also a known alias loses to the alias.
            var fieldSet = new TestFieldSet(Field("gv.last", "Last"), Field("ed", "Energy Delivery"));
            var fields = new List<string> { "ED", "gv.last", "Unknown", "PrevClose" };

            await FieldAliasHelper.ReplaceAliases(fieldSet, fields);

            Assert.Equal(new[] { "ExpirationDate", "Last", "Unknown", "LastClose" }, fields);
        }
    }
}
