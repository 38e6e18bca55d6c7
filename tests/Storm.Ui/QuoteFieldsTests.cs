using System.Collections.Generic;
using System.Linq;
using Ellevo.Data;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class QuoteFieldsTests
    {
        [Fact]
        public void SelectedQuoteFieldsLeaveTheAvailableListAndBecomeTheFieldSetsDefaults()
        {
            var defaults = new Dictionary<string, FieldSetDefaultFields>();
            var model = new QuoteFieldsModel(defaults);
            var fields = Assert.Single(model.FieldSets).AllFields.Take(2).ToArray();

            model.ResetSelectedFields(fields.Reverse());
            model.SaveDefaultFields();

            Assert.DoesNotContain(fields[0], model.AvailableFields.AvailableFields);
            Assert.DoesNotContain(fields[1], model.AvailableFields.AvailableFields);
            var reopened = new QuoteFieldsModel(defaults);
            Assert.Equal(new[] { fields[1].Name, fields[0].Name }, reopened.SelectedFields.Select(f => f.Name));
        }

        [Fact]
        public void AWindowEditsACloneAndLeavesTheModelAsItWas()
        {
            var model = new QuoteFieldsModel(new Dictionary<string, FieldSetDefaultFields>());
            model.ResetSelectedFields(new FieldSpec[0]);
            var field = model.AvailableFields.AvailableFields.First();

            var clone = model.Clone();
            clone.SelectField(field);

            Assert.Empty(model.SelectedFields);
            Assert.Contains(field, model.AvailableFields.AvailableFields);
            Assert.DoesNotContain(field, clone.AvailableFields.AvailableFields);
        }
    }
}
