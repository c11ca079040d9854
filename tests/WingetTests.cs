/*
 * Runs Scan, Parse, the upgrade, uninstall and install jobs, and RunAll against the winget on the
 * test PATH, giving each test a fresh winget state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DranoNia.Shared;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    public class WingetTests
    {
        public WingetTests() { Env.FreshWinget(); }

        /// <summary>
        /// Scans anew on each call, so it reflects the state after a job.
        /// </summary>
        static Pkg Find(string id) { return Winget.Scan().FirstOrDefault(p => p.Id == id); }

        /// <summary>Runs jobs as MainForm.Jobs does and gives the outcomes and details.</summary>
        static Outcome[] Run(bool parallel, out string[] details, params Func<string[], Outcome>[] jobs)
        {
            // Details are stored by index, as done reports them.
            var det = new string[jobs.Length];
            var res = Winget.RunAll(jobs.Length, parallel, (i, d) => jobs[i](d), (i, text) => { }, (i, o, detail) => det[i] = detail);
            details = det;
            return res;
        }

        [Fact]
        public void ScanListsEveryPackageWithItsUpdateAndSource()
        {
            var pkgs = Winget.Scan();
            Assert.Equal(9, pkgs.Count);
            var ff = pkgs.Single(p => p.Id == "Mozilla.Firefox");
            Assert.Equal(new[] { "Mozilla Firefox (x64 da)", "120.0", "133.0.3" }, new[] { ff.Name, ff.Version, ff.Available });
            Assert.True(ff.HasUpdate && ff.FromWinget);
            Assert.False(pkgs.Single(p => p.Id == "Git.Git").HasUpdate);
            var arp = pkgs.Single(p => p.Id == @"ARP\Machine\X64\Gammel Kasseprogram");
            // A package winget doesn't manage has no source and no update.
            Assert.False(arp.FromWinget || arp.HasUpdate);
            Assert.Equal(2, pkgs.Count(p => p.Id.StartsWith(@"MSIX\")));
        }

        [Fact]
        public void ParseTakesColumnsFromTheHeaderPositionsInAnyLanguage()
        {
            // The leading spinner text is overwritten through \r, which Parse cuts away. The
            // second row stops after Version, so its later cells are empty.
            string da = "   - \r   \\ \rNavn      Id         Version Tilgængelig Kilde\n"
                      + "---------------------------------------------------\n"
                      + "Foo Bar   Foo.Bar    1.0     2.0         winget\n"
                      + "Baz       ARP\\Baz    3.1\n\n";
            var p = Winget.Parse(da);
            Assert.Equal(2, p.Count);
            Assert.Equal(new[] { "Foo Bar", "Foo.Bar", "1.0", "2.0" }, new[] { p[0].Name, p[0].Id, p[0].Version, p[0].Available });
            Assert.True(p[0].FromWinget);
            Assert.False(p[1].FromWinget || p[1].HasUpdate);

            // without updates winget leaves out the Available column: the fourth column is Source
            var noUpd = Winget.Parse("Name  Id    Version Source\n--------------------------\nA     A.A   1.2     winget\r\n");
            Assert.True(noUpd[0].FromWinget);
            Assert.False(noUpd[0].HasUpdate);

            // Without a dash line there is no table, so Parse returns null.
            Assert.Null(Winget.Parse("No installed package found matching input criteria.\n"));
        }

        [Fact]
        public void UpdateRunsInParallelAndReportsEachOutcome()
        {
            var pkgs = Winget.Scan().ToDictionary(p => p.Id);
            var res = Run(true, out var det,
                d => Winget.Upgrade(pkgs["Mozilla.Firefox"], out d[0]),
                d => Winget.Upgrade(pkgs["Notepad++.Notepad++"], out d[0]),
                d => Winget.Upgrade(pkgs["VideoLAN.VLC"], out d[0]));
            // Outcomes come back in input order even though the jobs ran in parallel.
            Assert.Equal(new[] { Outcome.Ok, Outcome.Reboot, Outcome.Failed }, res);
            Assert.Equal("", det[0]);
            // The failure detail carries winget's exit code.
            Assert.Contains("1603", det[2]);
            Assert.Equal("133.0.3", Find("Mozilla.Firefox").Version);
            Assert.Equal("8.7.4", Find("Notepad++.Notepad++").Version);
            // The failed upgrade leaves the old version in place.
            Assert.Equal("3.0.18", Find("VideoLAN.VLC").Version);
        }

        [Fact]
        public void UninstallRemovesThePackagesOneAtATime()
        {
            var pkgs = Winget.Scan().ToDictionary(p => p.Id);
            var order = new List<int>();
            var res = Winget.RunAll(2, false, (i, d) =>
            {
                lock (order) order.Add(i);
                return Winget.Uninstall(pkgs[i == 0 ? "7zip.7zip" : @"ARP\Machine\X64\Gammel Kasseprogram"], out d[0]);
            }, (i, t) => { }, (i, o, d) => { });
            Assert.Equal(new[] { Outcome.Ok, Outcome.Ok }, res);
            // Sequential mode runs index 0 before index 1.
            Assert.Equal(new[] { 0, 1 }, order);
            // Removing two of the nine packages leaves seven.
            Assert.Equal(7, Winget.Scan().Count);
            Assert.Null(Find("7zip.7zip"));
        }

        [Fact]
        public void InstallAddsCatalogueEntriesAndFailsForAnUnknownId()
        {
            var res = Run(true, out var det,
                d => Winget.Install("Google.Chrome", "x64", "Google Chrome", out d[0]),
                d => Winget.Install("No.Such.App", null, "Intet", out d[0]));
            Assert.Equal(new[] { Outcome.Ok, Outcome.Failed }, res);
            // An unknown id fails with a hex code as its detail.
            Assert.StartsWith("0x", det[1]);
            Assert.Equal("131.0.6778.205", Find("Google.Chrome").Version);
        }

        [Fact]
        public void RunAllTurnsAThrowingJobIntoFailedWithItsMessage()
        {
            var texts = new List<string>();
            string detail = null;
            var res = Winget.RunAll(1, true, (i, d) => throw new InvalidOperationException("boom"),
                (i, t) => { lock (texts) texts.Add(t); }, (i, o, d) => detail = d);
            Assert.Equal(new[] { Outcome.Failed }, res);
            Assert.Equal("boom", detail);
            // Progress is reported twice for the single job: once as waiting, then as running.
            Assert.Equal(2, texts.Count);
        }

        [Fact]
        public void WordsNamesEachOutcome()
        {
            Assert.Equal("Opdateret", Winget.Words(Outcome.Ok, "Opdateret"));
            Assert.StartsWith("Installeret", Winget.Words(Outcome.Reboot, "Installeret"));
            Assert.Contains("genstart", Winget.Words(Outcome.Reboot, "Installeret"));
            Assert.Equal("Fejlede", Winget.Words(Outcome.Failed, "Opdateret"));
        }
    }
}
