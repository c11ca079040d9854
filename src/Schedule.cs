using System.ComponentModel;
using DranoNia.Shared;

namespace DranoNia.InstallerPro
{
    /// <summary>
    /// Automatisk opdatering som en opgave i Windows' Opgavestyring, der starter appen med /auto.
    /// </summary>
    static class Schedule
    {
        const string Task = "DranoNia Installer & Updater Pro";

        /// <summary>Null når opgaven er oprettet eller fjernet, ellers en fejltekst.</summary>
        public static string Apply(Settings s)
        {
            string output;
            int code;
            try
            {
                if (s.Schedule == "off")
                {
                    // findes opgaven ikke, er der intet at fjerne
                    if (Winget.Run("schtasks.exe", "/Query /TN \"" + Task + "\"", 30000, out output) != 0) return null;
                    code = Winget.Run("schtasks.exe", "/Delete /F /TN \"" + Task + "\"", 30000, out output);
                }
                else
                    code = Winget.Run("schtasks.exe", "/Create /F /TN \"" + Task + "\" /SC " + (s.Schedule == "weekly" ? "WEEKLY /D MON" : "DAILY")
                        + " /ST " + s.Time + " /RL HIGHEST /TR \"\\\"" + typeof(Schedule).Assembly.Location + "\\\" /auto\"", 30000, out output);
            }
            catch (Win32Exception ex) { code = -1; output = ex.Message; }
            Log.Write("Opgavestyring (" + s.Schedule + "): kode " + code + " " + output.Trim());
            return code == 0 ? null : "Opgavestyring kunne ikke ændre den automatiske opdatering:\n" + output.Trim();
        }
    }
}
