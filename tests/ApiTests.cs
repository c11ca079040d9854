/*
 * Runs Api against the web server shared by the "server" collection. It covers login with and
 * without a code step, token storage and revocation, licence checks online and offline, and
 * catalogue grouping.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    [Collection("server")]
    public class ApiTests
    {
        /// <summary>
        /// Each instance points DRANONIA_SITE at the shared server before any Api call is made.
        /// </summary>
        public ApiTests(Server server) { Environment.SetEnvironmentVariable("DRANONIA_SITE", server.Site); }

        [Fact]
        public void LoginWithTheCodeStepStoresATokenAndChecksTheLicence()
        {
            var api = new Api();
            var s = new Settings();
            Assert.True(api.Login("bo@example.dk", "hemmelig2"));
            // A wrong code is answered with 401, and the right code is still accepted afterwards.
            var wrong = Assert.Throws<ApiException>(() => api.Mfa("000000"));
            Assert.Equal(401, wrong.Status);
            api.Mfa("246810");
            api.CreateToken();
            Assert.True(Api.HasToken);
            api.CheckLicense(s);
            // The check fills in the user name but leaves Licensed false for this account.
            Assert.False(s.Licensed);
            Assert.Equal("Bo Nielsen", s.UserName);
            // Login returns false for the account that goes straight to CreateToken in the other
            // tests.
            Assert.False(new Api().Login("anna@example.dk", "hemmelig1"));
        }

        [Fact]
        public void WrongPasswordGivesTheServersMessage()
        {
            var ex = Assert.Throws<ApiException>(() => new Api().Login("anna@example.dk", "forkert"));
            Assert.Equal(401, ex.Status);
            Assert.Equal("Forkert e-mail eller adgangskode.", ex.Message);
        }

        [Fact]
        public void LogoutRevokesTheTokenAndARevokedTokenIsDroppedByTheCheck()
        {
            var api = new Api();
            api.Login("anna@example.dk", "hemmelig1");
            api.CreateToken();
            string token = Api.Token();
            var s = new Settings { Licensed = true, UserName = "Anna Jensen" };
            api.Logout(s);
            Assert.False(Api.HasToken);
            Assert.Null(s.UserName);

            // the old token put back: the server answers 401, and the check drops it again
            File.WriteAllBytes(Path.Combine(Settings.Dir, "token.bin"), ProtectedData.Protect(Encoding.ASCII.GetBytes(token), null, DataProtectionScope.CurrentUser));
            s.Licensed = true;
            Assert.Equal(401, Assert.Throws<ApiException>(() => new Api().CheckLicense(s)).Status);
            Assert.False(Api.HasToken);
            Assert.False(s.Licensed);
        }

        [Fact]
        public void AnUnreachableServerIsOfflineAndKeepsTheTokenAndGrace()
        {
            var api = new Api();
            api.Login("anna@example.dk", "hemmelig1");
            api.CreateToken();
            var s = new Settings { Licensed = true, LicenseChecked = DateTime.Now.AddDays(-2).ToString("o") };
            // A free port with nothing listening on it makes the server unreachable.
            Environment.SetEnvironmentVariable("DRANONIA_SITE", "http://127.0.0.1:" + Env.FreePort() + "/");
            var ex = Assert.Throws<ApiException>(() => new Api().CheckLicense(s));
            // An unreachable server gives Status 0 and Error "offline" instead of an HTTP status.
            Assert.Equal(0, ex.Status);
            Assert.Equal("offline", ex.Error);
            // A licence checked two days ago stays valid offline, and the token is kept.
            Assert.True(Api.HasToken && s.LicenseValidOffline());
            // logging out offline still removes the token and the licence here
            new Api().Logout(s);
            Assert.False(Api.HasToken || s.LicenseValidOffline());
        }

        [Fact]
        public void CatalogGroupsTheEntriesAndSkipsLinks()
        {
            var cats = new Api().Catalog();
            Assert.Equal(new[] { "Browsere", "Værktøjer", "Medier" }, cats.Select(c => c.Key));
            var chrome = cats[0].Value[1];
            Assert.Equal(new[] { "Google.Chrome", "x64", "Google Chrome" }, new[] { chrome.Id, chrome.Arch, chrome.Name });
            // A catalogue entry without an architecture has a null Arch.
            Assert.Null(cats[0].Value[0].Arch);
            Assert.Equal(new[] { "7zip.7zip", "Microsoft.PowerToys" }, cats[1].Value.Select(i => i.Id));
            Assert.Null(cats[1].Value[1].Icon);
        }
    }
}
