using System.IO;
using QuadeRex;
using Storm.Layout;
using Storm.Ui;
using Xunit;

namespace Storm.Tests.StormUi
{
    public class UserStorageTests
    {
        [Fact]
        public void SavedSettingsAreReadBackByTheNextSession()
        {
            var path = MvEnvironment.GetUserFilePath(Path.Combine("Storm", "UserSettings.json"));
            File.Delete(path);
            try
            {
                var storage = new UserStorage();
                Assert.Equal(InsertTimeSeriesOptionsBase.DefaultIncludeAverage, storage.Settings.HistorySettings.Preferences.IncludeAverage);
                storage.Settings.HistorySettings.Preferences.IncludeAverage = !InsertTimeSeriesOptionsBase.DefaultIncludeAverage;
                storage.Settings.QuoteSettings.Preferences.QuotesDirection = QuotesDirection.Rows;
                storage.Settings.ApplyCurrencyConversionAutomatically = true;
                storage.SaveUserSettings();

                var next = new UserStorage();

                Assert.Equal(!InsertTimeSeriesOptionsBase.DefaultIncludeAverage, next.Settings.HistorySettings.Preferences.IncludeAverage);
                Assert.Equal(QuotesDirection.Rows, next.Settings.HistorySettings.Preferences.QuotesDirection);
                Assert.True(next.Settings.ApplyCurrencyConversionAutomatically);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
