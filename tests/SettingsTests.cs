/*
 * Checks that the ignore rules survive Save and Load, and that an offline licence holds for
 * fourteen days after the last check.
 */
using System;
using System.Collections.Generic;
using DranoNia.Shared;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    public class SettingsTests
    {
        public SettingsTests() { Env.FreshWinget(); }

        [Fact]
        public void IgnoredHidesAnIdOrOneExactVersionAndSurvivesSaveAndLoad()
        {
            var s = new Settings();
            // An id ignored in lower case still hides the mixed-case package.
            s.IgnoreIds.Add("mozilla.firefox");
            s.IgnoreVersions["VideoLAN.VLC"] = "3.0.21";
            s.Save();
            s = Settings.Load();
            Assert.True(s.Ignored(new Pkg { Id = "Mozilla.Firefox", Available = "1.0" }));
            Assert.True(s.Ignored(new Pkg { Id = "VideoLAN.VLC", Available = "3.0.21" }));
            Assert.False(s.Ignored(new Pkg { Id = "VideoLAN.VLC", Available = "3.0.22" }));
            // A version entry matches only the id as written, not the same id in another letter
            // case.
            Assert.False(s.Ignored(new Pkg { Id = "videolan.vlc", Available = "3.0.21" }));
        }

        [Fact]
        public void LicenseValidOfflineHoldsFourteenDaysAfterTheLastCheck()
        {
            Func<bool, string, bool> valid = (lic, at) => new Settings { Licensed = lic, LicenseChecked = at }.LicenseValidOffline();
            // A check 13.9 days ago is valid and one 14.1 days ago is not; no licence or no
            // timestamp is never valid.
            Assert.True(valid(true, DateTime.Now.AddDays(-13.9).ToString("o")));
            Assert.False(valid(true, DateTime.Now.AddDays(-14.1).ToString("o")));
            Assert.False(valid(false, DateTime.Now.ToString("o")));
            Assert.False(valid(true, null));
        }
    }
}
