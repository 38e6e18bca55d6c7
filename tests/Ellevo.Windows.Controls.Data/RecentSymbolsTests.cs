using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ellevo.Windows.Controls.Data;
using QuadeRex;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class RecentSymbolsTests
    {
        [Fact]
        public async Task SavedSymbolsKeepPinsDropDeletedOnesAndAtMostTwentyOthers()
        {
            // The store lies in the user's assembly store folder (which the program's other stores create): put back what was there.
            var path = MvEnvironment.GetAssemblyStorePath(nameof(RecentSymbols));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Delete(path);
            try
            {
                var none = new string[0];
                await RecentSymbols.Save(new[] { "@A", "@B", "@C" }, new[] { "@B" }, none, none);
                await RecentSymbols.Save(new[] { "@D" }, none, none, new[] { "@A" });
                Assert.Equal(new[] { ("@D", false), ("@B", true), ("@C", false) }, RecentSymbols.GetRecentSymbols());

                await RecentSymbols.Save(Enumerable.Range(1, 25).Select(i => "@S" + i), none, none, none);
                var symbols = RecentSymbols.GetRecentSymbols().ToList();
                Assert.Equal(20, symbols.Count(s => !s.pinned));
                Assert.Contains(("@B", true), symbols);
                Assert.DoesNotContain(symbols, s => s.symbol == "@S21");
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(path, saved);
                else File.Delete(path);
            }
        }
    }
}
