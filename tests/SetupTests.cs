/*
 * Tests Winget.Setup against the server's files and against an unreachable address, and
 * WingetSetup.Check with a working, a failing and a missing executable.
 */
using System;
using System.IO;
using DranoNia.Shared;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    [Collection("server")]
    public class SetupTests
    {
        readonly Server server;
        /// <summary>
        /// Where Setup's provisioning lands under the tests' data folder, which is also the first
        /// place Exe looks.
        /// </summary>
        readonly string own = Path.Combine(Env.Data, "Microsoft", "WindowsApps", "winget.exe");

        public SetupTests(Server server)
        {
            this.server = server;
            Env.FreshWinget();
            // Removed so that each test starts without that copy.
            if (File.Exists(own)) File.Delete(own);
        }

        [Fact]
        public void SetupProvisionsAWingetThatStartsAndScans()
        {
            Environment.SetEnvironmentVariable("DRANONIA_WINGET_RELEASE", server.Site + "winget/");
            Assert.Null(Winget.Setup());
            // After setup, Exe finds the new copy ahead of anything on PATH.
            Assert.Equal(own, Winget.Exe);
            Assert.Null(WingetSetup.Check(Winget.Exe));
            Assert.Equal(9, Winget.Scan().Count);
        }

        [Fact]
        public void SetupAndCheckGiveTheirReasons()
        {
            Environment.SetEnvironmentVariable("DRANONIA_WINGET_RELEASE", "http://127.0.0.1:" + Env.FreePort() + "/");
            Assert.StartsWith("winget kunne ikke installeres: ", Winget.Setup());

            string broken = Path.Combine(Env.Data, "broken-winget.exe");
            // A script that writes a message to stderr and exits with code 3.
            File.WriteAllText(broken, "#!/bin/sh\necho 'no package identity' >&2\nexit 3\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + broken + "\"").WaitForExit();
            Assert.Equal("no package identity (kode 0x00000003)", WingetSetup.Check(broken));
            // A missing file gives the start error's text rather than null.
            Assert.NotNull(WingetSetup.Check(Path.Combine(Env.Data, "missing.exe")));
        }
    }
}
