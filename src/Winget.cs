/*
 * Drives winget.exe for the app. Exe finds the executable, and Run starts any program hidden and
 * returns its exit code and collected output. Scan runs "winget list" and hands the text to Parse,
 * which turns the column table into Pkg rows. Upgrade, Uninstall and Install build winget
 * arguments and pass them to Job, which maps the exit code to an Outcome; RunAll spreads such jobs
 * over worker threads and keeps the results by index. Setup downloads the App Installer files and
 * provisions them with PowerShell, and WingetSetup.Check tests whether a given winget starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DranoNia.InstallerPro;

namespace DranoNia.Shared
{
    /// <summary>Et program som winget ser det.</summary>
    class Pkg
    {
        public string Id, Name, Version;
        /// <summary>Den nyere version winget kender, ellers tom.</summary>
        public string Available = "";
        /// <summary>
        /// Set by Parse only when the source column reads winget, in any letter case.
        /// </summary>
        public bool FromWinget;
        public bool HasUpdate { get { return !string.IsNullOrEmpty(Available); } }
    }

    /// <summary>
    /// Reboot means winget finished but asked for a restart; the summaries count it as a success.
    /// </summary>
    enum Outcome { Ok, Reboot, Failed }

    /// <summary>
    /// Kører winget.exe: scanning, opdatering, afinstallation og installation.
    /// </summary>
    static class Winget
    {
        /// <summary>APPINSTALLER_CLI_ERROR_INSTALL_REBOOT_REQUIRED_TO_FINISH</summary>
        const uint RebootCode = 0x8A150109;
        /// <summary>
        /// Appended to the arguments of every winget call.
        /// </summary>
        const string Common = " --accept-source-agreements --disable-interactivity";

        // Microsofts udgivelse af App Installer med licens og afhængigheder
        const string Release = "https://github.com/microsoft/winget-cli/releases/download/v1.9.25200/";
        /// <summary>
        /// The three files Setup downloads, in this order, from the release base.
        /// </summary>
        const string Bundle = "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle";
        const string License = "e53e159d00e04f729cc2180cffd1c02e_License1.xml";
        const string Dependencies = "DesktopAppInstaller_Dependencies.zip";

        /// <summary>
        /// Fuld sti til winget.exe: først App Installers egen i WindowsApps, ellers den første på
        /// PATH, ellers null. Slås op hver gang, så en netop installeret winget findes.
        /// </summary>
        public static string Exe
        {
            get
            {
                // Checked before PATH, so this copy wins whenever it exists.
                string own = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
                if (File.Exists(own)) return own;
                // Empty PATH entries are skipped, and so is an entry that Path.Combine rejects
                // with ArgumentException.
                foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                    try { string exe = d.Length > 0 ? Path.Combine(d, "winget.exe") : null; if (exe != null && File.Exists(exe)) return exe; }
                    catch (ArgumentException) { }
                return null;
            }
        }

        /// <summary>Kører et program skjult og giver exit-koden; stdout og stderr samles i output.</summary>
        internal static int Run(string exe, string args, int timeout, out string output)
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                // Both pipes are drained asynchronously before the wait, so a child that fills one
                // pipe cannot stall while the other is being read.
                var err = p.StandardError.ReadToEndAsync();
                var o = p.StandardOutput.ReadToEndAsync();
                // Timeout.Infinite waits without limit. After a timeout the child is killed and
                // the message gives whole seconds, e.g. 30000 ms gives "30 sekunder".
                if (!p.WaitForExit(timeout))
                {
                    // Kill throws InvalidOperationException when the process has already exited;
                    // that case is ignored.
                    try { p.Kill(); } catch (InvalidOperationException) { }
                    throw new TimeoutException(Path.GetFileName(exe) + " svarede ikke inden for " + timeout / 1000 + " sekunder.");
                }
                // The parameterless wait lets the redirected output finish before the results are
                // read.
                p.WaitForExit();
                // The output is stdout followed by stderr, not interleaved.
                output = o.Result + err.Result;
                return p.ExitCode;
            }
        }

        /// <summary>Unix beholder kun den nederste byte af en exit-kode.</summary>
        static bool Is(int code, uint want)
        {
            // On Unix an exit code of 9 matches RebootCode, whose low byte is 9. On Windows the
            // signed code is reinterpreted as uint and compared whole.
            return Environment.OSVersion.Platform == PlatformID.Unix ? (code & 0xFF) == (want & 0xFF) : unchecked((uint)code) == want;
        }

        internal static string LastLine(string output)
        {
            // Gives an empty string when every line is blank.
            return output.Split('\r', '\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        }

        // ------------ scanning ------------

        public static List<Pkg> Scan()
        {
            // Read once, since Exe searches the disk on every access.
            string exe = Exe;
            if (exe == null) throw new InvalidOperationException("winget findes ikke på pc'en.");
            string output;
            // No timeout: the list waits for winget however long it takes.
            int code = Run(exe, "list" + Common, Timeout.Infinite, out output);
            if (code != 0) throw new InvalidOperationException("winget svarede med kode 0x" + code.ToString("X8") + " – " + LastLine(output));
            List<Pkg> res = Parse(output);
            // Null here means no header line followed by a dash line was found.
            if (res == null) throw new InvalidOperationException("winget svarede uden en liste – " + LastLine(output));
            return res;
        }

        /// <summary>
        /// Læser winget's tabel: en overskrift, en linje af streger og en række pr. program.
        /// Overskriften er på systemets sprog, så kolonnerne findes ud fra deres placering, ikke
        /// deres navne: Navn, Id, Version, [Tilgængelig], [Kilde]. Tilgængelig findes kun sammen
        /// med Kilde, så fire kolonner er Navn, Id, Version og Kilde. Null uden overskrift.
        /// </summary>
        internal static List<Pkg> Parse(string output)
        {
            // fremskridtstegn før overskriften er skrevet oven i hinanden med \r
            string[] lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l.Substring(l.LastIndexOf('\r') + 1)).ToArray();
            // The header is the first non-blank line whose next line holds only dashes.
            int h = -1;
            for (int i = 0; i + 1 < lines.Length && h < 0; i++)
                if (lines[i].Trim().Length > 0 && lines[i + 1].Trim().Length > 0 && lines[i + 1].Trim().All(c => c == '-')) h = i;
            if (h < 0) return null;

            var starts = new List<int>();
            string head = lines[h];
            // A column starts at each non-space that begins the line or follows a space. For
            // example, "Navn      Id         Version Tilgængelig Kilde" gives starts 0, 10, 21, 29
            // and 41. A header name containing a space would therefore count as two columns.
            for (int i = 0; i < head.Length; i++)
                if (head[i] != ' ' && (i == 0 || head[i - 1] == ' ')) starts.Add(i);
            // Fewer than three columns cannot hold Name, Id and Version.
            if (starts.Count < 3) return null;

            var res = new List<Pkg>();
            foreach (string line in lines.Skip(h + 2))
            {
                // Blank rows and rows too short to reach the Id column are skipped.
                if (line.Length <= starts[1] || line.Trim().Length == 0) continue;
                var cells = new string[starts.Count];
                for (int c = 0; c < starts.Count; c++)
                {
                    // Starts are clamped to the row length, so a short row such as "Baz
                    // ARP\Baz    3.1" gets empty Available and source cells.
                    int a = Math.Min(starts[c], line.Length);
                    int b = c + 1 < starts.Count ? Math.Min(starts[c + 1], line.Length) : line.Length;
                    cells[c] = line.Substring(a, b - a).Trim();
                }
                // Only with four or more columns is the last one the source, and only with five is
                // the fourth column Available.
                string source = starts.Count > 3 ? cells[starts.Count - 1] : "";
                res.Add(new Pkg
                {
                    Name = cells[0], Id = cells[1], Version = cells[2],
                    Available = starts.Count > 4 ? cells[3] : "",
                    FromWinget = string.Equals(source, "winget", StringComparison.OrdinalIgnoreCase)
                });
            }
            return res;
        }

        // ------------ opdatér, afinstallér, installér ------------

        public static Outcome Upgrade(Pkg p, out string detail)
        {
            // The id is quoted and paired with --exact, so winget matches that id exactly.
            return Job("upgrade --id \"" + p.Id + "\" --exact --silent --accept-package-agreements" + Common, p.Name, out detail);
        }

        public static Outcome Uninstall(Pkg p, out string detail)
        {
            return Job("uninstall --id \"" + p.Id + "\" --exact --silent" + Common, p.Name, out detail);
        }

        public static Outcome Install(string id, string arch, string name, out string detail)
        {
            // A null arch leaves out --architecture.
            return Job("install --id \"" + id + "\" --exact --silent --accept-package-agreements" + (arch != null ? " --architecture " + arch : "") + Common, name, out detail);
        }

        static Outcome Job(string args, string name, out string detail)
        {
            Log.Write("winget " + args);
            string output;
            // Without a located winget, the bare name is left for process start to resolve.
            int code = Run(Exe ?? "winget.exe", args, Timeout.Infinite, out output);
            detail = "";
            // An exit code of 0 is Ok, the reboot code is Reboot, and any other code is Failed.
            Outcome r = code == 0 ? Outcome.Ok : Is(code, RebootCode) ? Outcome.Reboot : Outcome.Failed;
            // Only failures carry a detail, e.g. "0x00000003 – " followed by winget's last output
            // line.
            if (r == Outcome.Failed) detail = "0x" + code.ToString("X8") + " – " + LastLine(output);
            Log.Write(name + ": " + Words(r, "OK") + (detail.Length > 0 ? " (" + detail + ")" : ""));
            return r;
        }

        /// <summary>
        /// Kører job(i, detalje) for hvert element, tre ad gangen når parallel, ellers ét ad gangen,
        /// og giver resultaterne i samme rækkefølge. Et job der kaster, er Failed med fejlens tekst.
        /// </summary>
        public static Outcome[] RunAll(int count, bool parallel, Func<int, string[], Outcome> job, Action<int, string> progress, Action<int, Outcome, string> done)
        {
            var res = new Outcome[count];
            // Every row is marked as waiting before any thread starts.
            for (int i = 0; i < count; i++) progress(i, "Venter …");
            // Starts at -1 so that the first Interlocked.Increment hands out index 0. Each index
            // is claimed by exactly one thread, and a thread stops once the counter reaches count.
            int next = -1;
            ThreadStart worker = () =>
            {
                int i;
                while ((i = Interlocked.Increment(ref next)) < count)
                {
                    progress(i, "I gang …");
                    // A single slot through which the job hands back its detail text.
                    var d = new string[1];
                    try { res[i] = job(i, d); }
                    catch (Exception ex) { res[i] = Outcome.Failed; d[0] = ex.Message; }
                    // Runs on the worker thread, once per index, with "" when the job set no
                    // detail.
                    done(i, res[i], d[0] ?? "");
                }
            };
            // Uses at most three threads when parallel, e.g. count 2 gives two. With count 0 and
            // parallel set, no thread is made.
            var threads = Enumerable.Range(0, parallel ? Math.Min(3, count) : 1).Select(_ => new Thread(worker) { IsBackground = true }).ToList();
            threads.ForEach(t => t.Start());
            // Waits for every thread, so res is complete when it is returned.
            threads.ForEach(t => t.Join());
            return res;
        }

        /// <summary>Rækkens tekst efter et job, fx "Opdateret".</summary>
        public static string Words(Outcome o, string verb)
        {
            return o == Outcome.Ok ? verb : o == Outcome.Reboot ? verb + " – genstart pc'en for at gøre det færdigt" : "Fejlede";
        }

        // ------------ installation af winget ------------

        /// <summary>
        /// Henter App Installer (winget) med licens og afhængigheder fra Microsoft og installerer
        /// den med PowerShell. Null når det lykkedes, ellers en fejltekst; detaljerne står i loggen.
        /// </summary>
        public static string Setup()
        {
            // DRANONIA_WINGET_RELEASE replaces the release base. File names are appended to it
            // directly, so it must end with a slash.
            string from = Environment.GetEnvironmentVariable("DRANONIA_WINGET_RELEASE") ?? Release;
            string dir = Path.Combine(Settings.Dir, "winget");
            try
            {
                Directory.CreateDirectory(dir);
                using (var wc = new WebClient())
                    foreach (string f in new[] { Bundle, License, Dependencies })
                    {
                        Log.Write("Henter " + from + f);
                        wc.DownloadFile(from + f, Path.Combine(dir, f));
                    }
                string deps = Path.Combine(dir, "deps");
                // A deps folder from an earlier run is removed first, since extracting over
                // existing files fails.
                if (Directory.Exists(deps)) Directory.Delete(deps, true);
                ZipFile.ExtractToDirectory(Path.Combine(dir, Dependencies), deps);
                string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
                // Only .appx files for this machine's architecture, found at any depth, are passed
                // in as dependencies.
                string[] appx = Directory.GetFiles(deps, "*_" + arch + ".appx", SearchOption.AllDirectories);
                string cmd = "Add-AppxProvisionedPackage -Online -PackagePath '" + Path.Combine(dir, Bundle) + "' -DependencyPackagePath "
                    + string.Join(",", appx.Select(a => "'" + a + "'")) + " -LicensePath '" + Path.Combine(dir, License) + "'";
                Log.Write("powershell " + cmd);
                string output;
                // The command is wrapped in double quotes for -Command, and -ExecutionPolicy
                // Bypass lets it run under any policy.
                int code = Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"" + cmd + "\"", Timeout.Infinite, out output);
                Log.Write(output.Trim());
                if (code != 0) return "winget kunne ikke installeres: PowerShell svarede med kode " + code + " – " + LastLine(output);
                Log.Write("winget er installeret.");
                return null;
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is InvalidDataException || ex is Win32Exception || ex is UnauthorizedAccessException)
            {
                Log.Write("winget-installation: " + ex);
                return "winget kunne ikke installeres: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// Tells whether a winget can start by running it with --version.
    /// </summary>
    static class WingetSetup
    {
        /// <summary>Null når winget kan starte, ellers årsagen som tekst.</summary>
        public static string Check(string exe)
        {
            try
            {
                string output;
                // Has a 30-second limit. A nonzero exit gives winget's last line plus the code,
                // e.g. "no package identity (kode 0x00000003)".
                int code = Winget.Run(exe, "--version", 30000, out output);
                if (code == 0) return null;
                string last = Winget.LastLine(output);
                return (last.Length > 0 ? last + " " : "") + "(kode 0x" + code.ToString("X8") + ")";
            }
            catch (Exception ex) when (ex is Win32Exception || ex is TimeoutException || ex is IOException)
            {
                return ex.Message;
            }
        }
    }
}
