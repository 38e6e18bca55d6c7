using System;
using System.IO;
using System.Net;
using System.Text;
using QuadeRex.Authentication;
using Xunit;

namespace Storm.Tests.QuadeRexAuthentication
{
    public class AuthDataTests
    {
        private static HttpWebRequest NewRequest() => WebRequest.CreateHttp("http://127.0.0.1:1/query");

        [Fact]
        public void UserAndPasswordGoAsBasicCredentials()
        {
            using (var credentials = SecureCredentials.TryMake("alice", "s3cret"))
            {
                var request = NewRequest();
                credentials.ConfigureHttpRequestAuthentication(request, false);

                var basic = request.Credentials.GetCredential(request.RequestUri, "Basic");
                Assert.Equal("alice", basic.UserName);
                Assert.Equal("s3cret", basic.Password);
                Assert.Null(request.Credentials.GetCredential(request.RequestUri, "NTLM"));
                Assert.Null(request.Headers[HttpRequestHeader.Authorization]);
                Assert.Equal("alice", credentials.GetConnectionGroupName());
            }
        }

        [Fact]
        public void TokenGoesAsBearerHeaderAndNamesItsUser()
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"42\",\"preferred_username\":\"bob\"}")).TrimEnd('=');
            var jwt = "eyJhbGciOiJub25lIn0." + payload.Replace('+', '-').Replace('/', '_') + ".";
            using (var token = new BearerToken(jwt))
            {
                var request = NewRequest();
                AuthDataHelper.ConfigureHttpRequestAuthentication(token, request);

                Assert.Equal("Bearer " + jwt, request.Headers[HttpRequestHeader.Authorization]);
                Assert.Null(request.Credentials);
                Assert.Equal("bob", token.ExtractUsername());
            }
        }

        [Fact]
        public void InvalidDataIsRefusedAndCopiesOutliveTheOriginal()
        {
            var request = NewRequest();
            Assert.Throws<InvalidOperationException>(() => AuthDataHelper.ConfigureHttpRequestAuthentication(new BearerToken(""), request));
            new BearerToken("").ConfigureHttpRequestAuthentication(request, false);
            Assert.Null(request.Headers[HttpRequestHeader.Authorization]);
            Assert.Null(SecureCredentials.TryMake("", "s3cret"));

            var credentials = SecureCredentials.TryMake("alice", "s3cret");
            using (var copy = credentials.Copy())
            {
                credentials.Dispose();
                Assert.False(credentials.IsValidAuthData());
                Assert.Throws<InvalidOperationException>(() => credentials.ConfigureHttpRequestAuthentication(NewRequest(), true));

                Assert.True(copy.IsValidAuthData());
                copy.ConfigureHttpRequestAuthentication(request, true);
                Assert.Equal("s3cret", request.Credentials.GetCredential(request.RequestUri, "Basic").Password);
            }
        }

        [Fact]
        public void ObfuscatedLoginFieldsCarryNoQuotesOrSeparators()
        {
            Assert.Equal("616c6963652027", UsernameAndPassword.Obfuscate("alice '"));
            var obfuscated = SecureCredentialsHelpers.TryObfuscateCredentials(SecureCredentials.TryMake("alice", "p/w?"));
            Assert.Equal("616c696365", obfuscated.Item1);
            Assert.Equal("702f773f", obfuscated.Item2);
            Assert.Null(SecureCredentialsHelpers.TryObfuscateCredentials(new BearerToken("t")).Item1);
        }

        [Fact]
        public void SavedUserAndPayloadAreLoadedBack()
        {
            var path = Path.Combine(Path.GetTempPath(), "Credentials." + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                var store = new AuthenticationData(path);
                store.SaveCredentialsData("alice", null, PasswordSaveMethod.Forgot);
                using (var payload = store.GetPayloadDataAccessObject())
                {
                    payload["EnvironmentId"] = "prod";
                }

                var loaded = new AuthenticationData(path);
                var credentials = loaded.LoadCredentialsData();
                Assert.Equal("alice", credentials.Username);
                Assert.Equal(PasswordSaveMethod.Forgot, credentials.SaveMethod);
                Assert.Null(credentials.AuthData);

                loaded.RemoveCredentialsData();
                Assert.Null(store.LoadCredentialsData());
                using (var payload = store.GetPayloadDataAccessObject())
                {
                    Assert.True(payload.TryGet("EnvironmentId", out var id));
                    Assert.Equal("prod", id);
                    Assert.False(payload.TryGet("EnvironmentName", out _));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
