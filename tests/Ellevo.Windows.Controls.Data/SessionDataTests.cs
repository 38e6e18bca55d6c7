using System.IO;
using Ellevo.Connectivity.IpcClient;
using Ellevo.Windows.Controls.Data;
using QuadeRex.Authentication;
using Xunit;

namespace Storm.Tests.EllevoWindowsControlsData
{
    public class SessionDataTests
    {
        // Credentials.xml lies in the user's data folder: each test puts back what was there before.
        private static void WithCredentialsFile(System.Action test)
        {
            var path = SessionData.UserFilePath;
            var saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                test();
            }
            finally
            {
                if (saved != null) File.WriteAllBytes(path, saved);
                else File.Delete(path);
            }
        }

        [Fact]
        public void UserNameAndEnvironmentAreSavedAndReadBack() => WithCredentialsFile(() =>
        {
            File.Delete(SessionData.UserFilePath);
            SessionData.Save("alice");
            SessionData.Save(new ServerEnvironment("Production", "prod-1"));

            var session = SessionData.Load(null);

            Assert.Equal("alice", session.CredentialsData.Username);
            Assert.Null(session.CredentialsData.AuthData);
            Assert.Equal("prod-1", session.ServerEnvironment?.Id);
            Assert.Equal("Production", session.ServerEnvironment?.Name);

            SessionData.DeleteSessionDataFromUserFolder();
            session = SessionData.Load(null);
            Assert.Null(session.CredentialsData);
            Assert.Null(session.ServerEnvironment);
        });

        [Fact]
        public void DamagedFileGivesNoCredentials() => WithCredentialsFile(() =>
        {
            File.WriteAllText(SessionData.UserFilePath, "<Authentication><Credentials><Username>alice");

            Assert.Null(SessionData.LoadCredentialsData());
            var session = SessionData.Load(null);
            Assert.Null(session.CredentialsData);
            Assert.Null(session.ServerEnvironment);
        });
    }
}
