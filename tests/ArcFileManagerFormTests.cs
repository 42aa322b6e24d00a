using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ArcRemote.Standalone;
using Xunit;

namespace ArcRemote.Tests
{
    /// <summary>
    /// Starts the stand-in remote PC and the program's own Main against it, then uses the window.
    /// </summary>
    public class ArcFileManagerFormTests : IDisposable
    {
        private readonly string work = Path.Combine(Path.GetTempPath(), "arc-test-" + Guid.NewGuid().ToString("N"));
        private readonly string received;
        private readonly Process remote;
        private readonly ArcFileManagerForm form;

        public ArcFileManagerFormTests()
        {
            received = Path.Combine(work, "ricevuti");
            // Binding to port 0 makes the OS pick a free port. The listener is stopped so the
            // remote process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/RemotePc/bin/Debug/net10.0/RemotePc.dll");
            remote = Process.Start(new ProcessStartInfo("dotnet", "\"" + stub + "\" " + port + " \"" + received + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the remote process prints its first line, so Main does not start before
            // that process is ready.
            remote.StandardOutput.ReadLine();

            // Windows Forms needs a single-threaded apartment on the thread that runs the message
            // loop. The thread is marked background so a form that never closes cannot keep the
            // test process alive.
            var ui = new Thread(() => Program.Main(new[] { "ws://127.0.0.1:" + port + "/", "PC-TEST" })) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible);
            form = (ArcFileManagerForm)Application.OpenForms[0];
        }

        public void Dispose()
        {
            // Closing must run on the UI thread.
            form.Invoke((Action)form.Close);
            // The remote process writes into the received folder inside work, so it is stopped
            // before the tree is deleted.
            remote.Kill();
            remote.WaitForExit();
            Directory.Delete(work, true);
        }

        [Fact]
        public void FilesFromTwoBatchesArriveByteForByte()
        {
            string[] files = { Local("uno.bin", 700000), Local("due.bin", 500000), Local("tre.bin", 0) };
            OnUi(() => form.SendCollection(Paths(files[0], files[1])));
            OnUi(() => form.SendCollection(Paths(files[2])));

            foreach (string file in files)
            {
                string name = Path.GetFileName(file);
                WaitFor(() => Row(name)[4] == "✓ Completato" && File.Exists(Path.Combine(received, name)));
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(received, name)));
            }
        }

        [Fact]
        public void FolderDroppedOnTheListArrivesAsZip()
        {
            string folder = Path.Combine(work, "Progetto");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "ciao");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "mondo");

            var list = form.Controls.OfType<ListView>().Single();
            var drop = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { folder }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
            // OnDragDrop is protected, so reflection raises the drop directly without a real drag.
            OnUi(() => typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { drop }));

            string zip = Path.Combine(received, "Progetto.zip");
            WaitFor(() => Row("Progetto")[4] == "✓ Completato" && File.Exists(zip));
            Assert.Equal("Cartella", Row("Progetto")[1]);
            using (var archive = ZipFile.OpenRead(zip))
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n));
        }

        [Fact]
        public void MissingPathFailsAndTheRestOfTheBatchGoes()
        {
            string file = Local("dopo.txt", 10);
            OnUi(() => form.SendCollection(Paths(Path.Combine(work, "non-esiste.txt"), file)));

            WaitFor(() => Row("non-esiste.txt")[4] == "✕ Annullato");
            Assert.Equal("--", Row("non-esiste.txt")[1]);
            WaitFor(() => File.Exists(Path.Combine(received, "dopo.txt")));
        }

        [Fact]
        public void CancelButtonStopsTheFileAndTheRestOfTheBatch()
        {
            string big = Path.Combine(work, "grande.iso");
            // 4L << 30 is 4,294,967,296 bytes, large enough that the transfer is still running
            // when Cancel is clicked.
            using (var fs = File.Create(big)) fs.SetLength(4L << 30);
            string after = Local("dopo.txt", 10);
            OnUi(() => form.SendCollection(Paths(big, after)));

            // A speed ending in KB/s in the status column means the transfer has started.
            WaitFor(() => Row("grande.iso")[4].EndsWith("KB/s"));
            var cancel = (Button)Find(form, "✕ Annulla");
            // Checks that the Cancel button lies inside the form's client area.
            Assert.True(OnUi(() => form.ClientRectangle.Contains(form.RectangleToClient(cancel.RectangleToScreen(cancel.ClientRectangle)))));
            OnUi(() => cancel.PerformClick());

            WaitFor(() => Row("grande.iso")[4] == "✕ Annullato" && Row("dopo.txt")[4] == "✕ Annullato");
            // A cancelled transfer must leave nothing in the received folder.
            WaitFor(() => Directory.GetFiles(received).Length == 0);
        }

        [Fact]
        public void LogAndReceivedFolderButtonsOpenTheirPaths()
        {
            // Under Mono, paths are opened with xdg-open: a fake one on PATH records what it is given.
            string opened = Path.Combine(work, "aperti.txt");
            string script = Path.Combine(work, "xdg-open");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            // Putting work first on PATH means the script is found before any real xdg-open.
            Environment.SetEnvironmentVariable("PATH", work + ":" + Environment.GetEnvironmentVariable("PATH"));

            OnUi(() => ((Button)Find(form, "📋 Log")).PerformClick());
            OnUi(() => ((Button)Find(form, "📂 Apri Cartella Ricevuti")).PerformClick());

            WaitFor(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            Assert.Equal(new[] { ArcLogger.LogPath, ArcRemoteForm.GetIncomingTransfersFolder() }, File.ReadAllLines(opened));
        }

        private string Local(string name, int size)
        {
            var data = new byte[size];
            // Seeding with the size gives the same bytes on every run. A size of 0 gives an empty
            // file.
            new Random(size).NextBytes(data);
            string path = Path.Combine(work, name);
            Directory.CreateDirectory(work);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static StringCollection Paths(params string[] paths)
        {
            var col = new StringCollection();
            col.AddRange(paths);
            return col;
        }

        private void OnUi(Action action) => form.Invoke(action);

        private T OnUi<T>(Func<T> func) => (T)form.Invoke(func);

        private string[] Row(string name)
        {
            // First throws when no row has that name yet.
            return OnUi(() => form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                .Where(i => i.Text == name).Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).First());
        }

        /// <summary>
        /// Searches depth-first and returns the first control whose text matches exactly, or null
        /// if none does.
        /// </summary>
        private static Control Find(Control parent, string text) =>
            parent.Controls.Cast<Control>().Select(c => c.Text == text ? c : Find(c, text)).FirstOrDefault(c => c != null);

        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails after 60 s.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "Condizione non raggiunta entro 60 s");
                Thread.Sleep(50);
            }
        }
    }

    public class FormatBytesTests
    {
        [Theory]
        [InlineData(1023, "1023 B")]
        [InlineData(1024, "1.0 KB")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(1048576, "1.0 MB")]
        [InlineData(1073741824, "1.0 GB")]
        [InlineData(1099511627776, "1024.0 GB")]
        public void StepsBy1024WithOneDecimalAboveBytes(long bytes, string expected)
        {
            // Invariant culture keeps '.' as the decimal separator. For example, 1536 / 1024 = 1.5
            // gives "1.5 KB".
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, ArcRemoteForm.FormatBytes(bytes));
        }
    }
}
