using Ellevo.Data;
using Ellevo.Windows.Controls.Data.SymbolItem;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class UnitConversionFactorStoreTests
    {
        [Fact]
        public void SettingTheDefaultFactorClearsTheOverrideSoLaterDefaultsApply()
        {
            var units = new[] { new Unit("MWh", "Megawatt hour", 1000.0) };
            var store = new UnitConversionFactorStore();
            Assert.True(store.SetConversionFactor(2.0, "MWh", units));

            Assert.True(store.SetConversionFactor(1000.0, "MWh", units));
            Assert.Null(store.GetOverrideUnitConversionFactorByCode("MWh"));
            Assert.Equal(500.0, store.GetUnitConversionFactor("MWh", new[] { new Unit("MWh", "Megawatt hour", 500.0) }));
        }
    }
}
