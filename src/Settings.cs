/*
 * Keeps the app's local state (ignore lists, schedule, license status and user details) as one
 * JSON-serialized object in settings.json under Dir. Load returns defaults when the file is
 * missing or unreadable; Save writes a temporary file and moves it into place. Api fills in the
 * license fields, which LicenseValidOffline then reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DranoNia.Shared;

namespace DranoNia.InstallerPro
{
    /// <summary>
    /// Lokale indstillinger for Pro-appen: ignor-listen og planlagt kørsel. Ligger i
    /// %LOCALAPPDATA%\DranoNia\Installer Pro\settings.json.
    /// </summary>
    class Settings
    {
        /// <summary>
        /// Per-user folder that also holds the token, the log and the icon cache.
        /// </summary>
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"DranoNia\Installer Pro");
        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        // App-ids der altid ignoreres
        public List<string> IgnoreIds = new List<string>();
        // app-id -> version der ignoreres
        public Dictionary<string, string> IgnoreVersions = new Dictionary<string, string>();

        public bool Licensed;
        public string LicenseUntil;
        public string LicenseChecked;   // ISO-dato for seneste nettjek

        public string Schedule = "off";
        public string Time = "12:00";
        public string UserName, UserEmail;

        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    Settings s = new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(FilePath, Encoding.UTF8));
                    // Fields that are null in the file are replaced, so Ignored never hits a null
                    // collection.
                    if (s != null) { if (s.IgnoreIds == null) s.IgnoreIds = new List<string>();
                                     if (s.IgnoreVersions == null) s.IgnoreVersions = new Dictionary<string, string>();
                                     return s; }
                }
            }
            catch (Exception) { }
            // Any read or parse failure falls back to defaults, which the next Save writes over
            // the old file.
            return new Settings();
        }

        // atomisk skrivning via .tmp + flyt
        public void Save()
        {
            Directory.CreateDirectory(Dir);
            string tmp = FilePath + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
            // File.Move fails when the target exists, so the old file is deleted first.
            if (File.Exists(FilePath)) File.Delete(FilePath);
            File.Move(tmp, FilePath);
        }

        public bool Ignored(Pkg p)
        {
            // Id matching in IgnoreIds ignores case; the IgnoreVersions lookup uses the
            // dictionary's default comparer and needs an exact version string, e.g. {"app":"2.0"}
            // hides app only while Available is "2.0".
            if (IgnoreIds.Exists(delegate(string x) { return string.Equals(x, p.Id, StringComparison.OrdinalIgnoreCase); })) return true;
            string v;
            return IgnoreVersions.TryGetValue(p.Id, out v) && v == p.Available;
        }

        /// <summary>Licensen er gyldig uden nyt nettjek i op til 14 dage efter seneste gode svar.</summary>
        public bool LicenseValidOffline()
        {
            DateTime d;
            // Example: a check 10 days ago gives true, 15 days gives false, and a null or
            // unparsable LicenseChecked gives false.
            return Licensed && DateTime.TryParse(LicenseChecked, out d) && (DateTime.Now - d).TotalDays <= 14;
        }
    }
}
