/*
 * Provides the main Windows Forms window that scans the PC's installed programs through the Winget
 * helper. It shows them on tabs for updates, installed programs and a catalog, and runs upgrade,
 * uninstall and install jobs. When the form is shown, Start checks that winget works and then
 * fetches the licence and catalog in the background. It then loads catalog icons and scans. Each
 * successful scan replaces pkgs, and Fill rebuilds every list from pkgs, catalog and the ignore
 * lists in the shared Settings. Background work goes through Bg, which posts its continuation back
 * to the UI thread. The busy flag set by SetBusy stops overlapping scans and disables the action
 * buttons while work runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DranoNia.Shared;

namespace DranoNia.InstallerPro
{
    internal class MainForm : Form
    {
        private static readonly Color Teal = Color.FromArgb(18, 128, 122);
        private static readonly Color Red = Color.FromArgb(192, 40, 40);
        private static readonly Color Green = Color.FromArgb(28, 128, 70);

        /// <summary>
        /// Shared settings object: the ignore menu, the schedule page and every CheckLicense call
        /// change it, and changes are written only when Save is called explicitly.
        /// </summary>
        private readonly Settings s;
        private readonly Api api = new Api();
        /// <summary>
        /// Replaced as a whole after each successful scan and never edited in place; the update,
        /// installed and catalog lists are all rendered from it.
        /// </summary>
        private List<Pkg> pkgs = new List<Pkg>();
        /// <summary>
        /// Ordered catalog groups (group name to items); assigned on a worker thread in Start and
        /// read on the UI thread only after that work has finished.
        /// </summary>
        private List<KeyValuePair<string, List<CatalogItem>>> catalog = new List<KeyValuePair<string, List<CatalogItem>>>();
        /// <summary>
        /// Maps a catalog id to its icon key, case-insensitively; entries are added before the icon
        /// is downloaded, so ImageKey also checks that the image really exists.
        /// </summary>
        private readonly Dictionary<string, string> iconById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One image list shared by all three ListViews; keys are catalog icon keys, generated "L:"
        /// letter-tile keys, or the "?" fallback.
        /// </summary>
        private readonly ImageList images = new ImageList { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit };
        /// <summary>
        /// busy is true between SetBusy(true) and SetBusy(false); scanned turns true after the
        /// first successful scan and enables the counts in tab titles and the status text.
        /// </summary>
        private bool busy, scanned;

        private readonly Label who = new Label();
        private readonly Label title = new Label();
        private readonly LinkLabel account = new LinkLabel();
        private readonly TabControl tabs = new TabControl();
        private readonly TabPage tUpd = new TabPage("Opdateringer");
        private readonly TabPage tAll = new TabPage("Installerede programmer");
        private readonly TabPage tCat = new TabPage("Katalog");
        private readonly TabPage tSet = new TabPage("Indstillinger");

        private readonly ListView lvUpd = NewList();
        private readonly ListView lvAll = NewList();
        private readonly ListView lvCat = NewList();
        private readonly TextBox filter = new TextBox();
        private readonly CheckBox showMsix = new CheckBox { Text = "Vis Windows-apps", AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
        private readonly Button bUpd = Primary("Opdatér valgte");
        private readonly Button bScan = new Button { Text = "Scan igen", AutoSize = true };
        private readonly Button bAllSel = new Button { Text = "Vælg alle", AutoSize = true };
        private readonly Button bAllUpd = new Button { Text = "Opdatér valgte", AutoSize = true };
        private readonly Button bUninst = new Button { Text = "Afinstallér valgte", AutoSize = true };
        private readonly Button bInst = Primary("Installér valgte");
        private readonly StatusStrip strip = new StatusStrip();
        private readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ToolStripProgressBar progress = new ToolStripProgressBar { Visible = false, Width = 180 };

        private readonly RadioButton rOff = new RadioButton { Text = "Fra", AutoSize = true };
        private readonly RadioButton rDay = new RadioButton { Text = "Dagligt", AutoSize = true };
        private readonly RadioButton rWeek = new RadioButton { Text = "Ugentligt (mandag)", AutoSize = true };
        private readonly DateTimePicker time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 80 };
        /// <summary>
        /// Entries are plain strings in the format written by FillIgnore; RemoveIgnore parses that
        /// same format back, so the two must change together.
        /// </summary>
        private readonly ListBox ignoreList = new ListBox { Width = 460, Height = 120, IntegralHeight = false };

        /// <summary>
        /// Only builds the controls; no data is loaded until the form is first shown.
        /// </summary>
        public MainForm(Settings settings)
        {
            s = settings;
            Text = "Installer & Updater Pro – DranoNia";
            Font = new Font("Segoe UI", 9.75f);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(980, 640);
            MinimumSize = new Size(760, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon can't be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

            // Fallback tile that is registered before any list needs an image.
            images.Images.Add("?", Letter("?"));

            var top = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Teal, Padding = new Padding(16, 0, 16, 0) };
            title.Text = "Installer & Updater Pro";
            title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI Semibold", 15f);
            title.AutoSize = true;
            title.Location = new Point(14, 13);

            // Right-to-left flow with no wrapping: account is added first, so it sits at the far
            // right, with who to its left.
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 19, 0, 0), BackColor = Teal };
            account.LinkColor = account.ActiveLinkColor = account.VisitedLinkColor = Color.White;
            account.AutoSize = true;
            account.LinkClicked += (o, e) => AccountClick();
            who.ForeColor = Color.FromArgb(225, 245, 243);
            who.AutoSize = true;
            who.Margin = new Padding(0, 0, 12, 0);
            right.Controls.Add(account);
            right.Controls.Add(who);
            top.Controls.Add(title);
            top.Controls.Add(right);

            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(14, 5);
            BuildUpdates();
            BuildAll();
            BuildCatalog();
            BuildSettings();
            tabs.TabPages.AddRange(new TabPage[] { tUpd, tAll, tCat, tSet });

            strip.Items.Add(status);
            strip.Items.Add(progress);
            var log = new ToolStripStatusLabel { Text = "Vis log", IsLink = true };
            log.Click += (o, e) => ShowLog();
            strip.Items.Add(log);

            // tabs is added before top and strip because docking is laid out from the last-added
            // control backwards: the strip and header claim their edges first, and the Fill-docked
            // tabs get the remaining space.
            Controls.Add(tabs);
            Controls.Add(top);
            Controls.Add(strip);

            // Start runs on Shown rather than in the constructor, so its message boxes have a
            // visible owner and the handle needed by BeginInvoke exists.
            Shown += (o, e) => Start();
            FormClosing += (o, e) =>
            {
                // Asks only when work is running and the user is the one closing; other close
                // reasons, such as a Windows shutdown, go through without a prompt.
                if (busy && e.CloseReason == CloseReason.UserClosing &&
                    MessageBox.Show(this, "Der arbejdes stadig. Vil du lukke alligevel?", Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) e.Cancel = true;
            };
            Header();
            // Runs after all labels are built, so an ampersand in any label's text, including the
            // LinkLabel, is shown literally instead of underlining the next character.
            NoMnemonic(this);
        }

        /// <summary>
        /// Walks the whole control tree recursively; only labels created before the call are
        /// affected.
        /// </summary>
        public static void NoMnemonic(Control c)
        {
            if (c is Label l) l.UseMnemonic = false;
            foreach (Control x in c.Controls) NoMnemonic(x);
        }

        private static ListView NewList()
        {
            return new ListView
            {
                View = View.Details, CheckBoxes = true, FullRowSelect = true, Dock = DockStyle.Fill,
                HideSelection = false, BorderStyle = BorderStyle.None
            };
        }

        private static Button Primary(string text)
        {
            return new Button
            {
                Text = text, AutoSize = true, BackColor = Teal, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 9.75f),
                Padding = new Padding(8, 2, 8, 2)
            };
        }

        /// <summary>
        /// Docks at the top; callers add it after the list, so by the docking rule above the list
        /// fills the rest of the tab page.
        /// </summary>
        private static FlowLayoutPanel Bar(params Control[] cs)
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 6), WrapContents = false };
            foreach (var c in cs) { c.Margin = new Padding(0, 0, 8, 0); p.Controls.Add(c); }
            return p;
        }

        /// <summary>
        /// cols alternates header text and width (text, int, text, int …); an odd count or the
        /// wrong types throws. Also attaches the shared image list and a context menu bound to this
        /// list.
        /// </summary>
        private void Columns(ListView lv, params object[] cols)
        {
            for (int i = 0; i < cols.Length; i += 2) lv.Columns.Add((string)cols[i], (int)cols[i + 1]);
            lv.SmallImageList = images;
            lv.ContextMenuStrip = BuildMenu(lv);
        }

        private void BuildUpdates()
        {
            Columns(lvUpd, "Program", 340, "Installeret", 150, "Ny version", 150, "Status", 230);
            bAllSel.Click += (o, e) =>
            {
                // Toggles the check state: if any row is unchecked, all rows become checked,
                // otherwise all become unchecked. For example, with 2 of 3 rows checked one click
                // checks all 3, and the next click clears them.
                bool all = lvUpd.Items.Cast<ListViewItem>().Any(i => !i.Checked);
                foreach (ListViewItem i in lvUpd.Items) i.Checked = all;
            };
            bUpd.Click += (o, e) => UpdateSelected(lvUpd);
            bScan.Click += (o, e) => Scan();
            tUpd.Controls.Add(lvUpd);
            tUpd.Controls.Add(Bar(bUpd, bAllSel, bScan));
        }

        private void BuildAll()
        {
            Columns(lvAll, "Program", 340, "Installeret", 150, "Ny version", 150, "Status", 230);
            filter.Width = 240;
            // The search box and the Windows-apps checkbox only re-render the installed list from
            // the current pkgs; they do not start a new scan.
            filter.TextChanged += (o, e) => FillAll();
            showMsix.CheckedChanged += (o, e) => FillAll();
            var lbl = new Label { Text = "Søg:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
            bAllUpd.Click += (o, e) => UpdateSelected(lvAll);
            bUninst.Click += (o, e) => Uninstall();
            tAll.Controls.Add(lvAll);
            tAll.Controls.Add(Bar(lbl, filter, bAllUpd, bUninst, showMsix));
        }

        private void BuildCatalog()
        {
            // The catalog has three columns, so its status text sits at index 2; Jobs relies on
            // this.
            Columns(lvCat, "Program", 340, "winget-id", 300, "Status", 230);
            bInst.Click += (o, e) => InstallCatalog();
            var note = new Label
            {
                Text = "Samme programmer som på shop.example/installer.html – installeres stille fra producenterne.",
                AutoSize = true, ForeColor = SystemColors.GrayText, Padding = new Padding(4, 6, 0, 0)
            };
            tCat.Controls.Add(lvCat);
            tCat.Controls.Add(Bar(bInst, note));
        }

        private void BuildSettings()
        {
            var root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
            Func<string, Label> head = t => new Label { Text = t, Font = new Font("Segoe UI Semibold", 11f), AutoSize = true, Margin = new Padding(0, 14, 0, 6) };

            root.Controls.Add(head("Automatisk opdatering"));
            root.Controls.Add(new Label { Text = "Opdaterer alle forældede programmer (undtagen dem på ignorér-listen) i baggrunden via Windows' Opgavestyring.", AutoSize = true, MaximumSize = new Size(620, 0), ForeColor = SystemColors.GrayText });
            var sched = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            var save = Primary("Gem");
            save.Click += (o, e) => SaveSchedule();
            sched.Controls.AddRange(new Control[] { rOff, rDay, rWeek, new Label { Text = "kl.", AutoSize = true, Padding = new Padding(8, 6, 0, 0) }, time, save });
            root.Controls.Add(sched);
            (s.Schedule == "daily" ? rDay : s.Schedule == "weekly" ? rWeek : rOff).Checked = true;
            // The stored "HH:mm" text gets a fixed date in front so DateTime can parse it; "07:30"
            // becomes 07:30, and a missing or unparsable value falls back to 12:00.
            time.Value = DateTime.TryParse("2000-01-01 " + s.Time, out var t) ? t : new DateTime(2000, 1, 1, 12, 0, 0);

            root.Controls.Add(head("Ignorér-liste"));
            root.Controls.Add(new Label { Text = "Højreklik på et program under Opdateringer for at ignorere det eller en bestemt version.", AutoSize = true, ForeColor = SystemColors.GrayText });
            root.Controls.Add(ignoreList);
            var rm = new Button { Text = "Fjern fra listen", AutoSize = true };
            rm.Click += (o, e) => RemoveIgnore();
            root.Controls.Add(rm);

            root.Controls.Add(head("Log"));
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var viewLog = new Button { Text = "Vis log", AutoSize = true };
            viewLog.Click += (o, e) => ShowLog();
            var openDir = new Button { Text = "Åbn mappen", AutoSize = true };
            // Creates the folder first so that explorer opens an existing folder; the path is
            // quoted in case it contains spaces.
            openDir.Click += (o, e) => { Directory.CreateDirectory(Settings.Dir); Process.Start("explorer.exe", "\"" + Settings.Dir + "\""); };
            row.Controls.AddRange(new Control[] { viewLog, openDir });
            root.Controls.Add(row);

            root.Controls.Add(head("Om"));
            root.Controls.Add(new Label { Text = "Installer & Updater Pro 1.0.2 · © 2026 DranoNia · programmerne hentes via winget fra producenterne.", AutoSize = true });

            tSet.Controls.Add(root);
            // Fills the ignore list at startup, before any scan has run.
            FillIgnore();
        }

        /// <summary>
        /// Builds a separate menu for each ListView and captures lv, so every handler acts on the
        /// row selected in that list.
        /// </summary>
        private ContextMenuStrip BuildMenu(ListView lv)
        {
            var m = new ContextMenuStrip();
            var ignore = new ToolStripMenuItem("Ignorér programmet");
            var ignoreVer = new ToolStripMenuItem("Ignorér denne version");
            var copy = new ToolStripMenuItem("Kopiér winget-id");
            m.Items.AddRange(new ToolStripItem[] { ignore, ignoreVer, new ToolStripSeparator(), copy });
            m.Opening += (o, e) =>
            {
                // The row's Tag is either a Pkg (update and installed lists) or a CatalogItem
                // (catalog list); the one that doesn't match stays null.
                var p = lv.SelectedItems.Count == 1 ? lv.SelectedItems[0].Tag as Pkg : null;
                var ci = lv.SelectedItems.Count == 1 ? lv.SelectedItems[0].Tag as CatalogItem : null;
                ignore.Visible = ignoreVer.Visible = p != null;
                ignoreVer.Enabled = p != null && p.HasUpdate;
                if (p != null && p.HasUpdate) ignoreVer.Text = "Ignorér version " + p.Available;
                // The menu stays closed unless exactly one row is selected; catalog rows show only
                // the copy entry because both ignore entries are hidden for them.
                e.Cancel = p == null && ci == null;
            };
            ignore.Click += (o, e) =>
            {
                var p = (Pkg)lv.SelectedItems[0].Tag;
                // Skips ids already on the list so the same id is not stored twice; Fill then
                // removes the program from the update list at once.
                if (!s.IgnoreIds.Contains(p.Id)) s.IgnoreIds.Add(p.Id);
                s.Save();
                Fill();
            };
            ignoreVer.Click += (o, e) =>
            {
                var p = (Pkg)lv.SelectedItems[0].Tag;
                // Keyed by package id, so ignoring a newer version of the same program replaces
                // the version ignored before.
                s.IgnoreVersions[p.Id] = p.Available;
                s.Save();
                Fill();
            };
            copy.Click += (o, e) =>
            {
                var it = lv.SelectedItems[0].Tag;
                Clipboard.SetText(it is Pkg ? ((Pkg)it).Id : ((CatalogItem)it).Id);
            };
            return m;
        }

        // ---------------------------------------------------------------- state

        private void Start()
        {
            // WingetSetup.Check runs only when an executable was found; a null result means winget
            // can start.
            var why = Winget.Exe == null ? null : WingetSetup.Check(Winget.Exe);
            if (Winget.Exe == null || why != null)
            {
                Status(why == null ? "winget (App Installer) mangler på denne pc." : "winget kan ikke starte: " + why);
                var msg = why == null
                    ? "Installer & Updater Pro bruger winget (\"App Installer\" fra Microsoft), som mangler på denne pc. Det gør det typisk på Windows 10 LTSC/IoT og Windows Server, der ikke har Microsoft Store.\n\nVil du installere winget nu? "
                    : "winget er installeret, men kan ikke starte:\n\"" + why + "\"\n\nDet sker på Windows uden Microsoft Store, når licensen til App Installer mangler.\n\nVil du reparere winget nu? ";
                if (MessageBox.Show(this, msg + "Det hentes direkte fra Microsoft (ca. 315 MB – kun første gang).", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                SetBusy(true, "Installerer winget fra Microsoft (ca. 315 MB – kun første gang) – det kan tage et par minutter …");
                // Set after SetBusy, which resets the style to Continuous for any text that
                // doesn't start with "Scanner".
                progress.Style = ProgressBarStyle.Marquee;
                string err = null;
                Bg(() => err = Winget.Setup(), () =>
                {
                    SetBusy(false, null);
                    if (err != null)
                    {
                        Status(err);
                        MessageBox.Show(this, err + "\n\nSe \"Vis log\" for detaljer.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // After a successful setup, Start runs again from the top, so winget is
                    // checked again before anything is scanned.
                    Start();
                });
                return;
            }
            // Only ApiException is caught here; any other exception ends the work early and is
            // logged by Bg, and the continuation still renders whatever was loaded.
            Bg(() =>
            {
                try { if (Api.HasToken) api.CheckLicense(s); }
                catch (ApiException ex) { Log.Write("Licenstjek: " + ex.Message); }
                try { catalog = api.Catalog(); }
                catch (ApiException ex) { Log.Write("Katalog: " + ex.Message); }
            }, () =>
            {
                Header();
                LoadIcons();
                // LoadIcons and Scan each start their own background work; whichever finishes
                // later calls Fill last, and both results end up in the lists.
                Scan();
            });
            // Queued while the background check runs, so the login dialog appears without waiting
            // for the catalog.
            if (!Api.HasToken) BeginInvoke(new Action(Login));
        }

        /// <summary>
        /// Pro needs both a token and a licence that is valid according to the stored offline data.
        /// </summary>
        private bool Pro { get { return Api.HasToken && s.LicenseValidOffline(); } }

        private void Header()
        {
            if (!Api.HasToken)
            {
                who.Text = "Ikke logget ind";
                account.Text = "Log ind";
                return;
            }
            string name = s.UserName ?? s.UserEmail ?? "Logget ind";
            // Shows "til <date>" only when a licence end date is stored.
            who.Text = name + (s.LicenseValidOffline() ? " · Pro aktiv" + (string.IsNullOrEmpty(s.LicenseUntil) ? "" : " til " + s.LicenseUntil) : " · ingen Pro-licens");
            account.Text = s.LicenseValidOffline() ? "Log ud" : "Køb Pro · Log ud";
        }

        private void AccountClick()
        {
            if (!Api.HasToken) { Login(); return; }
            // Without a valid licence the user is first offered a purchase; answering No goes on
            // to the logout confirmation. A licensed user goes straight to that confirmation.
            if (!s.LicenseValidOffline() && MessageBox.Show(this, "Vil du købe Pro (30 dages gratis prøve)? Vælg Nej for at logge ud.", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Process.Start(api.Site + "priser.html");
                return;
            }
            if (MessageBox.Show(this, "Log ud af Installer & Updater Pro på denne pc?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // Logout runs off the UI thread, and the header is redrawn afterwards.
            Bg(() => api.Logout(s), Header);
        }

        private void Login()
        {
            using (var f = new LoginForm(api, s.UserEmail))
                if (f.ShowDialog(this) != DialogResult.OK) return;
            // After a successful login the licence is checked in the background; a failed check is
            // only logged, and the header then shows the state that was stored.
            Bg(() => { try { api.CheckLicense(s); } catch (ApiException ex) { Log.Write("Licenstjek: " + ex.Message); } }, () =>
            {
                Header();
                if (!s.Licensed) MessageBox.Show(this, "Du er logget ind, men kontoen har ikke en licens til Installer & Updater Pro.\n\nDu kan stadig scanne pc'en. Køb Pro (30 dages gratis prøve) på shop.example/priser.html.", Text);
            });
        }

        /// Opdaterer/installerer kræver Pro.
        private bool RequirePro()
        {
            if (!Api.HasToken) { Login(); return false; }
            try { api.CheckLicense(s); }
            catch (ApiException ex) { if (ex.Status != 0) Log.Write("Licenstjek: " + ex.Message); }
            Header();
            if (Pro) return true;
            // The licence check can leave no token behind; in that case login is offered again
            // instead of the price prompt.
            if (!Api.HasToken) { Login(); return false; }
            if (MessageBox.Show(this, "Det kræver en licens til Installer & Updater Pro.\n\nVil du se priser (30 dages gratis prøve)?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(api.Site + "priser.html");
            return false;
        }

        private void Scan()
        {
            // A scan requested while other work runs is dropped; Jobs calls Scan only after
            // SetBusy(false), so its rescan is not blocked.
            if (busy) return;
            SetBusy(true, "Scanner pc'en …");
            List<Pkg> res = null;
            string err = null;
            Bg(() => { try { res = Winget.Scan(); } catch (Exception ex) { err = ex.Message; } }, () =>
            {
                SetBusy(false, null);
                // On failure the previous pkgs and lists are kept, and only the status line
                // reports the error.
                if (err != null) { Status("Scanningen fejlede: " + err); return; }
                pkgs = res;
                scanned = true;
                Fill();
            });
        }

        private List<Pkg> Updates()
        {
            // Only packages that winget manages, have a newer version and are not ignored, sorted
            // by name using culture-aware comparison that ignores case.
            return pkgs.Where(p => p.HasUpdate && p.FromWinget && !s.Ignored(p)).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private void Fill()
        {
            var upd = Updates();

            lvUpd.BeginUpdate();
            lvUpd.Items.Clear();
            foreach (var p in upd)
            {
                var it = Row(p, p.Name, p.Version, p.Available, "Opdatering findes");
                // Update rows start checked, so "Opdatér valgte" updates everything listed unless
                // the user unchecks rows.
                it.Checked = true;
                it.ForeColor = Red;
                lvUpd.Items.Add(it);
            }
            lvUpd.EndUpdate();
            tUpd.Text = scanned ? "Opdateringer (" + upd.Count + ")" : "Opdateringer";

            FillAll();
            FillCatalog();
            FillIgnore();

            // Before the first scan the status line is left alone, so a message from Start or
            // LoadIcons is not overwritten.
            if (scanned)
                Status(upd.Count == 0 ? "Alt er opdateret – " + pkgs.Count + " programmer fundet."
                                      : upd.Count + " programmer kan opdateres · " + pkgs.Count + " programmer på pc'en.");
        }

        private void FillAll()
        {
            string q = filter.Text.Trim();
            lvAll.BeginUpdate();
            lvAll.Items.Clear();
            foreach (var p in pkgs.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // A row matches when the search text appears in the name (culture-aware) or in the
                // id (ordinal); both comparisons ignore case.
                if (q.Length > 0 && p.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0 &&
                    p.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Ids starting with "MSIX\" are hidden unless the checkbox is on, except when they
                // have an update.
                if (!showMsix.Checked && p.Id.StartsWith("MSIX\\", StringComparison.OrdinalIgnoreCase) && !p.HasUpdate) continue;
                bool ign = s.Ignored(p);
                // The order decides the status text: not managed by winget comes first, then
                // ignored, then update available, otherwise up to date.
                string state = !p.FromWinget ? "Ikke i winget – kan afinstalleres" : ign ? "Ignoreres" : p.HasUpdate ? "Opdatering findes" : "Nyeste version";
                var it = Row(p, p.Name, p.Version, p.HasUpdate ? p.Available : "", state);
                it.ForeColor = !p.FromWinget || ign ? SystemColors.GrayText : p.HasUpdate ? Red : Green;
                lvAll.Items.Add(it);
            }
            lvAll.EndUpdate();
            // Without a search the count uses the same MSIX rule directly on pkgs; with a search
            // it is the number of rows shown. For example, with 10 packages of which 3 are MSIX
            // without updates, the tab shows 7 while the checkbox is off.
            tAll.Text = scanned ? "Installerede programmer (" + (q.Length > 0 ? lvAll.Items.Count : pkgs.Count(p => showMsix.Checked || !p.Id.StartsWith("MSIX\\", StringComparison.OrdinalIgnoreCase) || p.HasUpdate)) + ")" : "Installerede programmer";
        }

        private void FillCatalog()
        {
            // Compares ids case-insensitively against the scanned packages.
            var installed = new HashSet<string>(pkgs.Select(p => p.Id), StringComparer.OrdinalIgnoreCase);
            lvCat.BeginUpdate();
            lvCat.Items.Clear();
            lvCat.Groups.Clear();
            foreach (var grp in catalog)
            {
                var g = new ListViewGroup(grp.Key);
                lvCat.Groups.Add(g);
                foreach (var it in grp.Value)
                {
                    // Items that name an Arch are never marked as installed, even when their id
                    // was found.
                    bool inst = it.Arch == null && installed.Contains(it.Id);
                    var item = new ListViewItem(new[] { it.Name, it.Id + (it.Arch != null ? " (" + it.Arch + ")" : ""), inst ? "Installeret" : "" }, ImageKey(it.Id, it.Name)) { Tag = it, Group = g };
                    item.ForeColor = inst ? Green : SystemColors.WindowText;
                    lvCat.Items.Add(item);
                }
            }
            lvCat.EndUpdate();
        }

        private void FillIgnore()
        {
            ignoreList.Items.Clear();
            foreach (var id in s.IgnoreIds) ignoreList.Items.Add(id);
            // Two spaces before "(version" act as the separator that RemoveIgnore searches for.
            foreach (var kv in s.IgnoreVersions) ignoreList.Items.Add(kv.Key + "  (version " + kv.Value + ")");
        }

        private void RemoveIgnore()
        {
            if (ignoreList.SelectedItem == null) return;
            string txt = (string)ignoreList.SelectedItem;
            // For example, "Foo.Bar  (version 1.2)" removes the version entry keyed "Foo.Bar";
            // text without the separator is treated as a whole-program id.
            int i = txt.IndexOf("  (version ");
            if (i >= 0) s.IgnoreVersions.Remove(txt.Substring(0, i));
            else s.IgnoreIds.Remove(txt);
            s.Save();
            // Fill redraws all lists, so a program that is no longer ignored shows up in the
            // update list again.
            Fill();
        }

        private ListViewItem Row(Pkg p, string name, string installed, string available, string state)
        {
            // Builds the four columns of the update and installed lists and stores the Pkg in Tag,
            // which the menu, the actions and Jobs read back.
            return new ListViewItem(new[] { name, installed, available, state }, ImageKey(p.Id, p.Name)) { Tag = p };
        }

        /// Brandets eget ikon, ellers en farvet bogstav-brik.
        private string ImageKey(string id, string name)
        {
            // A catalog icon is used only after LoadIcons has actually added its image; otherwise
            // the code falls back to a letter tile.
            string icon;
            if (iconById.TryGetValue(id, out icon) && images.Images.ContainsKey(icon)) return icon;
            // The key combines the first letter and Hue, so names with the same letter and hue
            // share one bitmap. For example, "Ab" gives "L:A313", and a blank name gives "L:?"
            // followed by its hue.
            string key = "L:" + (name.Trim().Length > 0 ? name.Trim().Substring(0, 1).ToUpperInvariant() : "?") + Hue(name);
            if (!images.Images.ContainsKey(key)) images.Images.Add(key, Letter(name));
            return key;
        }

        /// <summary>
        /// Rolling hash kept in 0..359 after each step; because h is below 360 before each
        /// multiply, the sum can't overflow an int. For "Ab": (0·31+65)%360=65, then
        /// (65·31+98)%360=313.
        /// </summary>
        private static int Hue(string name)
        {
            int h = 0;
            foreach (char c in name) h = (h * 31 + c) % 360;
            return h;
        }

        private static Bitmap Letter(string name)
        {
            var bmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // HSL → RGB
                double h = Hue(name) / 60.0, c = 0.45, x = c * (1 - Math.Abs(h % 2 - 1)), m = 0.2;
                double r = 0, gg = 0, b = 0;
                // For hue 313, h≈5.22 falls in the last sector: r=0.45 and b=x≈0.35, which gives
                // RGB (165, 51, 140).
                if (h < 1) { r = c; gg = x; } else if (h < 2) { r = x; gg = c; } else if (h < 3) { gg = c; b = x; }
                else if (h < 4) { gg = x; b = c; } else if (h < 5) { r = x; b = c; } else { r = c; b = x; }
                using (var fill = new SolidBrush(Color.FromArgb((int)((r + m) * 255), (int)((gg + m) * 255), (int)((b + m) * 255))))
                using (var path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // Four 8×8 corner arcs inside a 1..23 box form a rounded square with a 4-pixel
                    // corner radius and a 1-pixel margin.
                    path.AddArc(1, 1, 8, 8, 180, 90);
                    path.AddArc(15, 1, 8, 8, 270, 90);
                    path.AddArc(15, 15, 8, 8, 0, 90);
                    path.AddArc(1, 15, 8, 8, 90, 90);
                    path.CloseFigure();
                    g.FillPath(fill, path);
                }
                string letter = name.Trim().Length > 0 ? name.Trim().Substring(0, 1).ToUpperInvariant() : "?";
                using (var f = new Font("Segoe UI Semibold", 9f))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(letter, f, Brushes.White, new RectangleF(0, 0, 24, 25), sf);
            }
            return bmp;
        }

        private void LoadIcons()
        {
            // Catalog ids are mapped on the UI thread before any download, so ImageKey can already
            // look up the key, though it uses the key only once the image exists.
            var todo = new List<CatalogItem>();
            foreach (var grp in catalog)
                foreach (var it in grp.Value)
                    if (it.Icon != null)
                    {
                        iconById[it.Id] = it.Icon;
                        todo.Add(it);
                    }

            var loaded = new List<KeyValuePair<string, Image>>();
            Bg(() =>
            {
                foreach (var it in todo)
                    try
                    {
                        using (var ms = new MemoryStream(api.Icon(it.Icon)))
                        using (var img = Image.FromStream(ms))
                            loaded.Add(new KeyValuePair<string, Image>(it.Icon, new Bitmap(img, 24, 24)));
                    }
                    catch (Exception) { }
            }, () =>
            {
                // New images are added to the ImageList only here on the UI thread; keys already
                // present are skipped, so an icon shared by several items is added once.
                foreach (var kv in loaded)
                    if (!images.Images.ContainsKey(kv.Key)) images.Images.Add(kv.Key, kv.Value);
                // The lists are redrawn so rows created earlier with letter tiles pick up the
                // downloaded icons.
                Fill();
            });
        }

        // -------------------------------------------------------------- actions

        private void UpdateSelected(ListView lv)
        {
            // "as Pkg" plus the filter silently skips checked rows that have no update or aren't
            // managed by winget; the message appears only when nothing remains.
            var sel = lv.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag as Pkg).Where(p => p != null && p.HasUpdate && p.FromWinget).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, "Sæt flueben ved de programmer, der skal opdateres (kun dem med en ny version).", Text);
                return;
            }
            // The licence is checked only after something valid has been selected.
            if (!RequirePro()) return;
            Jobs(lv, sel.Cast<object>().ToList(), true, "Opdateret", (o, d) =>
            {
                string det;
                var r = Winget.Upgrade((Pkg)o, out det);
                // The one-element array carries the detail text back from the job; Jobs shows it
                // in brackets after the result.
                d[0] = det;
                return r;
            });
        }

        private void Uninstall()
        {
            // Every checked row counts, including programs that winget doesn't manage.
            var sel = lvAll.CheckedItems.Cast<ListViewItem>().Select(i => (Pkg)i.Tag).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, "Sæt flueben ved de programmer, der skal afinstalleres.", Text);
                return;
            }
            if (!RequirePro()) return;
            // Lists at most 12 names and adds "…" beyond that; "program" becomes "programmer" when
            // the count is not 1.
            if (MessageBox.Show(this, "Afinstallér " + sel.Count + " program" + (sel.Count == 1 ? "" : "mer") + "?\n\n" +
                string.Join("\n", sel.Take(12).Select(p => "• " + p.Name)) + (sel.Count > 12 ? "\n…" : ""),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Jobs(lvAll, sel.Cast<object>().ToList(), false, "Afinstalleret", (o, d) =>
            {
                string det;
                var r = Winget.Uninstall((Pkg)o, out det);
                d[0] = det;
                return r;
            });
        }

        private void InstallCatalog()
        {
            // Casts straight to CatalogItem, because only catalog rows are in this list.
            var sel = lvCat.CheckedItems.Cast<ListViewItem>().Select(i => (CatalogItem)i.Tag).ToList();
            if (sel.Count == 0)
            {
                MessageBox.Show(this, "Sæt flueben ved de programmer, der skal installeres.", Text);
                return;
            }
            if (!RequirePro()) return;
            Jobs(lvCat, sel.Cast<object>().ToList(), true, "Installeret", (o, d) =>
            {
                var c = (CatalogItem)o;
                string det;
                // Arch is passed as stored on the item and may be null.
                var r = Winget.Install(c.Id, c.Arch, c.Name, out det);
                d[0] = det;
                return r;
            });
        }

        /// <summary>
        /// Runs the jobs through Winget.RunAll and writes progress and results into the matching
        /// rows. verb sets the busy text, is passed to Winget.Words, and appears in the final
        /// status.
        /// </summary>
        private void Jobs(ListView lv, List<object> items, bool parallel, string verb, Func<object, string[], Outcome> job)
        {
            var rows = new Dictionary<object, ListViewItem>();
            foreach (ListViewItem it in lv.Items)
                if (it.Tag != null && items.Contains(it.Tag)) rows[it.Tag] = it;
            // Index of the status column: 2 in the catalog, 3 in the package lists.
            int col = lv == lvCat ? 2 : 3;
            int finished = 0;

            SetBusy(true, verb == "Afinstalleret" ? "Afinstallerer …" : verb == "Installeret" ? "Installerer …" : "Opdaterer …");
            progress.Maximum = items.Count;
            progress.Value = 0;
            Outcome[] res = null;
            Bg(() => res = Winget.RunAll(items.Count, parallel, (i, d) => job(items[i], d), (i, text) =>
            {
                // RunAll's callbacks run off the UI thread, so every row change is posted with
                // BeginInvoke; this callback shows interim text in the status cell.
                BeginInvoke(new Action(() => { ListViewItem row; if (rows.TryGetValue(items[i], out row)) row.SubItems[col].Text = text; }));
            }, (i, o, detail) =>
            {
                BeginInvoke(new Action(() =>
                {
                    ListViewItem row;
                    if (rows.TryGetValue(items[i], out row))
                    {
                        row.SubItems[col].Text = Winget.Words(o, verb) + (detail.Length > 0 ? " (" + detail + ")" : "");
                        row.ForeColor = o == Outcome.Failed ? Red : Green;
                        // Failed rows stay checked and successful ones are unchecked, so clicking
                        // the button again retries only the failures.
                        row.Checked = o == Outcome.Failed;
                    }
                    // finished is changed only inside posted UI callbacks, so no lock is needed;
                    // Math.Min keeps the bar from going past its maximum.
                    progress.Value = Math.Min(progress.Maximum, ++finished);
                }));
            }), () =>
            {
                // If RunAll threw, Bg logged it and res is still null here.
                if (res == null) { SetBusy(false, null); Status("Kørslen fejlede (se log)."); return; }
                // Reboot outcomes count as OK in the totals and add a restart hint. For example, 5
                // items with 1 failure and 1 reboot report "4 ok, 1 fejlede … – genstart pc'en".
                int failed = res.Count(o => o == Outcome.Failed);
                int reboot = res.Count(o => o == Outcome.Reboot);
                SetBusy(false, null);
                Status("Færdig: " + (res.Length - failed) + " ok" + (failed > 0 ? ", " + failed + " fejlede (se log)" : "")
                       + (reboot > 0 ? " – genstart pc'en" : "") + ". Scanner igen …");
                // Runs after SetBusy(false), so the busy guard in Scan lets it through and the
                // lists reflect the new state.
                Scan();
            });
        }

        private void SaveSchedule()
        {
            string sched = rDay.Checked ? "daily" : rWeek.Checked ? "weekly" : "off";
            // A licence is needed only to turn the schedule on; turning it off is always allowed.
            if (sched != "off" && !RequirePro()) return;
            s.Schedule = sched;
            s.Time = time.Value.ToString("HH:mm");
            // Schedule.Apply is given the updated settings; they are saved even when it returns an
            // error, and the error text then replaces the confirmation.
            string err = Schedule.Apply(s);
            s.Save();
            MessageBox.Show(this, err ?? (sched == "off" ? "Automatisk opdatering er slået fra." : "Automatisk opdatering " + (sched == "daily" ? "hver dag" : "hver mandag") + " kl. " + s.Time + " er slået til."),
                Text, MessageBoxButtons.OK, err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void ShowLog()
        {
            string text;
            // Prefers the log file; if it doesn't exist or can't be read, the in-memory Log.Text
            // is shown instead.
            try { text = File.Exists(Log.FilePath) ? File.ReadAllText(Log.FilePath) : Log.Text; }
            catch (IOException) { text = Log.Text; }

            var f = new Form { Text = "Log – Installer & Updater Pro", Size = new Size(860, 560), StartPosition = FormStartPosition.CenterParent };
            var tb = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), Text = text };
            f.Controls.Add(tb);
            // Non-modal, so the main window stays usable; the caret is moved only after Show, so
            // the view scrolls to the end of the log.
            f.Show(this);
            tb.SelectionStart = tb.TextLength;
            tb.ScrollToCaret();
        }

        private void SetBusy(bool on, string text)
        {
            busy = on;
            // Disables all six action buttons while busy; the context menu and the settings
            // buttons stay enabled.
            foreach (Button b in new[] { bUpd, bScan, bAllUpd, bUninst, bInst, bAllSel }) b.Enabled = !on;
            progress.Visible = on;
            // Resets to Continuous on every call; only texts starting with "Scanner" switch to the
            // marquee style, and callers that need a marquee for other work set it afterwards.
            progress.Style = ProgressBarStyle.Continuous;
            if (on && text != null)
            {
                // With on=false or null text, the status line keeps its last message so callers
                // can show the result.
                Status(text);
                if (text.StartsWith("Scanner")) progress.Style = ProgressBarStyle.Marquee;
            }
        }

        private void Status(string t) { status.Text = t; }

        /// <summary>
        /// Runs work on a thread-pool thread. An exception is logged and the continuation still
        /// runs, so callers must handle results that were never set.
        /// </summary>
        private void Bg(Action work, Action then)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { work(); }
                catch (Exception ex) { Log.Write("FEJL: " + ex); }
                // The continuation is posted to the UI thread only while the form still has a live
                // handle; after the form is closed, then is skipped.
                if (then != null && IsHandleCreated && !IsDisposed) BeginInvoke(then);
            });
        }
    }
}
