/*
 * Builds a MainForm without showing it, hands it a scan result through its private fields and
 * calls Fill. The tests then drive its controls and check tab titles, rows and the saved ignore
 * list.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DranoNia.Shared;
using Xunit;

namespace DranoNia.InstallerPro.Tests
{
    /// <summary>The package tabs and the ignore list, filled from a scan of the winget stand-in.</summary>
    public class MainFormTests
    {
        /// <summary>
        /// MainForm's fields and methods are private, so every lookup uses these flags.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        readonly Settings s = new Settings();
        readonly MainForm form;

        public MainFormTests()
        {
            // A fresh winget state keeps changes made by other tests out of the scan.
            Env.FreshWinget();
            form = new MainForm(s);
            // pkgs and scanned must be set before Fill, which builds the lists from them.
            typeof(MainForm).GetField("pkgs", Any).SetValue(form, Winget.Scan());
            typeof(MainForm).GetField("scanned", Any).SetValue(form, true);
            typeof(MainForm).GetMethod("Fill", Any).Invoke(form, null);
        }

        T Get<T>(string name) { return (T)typeof(MainForm).GetField(name, Any).GetValue(form); }

        /// <summary>
        /// Calls the protected OnClick, which raises Click without a window or a mouse.
        /// </summary>
        static void Click(Control b) { typeof(Control).GetMethod("OnClick", Any).Invoke(b, new object[] { EventArgs.Empty }); }

        [Fact]
        public void UpdatesTabListsTheOutdatedWingetPackagesAndSelectAllToggles()
        {
            var lv = Get<ListView>("lvUpd");
            // Four outdated winget packages are listed, all checked at first. The button unchecks
            // them all, then checks them all again.
            Assert.Equal("Opdateringer (4)", Get<TabPage>("tUpd").Text);
            Assert.True(lv.Items.Cast<ListViewItem>().All(i => i.Checked));
            Click(Get<Button>("bAllSel"));
            Assert.True(lv.Items.Cast<ListViewItem>().All(i => !i.Checked));
            Click(Get<Button>("bAllSel"));
            Assert.True(lv.Items.Cast<ListViewItem>().All(i => i.Checked));
        }

        [Fact]
        public void InstalledTabSearchesAndShowsWindowsAppsOnRequest()
        {
            var lv = Get<ListView>("lvAll");
            // Seven of the nine scanned packages show until showMsix adds the two MSIX entries.
            Assert.Equal(7, lv.Items.Count);
            Assert.Equal("Ikke i winget – kan afinstalleres", lv.Items.Cast<ListViewItem>().Single(i => ((Pkg)i.Tag).Id.StartsWith("ARP")).SubItems[3].Text);
            Get<CheckBox>("showMsix").Checked = true;
            Assert.Equal(9, lv.Items.Count);
            Get<TextBox>("filter").Text = "7zip";
            Assert.Equal("Installerede programmer (1)", Get<TabPage>("tAll").Text);
        }

        [Fact]
        public void IgnoringFromTheMenuHidesThePackageUntilItIsRemovedFromTheList()
        {
            var lv = Get<ListView>("lvUpd");
            // Reading Handle creates the list's window handle before an item is selected and its
            // menu is used.
            Assert.NotEqual(IntPtr.Zero, lv.Handle);
            lv.Items.Cast<ListViewItem>().Single(i => ((Pkg)i.Tag).Id == "Mozilla.Firefox").Selected = true;
            lv.ContextMenuStrip.Items[1].PerformClick();   // Ignorér denne version
            Assert.Equal("Opdateringer (3)", Get<TabPage>("tUpd").Text);
            // Ignoring stores the offered version on disk, so a fresh Load sees it.
            Assert.Equal("133.0.3", Settings.Load().IgnoreVersions["Mozilla.Firefox"]);

            var list = Get<ListBox>("ignoreList");
            list.SelectedIndex = 0;
            // Removing the only entry empties the saved list and brings the row back.
            Click(list.Parent.Controls.OfType<Button>().Single(b => b.Text == "Fjern fra listen"));
            Assert.Empty(Settings.Load().IgnoreVersions);
            Assert.Equal("Opdateringer (4)", Get<TabPage>("tUpd").Text);
        }
    }
}
