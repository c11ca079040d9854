/*
 * Starts the app in one of two ways. With /auto it shows no window: it checks the licence online
 * when a token is stored and logs any API error. It then updates packages only while a token
 * exists and the licence is still valid offline. Without /auto it opens MainForm on the loaded
 * settings. UpdateAll scans with winget, keeps the outdated winget packages that are not ignored,
 * upgrades them up to three at once and logs each result and a total.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DranoNia.Shared;

namespace DranoNia.InstallerPro
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Settings s = Settings.Load();
            // Opgavestyringens kørsel: intet vindue, kun med Pro
            if (args.Contains("/auto", StringComparer.OrdinalIgnoreCase))
            {
                // An ApiException here is only logged, so an unreachable server still falls
                // through to the offline validity test below.
                try { if (Api.HasToken) new Api().CheckLicense(s); }
                catch (ApiException ex) { Log.Write("Licenstjek: " + ex.Message); }
                if (Api.HasToken && s.LicenseValidOffline())
                    try { UpdateAll(s); }
                    catch (Exception ex) { Log.Write("Automatisk opdatering fejlede: " + ex.Message); }
                else Log.Write("Automatisk opdatering: kræver en licens til Installer & Updater Pro – intet er opdateret.");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(s));
        }

        /// <summary>
        /// Opdaterer alt det, fanen Opdateringer ville vise: programmer fra winget med en ny version,
        /// som ikke står på ignorér-listen.
        /// </summary>
        internal static void UpdateAll(Settings s)
        {
            Log.Write("Automatisk opdatering: scanner pc'en …");
            var upd = Winget.Scan().Where(p => p.HasUpdate && p.FromWinget && !s.Ignored(p)).ToList();
            // The progress callback does nothing because no window shows rows; each job passes
            // winget's detail back through d[0].
            var res = Winget.RunAll(upd.Count, true, (i, d) =>
            {
                string det;
                var r = Winget.Upgrade(upd[i], out det);
                d[0] = det;
                return r;
            }, (i, text) => { }, (i, o, detail) => Log.Write("Automatisk opdatering: " + upd[i].Name + " – " + Winget.Words(o, "Opdateret") + (detail.Length > 0 ? " (" + detail + ")" : "")));
            // Reboot counts as updated, so one Reboot and one Failed log "1 opdateret, 1 fejlede –
            // genstart pc'en."
            Log.Write("Automatisk opdatering færdig: " + res.Count(o => o != Outcome.Failed) + " opdateret, " + res.Count(o => o == Outcome.Failed) + " fejlede"
                      + (res.Any(o => o == Outcome.Reboot) ? " – genstart pc'en" : "") + ".");
        }
    }
}
