using System;
using System.IO;

namespace ArcRemote.Standalone
{
    /// <summary>
    /// The program's log file, ArcRemote.log beside the executable.
    /// </summary>
    public static class ArcLogger
    {
        private static readonly object logLock = new object();
        public static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArcRemote.log");

        public static void Log(string message)
        {
            lock (logLock)
            {
                try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine); }
                catch { }
            }
        }

        /// <summary>
        /// Opens the log with the desktop's default program, creating it first when missing.
        /// Never throws, because the Log button has no try/catch.
        /// </summary>
        public static void OpenLog()
        {
            try
            {
                if (!File.Exists(LogPath)) Log("Log creato.");
                ArcRemoteForm.OpenWithDefaultProgram(LogPath);
            }
            catch (Exception ex) { Log("Impossibile aprire il log: " + ex.Message); }
        }
    }
}
