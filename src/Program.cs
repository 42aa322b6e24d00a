using System;
using System.Windows.Forms;

namespace ArcRemote.Standalone
{
    /// <summary>
    /// Starts the file-transfer window against a remote: ArcRemote.exe &lt;ws://server&gt; &lt;remote ID&gt; [device name].
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: ArcRemote.exe <ws://server> <ID remoto> [nome dispositivo]");
                return;
            }

            var sender = new ArcWebSocketSender(args[0], args[1]);
            sender.Connect();
            Application.EnableVisualStyles();
            Application.Run(new ArcFileManagerForm(sender, args[1], args.Length > 2 ? args[2] : null, null));
        }
    }
}
