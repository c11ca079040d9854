/*
 * Checks Schedule.Apply with the schtasks on the test PATH, which records tasks in the JSON file
 * that SCHTASKS_STUB_FILE names. Also checks that Program.UpdateAll leaves ignored packages alone
 * and logs the right total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using DranoNia.Shared;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    public class ScheduleTests
    {
        /// <summary>
        /// One file per test instance, so tasks from other tests never show up.
        /// </summary>
        readonly string tasks = Path.Combine(Env.Data, Guid.NewGuid().ToString("N") + "-tasks.json");

        public ScheduleTests()
        {
            Env.FreshWinget();
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_FILE", tasks);
        }

        Dictionary<string, object> Task()
        {
            var all = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, object>>>(File.ReadAllText(tasks));
            // Gives null when no task is recorded.
            return all.Values.SingleOrDefault();
        }

        [Fact]
        public void ApplyRegistersDailyAndWeeklyAndRemovesTheTask()
        {
            Assert.Null(Schedule.Apply(new Settings { Schedule = "daily", Time = "06:30" }));
            var t = Task();
            Assert.Equal("DAILY", t["schedule"]);
            Assert.Equal("06:30", t["time"]);
            // The executable path is quoted and followed by /auto.
            Assert.Equal("\"" + typeof(Settings).Assembly.Location + "\" /auto", t["command"]);

            Assert.Null(Schedule.Apply(new Settings { Schedule = "weekly", Time = "21:00" }));
            t = Task();
            Assert.Equal(new object[] { "WEEKLY", "MON", "21:00" }, new[] { t["schedule"], t["day"], t["time"] });

            Assert.Null(Schedule.Apply(new Settings { Schedule = "off" }));
            Assert.Null(Task());
            // Removing an absent task also gives null, because the query fails first.
            Assert.Null(Schedule.Apply(new Settings { Schedule = "off" }));
        }

        [Fact]
        public void UpdateAllUpgradesTheOutdatedPackagesAndLeavesIgnoredOnesAlone()
        {
            var s = new Settings();
            // One package is ignored by id and one at exactly its offered version. The third's
            // ignored version differs from the one on offer, so its upgrade is still attempted.
            s.IgnoreIds.Add("7zip.7zip");
            s.IgnoreVersions["Mozilla.Firefox"] = "133.0.3";
            s.IgnoreVersions["VideoLAN.VLC"] = "3.0.20";
            Program.UpdateAll(s);
            var v = Winget.Scan().ToDictionary(p => p.Id, p => p.Version);
            Assert.Equal("23.01", v["7zip.7zip"]);
            Assert.Equal("120.0", v["Mozilla.Firefox"]);
            Assert.Equal("8.7.4", v["Notepad++.Notepad++"]);
            // The reboot result counts as updated and the failed upgrade as failed.
            Assert.Contains("Automatisk opdatering færdig: 1 opdateret, 1 fejlede – genstart pc'en.", Log.Text);
        }
    }
}
