using System;
using System.IO;
using System.Security.Authentication;
using System.Threading.Tasks;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Data;
using Ellevo.Windows.Controls.Data;
using QuadeRex.Authentication;
using Storm.DataSource;
using Storm.Tests.MarketServer;
using Storm.Tests.Storm;
using Xunit;

namespace Storm.Tests.StormUi
{
    /// <summary>
    /// The add-in's login after the login dialog's OK, against the stand-in. It logs the process's one data source out and in
    /// again, so it runs after the other tests.
    /// </summary>
    [CollectionDefinition(nameof(LoginTests), DisableParallelization = true)]
    [Collection(nameof(LoginTests))]
    public class LoginTests : IClassFixture<MarketServerFixture>
    {
        private readonly MarketServerFixture _server;

        public LoginTests(MarketServerFixture server) => _server = server;

        [Fact]
        public async Task AGoodPasswordConnectsAndABlankOneIsRefusedWithTheServersMessage()
        {
            // No name: the set is not saved as the last used one.
            var set = ServerSet.From(ServerSetSource.File, ("MT", $"bin://127.0.0.1:{_server.BinaryAddress.Port}"), ("AVALANCHE", _server.HttpAddress));
            var addIn = new global::Storm.Ui.StormUi();
            Task<ConnectionSet> Login(string password) => On(() => addIn.LoginAsync(new LoginDialogResult(false,
                new SessionData(new CredentialsData(SecureCredentials.TryMake("alice", password)), null), set, null, null, null),
                PasswordSaveMethod.Forgot)).WaitAsync(TimeSpan.FromSeconds(60));

            // The login saves the user in Credentials.xml of the user's data folder: what was there is put back.
            var saved = File.Exists(SessionData.UserFilePath) ? File.ReadAllBytes(SessionData.UserFilePath) : null;
            try
            {
                await On(() => DataSourceManager.Instance.Logout(clearCache: false)); // the RTD tests' login

                var refused = await Assert.ThrowsAsync<AuthenticationException>(() => Login(""));
                Assert.Equal("Invalid login or password.", refused.Message);
                Assert.True((await Login("pw")).AsFacet<StatusFacet>().AllOk);
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(SessionData.UserFilePath, saved);
                else File.Delete(SessionData.UserFilePath);
            }
        }

        /// <summary>On the spreadsheet's thread, as the add-in logs in.</summary>
        private static T On<T>(Func<T> action)
        {
            T result = default;
            SpreadsheetThread.Context.Send(_ => result = action(), null);
            return result;
        }
    }
}
