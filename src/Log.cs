using System;
using System.IO;
using System.Text;

namespace DranoNia.InstallerPro
{
    /// <summary>
    /// Installationslog: holdes i hukommelsen og skrives til
    /// %LOCALAPPDATA%\DranoNia\Installer Pro\log.txt (slettes når den passerer 2 MB).
    /// </summary>
    static class Log
    {
        static readonly object Lock = new object();
        static readonly StringBuilder Mem = new StringBuilder();

        public static string FilePath { get { return Path.Combine(Settings.Dir, "log.txt"); } }

        public static string Text { get { lock (Lock) return Mem.ToString(); } }

        public static void Write(string line)
        {
            // The timestamp is added before taking the lock, so it records when Write was called
            // rather than when the line got the lock.
            line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line;
            lock (Lock)
            {
                Mem.AppendLine(line);
                // ikke kritisk -- er filen låst, bliver den bare i hukommelsen
                try
                {
                    Directory.CreateDirectory(Settings.Dir);
                    // Over 2 MB the file is deleted and starts afresh with this line. The
                    // in-memory copy is never trimmed.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 2 * 1024 * 1024) File.Delete(FilePath);
                    // Other exception types are not caught here and reach the caller.
                    File.AppendAllText(FilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
